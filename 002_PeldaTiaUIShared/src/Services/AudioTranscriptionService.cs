/*
 * Uploads an audio clip as multipart form data to the transcription endpoint through the
 * "Authenticated" HTTP client, and turns every outcome into a TranscriptionResponse instead of
 * throwing. Success bodies are parsed as JSON. Failure bodies are logged, then parsed again as a
 * possible error response. Network, cancellation and other exceptions each map to a fixed failure
 * message.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Services;
using Microsoft.Extensions.Logging;

namespace PeldaTia.UI.Shared.Services;

public class AudioTranscriptionService : IAudioTranscriptionService
{
    private readonly HttpClient _httpClient;
    private readonly IApiUrlBuilder _apiUrlBuilder;
    private readonly ILogger<AudioTranscriptionService> _logger;

    public AudioTranscriptionService(
        IHttpClientFactory httpClientFactory,
        IApiUrlBuilder apiUrlBuilder,
        ILogger<AudioTranscriptionService> logger)
    {
        // The client's handlers and settings are whatever the factory has registered under
        // "Authenticated".
        _httpClient = httpClientFactory.CreateClient("Authenticated");
        _apiUrlBuilder = apiUrlBuilder;
        _logger = logger;
    }

    public async Task<TranscriptionResponse> TranscribeAudioAsync(byte[] audioData, string fileName, string contentType)
    {
        try
        {
            // Create multipart form data content
            using var content = new MultipartFormDataContent();
            using var streamContent = new ByteArrayContent(audioData);
            // A content type that cannot be parsed throws here and ends in the general catch,
            // which gives the unexpected-error response.
            streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            // The audio is sent as one form part named "file" and carries the caller's file name.
            content.Add(streamContent, "file", fileName);

            // Send the request to the API endpoint
            var response = await _httpClient.PostAsync(_apiUrlBuilder.TranscriptionTranscribe(), content);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<TranscriptionResponse>();
                // A body of JSON null deserializes to null, so it is reported as a parse failure.
                return result ?? new TranscriptionResponse
                {
                    Success = false,
                    ErrorMessage = "Failed to parse transcription response."
                };
            }
            else
            {
                // The body is read twice: first as text for the log, then as JSON in case the
                // server sent a structured error.
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Transcription failed with status {StatusCode}: {Error}",
                    response.StatusCode, errorContent);

                try
                {
                    var errorResult = await response.Content.ReadFromJsonAsync<TranscriptionResponse>();
                    return errorResult ?? new TranscriptionResponse
                    {
                        Success = false,
                        ErrorMessage = $"Transcription failed with status: {response.StatusCode}"
                    };
                }
                catch
                {
                    // Error bodies that are not JSON land here. For example, a 500 with a
                    // plain-text body gives "Transcription failed with status:
                    // InternalServerError".
                    return new TranscriptionResponse
                    {
                        Success = false,
                        ErrorMessage = $"Transcription failed with status: {response.StatusCode}"
                    };
                }
            }
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "Network error during audio transcription");
            return new TranscriptionResponse
            {
                Success = false,
                ErrorMessage = "Network error occurred. Please check your connection."
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient timeouts also surface as TaskCanceledException, so a timeout is reported
            // as a cancellation.
            _logger.LogWarning("Audio transcription was cancelled");
            return new TranscriptionResponse
            {
                Success = false,
                ErrorMessage = "Transcription was cancelled."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during audio transcription");
            return new TranscriptionResponse
            {
                Success = false,
                ErrorMessage = "An unexpected error occurred during transcription."
            };
        }
    }
}
