// Confetti on canvas-confetti (lib/canvas-confetti/confetti.browser.js defines window.confetti).
// Announcements: basicDisplay(ms) fires bursts from both sides for ms and resolves when they end.
window.confettiInterop = Object.assign(window.confettiInterop || {}, {
    basicDisplay: function (duration) {
        var end = Date.now() + duration;
        return new Promise(function (resolve) {
            (function frame() {
                confetti({ particleCount: 4, angle: 60, spread: 55, origin: { x: 0, y: 0.7 } });
                confetti({ particleCount: 4, angle: 120, spread: 55, origin: { x: 1, y: 0.7 } });
                if (Date.now() < end) {
                    requestAnimationFrame(frame);
                } else {
                    resolve();
                }
            })();
        });
    }
});
