using PeldaTia.Shared.Models.Chat;

namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Turns recorded audio into text through the server.
/// </summary>
public interface IAudioTranscriptionService
{
    Task<TranscriptionResponse> TranscribeAudioAsync(byte[] audioData, string fileName, string contentType);
}
