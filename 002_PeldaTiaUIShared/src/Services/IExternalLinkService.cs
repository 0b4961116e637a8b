namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Opens addresses outside the app in the platform's own browser.
/// </summary>
public interface IExternalLinkService
{
    Task OpenUrlAsync(string url);

    Task OpenManageAccessAsync();
}
