namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Saves exported files through the host platform instead of a browser download.
/// </summary>
public interface INativeFileSaver
{
    Task SaveAsync(string fileName, string contentType, byte[] content);
}
