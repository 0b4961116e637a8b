/*
 * Opens links in the system's default handler.
 */
using PeldaTia.UI.Shared.Services;
using Microsoft.Maui.ApplicationModel;

namespace PeldaTia.Desktop.Services;

public class ExternalLinkServiceDesktop : IExternalLinkService
{
    /// <summary>
    /// Completes at once without opening anything.
    /// </summary>
    public Task OpenManageAccessAsync()
    {
        return Task.CompletedTask;
    }

    public async Task OpenUrlAsync(string url)
    {
        // A relative or malformed string makes the Uri constructor throw before the launcher runs.
        await Launcher.OpenAsync(new Uri(url));
    }
}
