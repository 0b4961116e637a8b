/*
 * Sends image files to the API as multipart form posts through the "Authenticated" named
 * HttpClient, checking the file extension and stream length before any network call. Every
 * outcome, including HTTP error statuses and thrown exceptions, comes back as an
 * ImageUploadResponse with Success false and a message, so callers inspect the result instead of
 * catching. Batch uploads run the single-image path one image at a time.
 */
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Services;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace PeldaTia.UI.Shared.Services
{
    public class ImageUploadService : IImageUploadService
    {
        private readonly HttpClient _httpClient;
        private readonly IApiUrlBuilder _apiUrlBuilder;
        private readonly ILogger<ImageUploadService> _logger;
        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes; the size error divides by 1024 * 1024 again, so it
        /// reads "20MB".
        /// </summary>
        private const long MaxFileSize = 20 * 1024 * 1024;

            
        /// <summary>
        /// Matched against the lowercased extension, so "Photo.JPG" passes as ".jpg".
        /// </summary>
        private readonly string[] _allowedExtensions = [".jpg", ".jpeg", ".png", ".gif", ".webp"];

        public ImageUploadService(
            IHttpClientFactory httpClientFactory,
            IApiUrlBuilder apiUrlBuilder,
            ILogger<ImageUploadService> logger)
        {
            _httpClient = httpClientFactory.CreateClient("Authenticated");
            _apiUrlBuilder = apiUrlBuilder;
            _logger = logger;
        }

        public async Task<ImageUploadResponse> UploadImageAsync(Stream imageStream, string fileName, string contentType)
        {
            try
            {
                // The check runs before the stream is read, so a rejected file costs no request.
                if (!IsValidImageType(fileName))
                {
                    return new ImageUploadResponse
                    {
                        Success = false,
                        ErrorMessage = "Invalid file type. Only JPEG, PNG, GIF, and WebP images are allowed."
                    };
                }

                // Length reads the whole stream's size, not what remains after its position; the
                // comparison is strict, so exactly 20,971,520 bytes still passes. A stream that
                // cannot seek throws here and ends in the general catch.
                if (imageStream.Length > MaxFileSize)
                {
                    return new ImageUploadResponse
                    {
                        Success = false,
                        ErrorMessage = $"File size exceeds {MaxFileSize / (1024 * 1024)}MB limit."
                    };
                }

                using var content = new MultipartFormDataContent();
                // Disposing StreamContent disposes the wrapped stream, so the caller's imageStream
                // is closed once this method returns.
                using var streamContent = new StreamContent(imageStream);
                streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                // "file" is the form field name the upload endpoint reads; fileName goes into the
                // part's content disposition.
                content.Add(streamContent, "file", fileName);

                var response = await _httpClient.PostAsync(_apiUrlBuilder.ImageUpload(), content);

                if (response.IsSuccessStatusCode)
                {
                    // A JSON body of null yields the parse-failure response, while a body that is
                    // not valid JSON throws and ends in the general catch.
                    return await response.Content.ReadFromJsonAsync<ImageUploadResponse>()
                        ?? new ImageUploadResponse { Success = false, ErrorMessage = "Failed to parse upload response." };
                }

                // The error body is read as text for the log, then read again as JSON below; if
                // that second read cannot parse it, the inner catch gives a status-only message.
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Image upload failed with status {StatusCode}: {Error}", response.StatusCode, error);

                try
                {
                    return await response.Content.ReadFromJsonAsync<ImageUploadResponse>()
                        ?? new ImageUploadResponse { Success = false, ErrorMessage = $"Upload failed with status: {response.StatusCode}" };
                }
                catch
                {
                    return new ImageUploadResponse
                    {
                        Success = false,
                        ErrorMessage = $"Upload failed with status: {response.StatusCode}"
                    };
                }
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "Network error during image upload");
                return new ImageUploadResponse
                {
                    Success = false,
                    ErrorMessage = "Network error occurred. Please check your connection."
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient also reports a timeout as TaskCanceledException, so a timeout gets
                // this cancelled message too.
                _logger.LogWarning("Image upload was cancelled");
                return new ImageUploadResponse
                {
                    Success = false,
                    ErrorMessage = "Upload was cancelled."
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during image upload");
                return new ImageUploadResponse
                {
                    Success = false,
                    ErrorMessage = "An unexpected error occurred during upload."
                };
            }
        }

        public async Task<List<ImageUploadResponse>> UploadMultipleImagesAsync(List<(Stream Stream, string FileName, string ContentType)> images)
        {
            var results = new List<ImageUploadResponse>();

            // A failed image does not stop later ones; results keep the input order, one entry per
            // image.
            foreach (var (stream, fileName, contentType) in images)
            {
                var result = await UploadImageAsync(stream, fileName, contentType);
                results.Add(result);
            }

            return results;
        }

        public string GetThumbnailUrl(string imageUrl, int width = 200)
        {
            return imageUrl;
        }

        public bool IsValidImageType(string fileName)
        {
            // A name with no dot, such as "photo", gives an empty extension and is rejected;
            // "scan.tar.JPEG" gives ".jpeg" and passes.
            var extension = Path.GetExtension(fileName)?.ToLowerInvariant();
            return !string.IsNullOrEmpty(extension) && _allowedExtensions.Contains(extension);
        }

        public long GetMaxFileSize() => MaxFileSize;
    }
}
