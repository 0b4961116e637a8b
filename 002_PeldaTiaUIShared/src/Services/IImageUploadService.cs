using PeldaTia.Shared.Models.Chat;

namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Uploads images attached to chat messages.
/// </summary>
public interface IImageUploadService
{
    Task<ImageUploadResponse> UploadImageAsync(Stream imageStream, string fileName, string contentType);

    Task<List<ImageUploadResponse>> UploadMultipleImagesAsync(List<(Stream Stream, string FileName, string ContentType)> images);

    string GetThumbnailUrl(string imageUrl, int width = 200);

    bool IsValidImageType(string fileName);

    long GetMaxFileSize();
}
