using PeldaTia.Shared.Services;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// Install menu service for Desktop - app is already installed on desktop platforms
/// </summary>
public class InstallMenuServiceDesktop : IInstallMenuService
{
    /// <summary>
    /// Desktop platforms already have the app installed, so no install menu needed
    /// </summary>
    public bool ShouldShowInstallMenu => false;
}
