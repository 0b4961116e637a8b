namespace PeldaTia.Desktop.Services;

/// <summary>
/// Tray icon of the desktop window (Windows: SystemTrayService, Mac Catalyst: MacCatalystSystemTrayService).
/// </summary>
public interface ISystemTrayService
{
    bool WasLaunchedAtStartup { get; }

    void Initialize(object nativeWindow);

    void ShowWindow();

    void HideToTray();
}
