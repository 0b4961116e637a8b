namespace PeldaTia.Shared.Services;

/// <summary>
/// Determines whether the "Install BELDATIX Link" popup menu item should be
/// shown in the top-right menu.
/// </summary>
public interface IInstallMenuService
{
    /// <summary>
    /// True when the "Install BELDATIX Link" menu item should be visible.
    /// </summary>
    bool ShouldShowInstallMenu { get; }
}
