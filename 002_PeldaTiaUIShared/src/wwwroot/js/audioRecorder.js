// Voice recording for AudioRecordingOverlay: MediaRecorder on the microphone, a level meter drawn on the overlay's
// canvas, and the recording handed back as base64. Loaded as a module (import); it also sets the global
// audioRecorderInterop that the overlay falls back to. A refused microphone throws an error naming PERMISSION_DENIED.

let recorder = null;
let chunks = [];
let stream = null;
let audioContext = null;
let frame = 0;

function release() {
    cancelAnimationFrame(frame);
    if (stream) stream.getTracks().forEach(t => t.stop());
    if (audioContext) audioContext.close();
    stream = null;
    audioContext = null;
}

function draw(canvas, analyser) {
    const context = canvas.getContext('2d');
    const levels = new Uint8Array(analyser.frequencyBinCount);
    const paint = () => {
        analyser.getByteFrequencyData(levels);
        const bars = 24;
        const width = canvas.width / bars;
        context.clearRect(0, 0, canvas.width, canvas.height);
        context.fillStyle = getComputedStyle(canvas).color || '#0d6efd';
        for (let i = 0; i < bars; i++) {
            const height = Math.max(2, levels[Math.floor(i * levels.length / bars)] / 255 * canvas.height);
            context.fillRect(i * width + 1, (canvas.height - height) / 2, width - 2, height);
        }
        frame = requestAnimationFrame(paint);
    };
    paint();
}

export async function startRecording(canvas) {
    release();
    try {
        stream = await navigator.mediaDevices.getUserMedia({ audio: true });
    } catch (e) {
        if (e && (e.name === 'NotAllowedError' || e.name === 'SecurityError')) {
            throw new Error('PERMISSION_DENIED: ' + e.message);
        }
        throw e;
    }
    const mimeType = ['audio/webm;codecs=opus', 'audio/webm', 'audio/ogg', 'audio/mp4'].find(t => MediaRecorder.isTypeSupported(t));
    recorder = new MediaRecorder(stream, mimeType ? { mimeType } : undefined);
    chunks = [];
    recorder.ondataavailable = e => { if (e.data.size > 0) chunks.push(e.data); };
    recorder.start(250);
    if (canvas) {
        audioContext = new AudioContext();
        const analyser = audioContext.createAnalyser();
        analyser.fftSize = 256;
        audioContext.createMediaStreamSource(stream).connect(analyser);
        draw(canvas, analyser);
    }
}

export function stopRecording() {
    if (!recorder) return Promise.resolve(null);
    const current = recorder;
    recorder = null;
    return new Promise(resolve => {
        current.onstop = async () => {
            release();
            const blob = new Blob(chunks, { type: current.mimeType });
            const bytes = new Uint8Array(await blob.arrayBuffer());
            let binary = '';
            for (let i = 0; i < bytes.length; i += 0x8000) {
                binary += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
            }
            resolve({ base64Data: btoa(binary), mimeType: current.mimeType, size: bytes.length });
        };
        current.stop();
    });
}

export function cancelRecording() {
    if (recorder && recorder.state !== 'inactive') {
        recorder.onstop = null;
        recorder.stop();
    }
    recorder = null;
    chunks = [];
    release();
}

window.audioRecorderInterop = { startRecording, stopRecording, cancelRecording };
