using System.Diagnostics;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.macOSSpecific;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.Logging;
using Application = Microsoft.Maui.Controls.Application;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// macOS implementation of ISystemTrayService for Mac Catalyst using CALayer window sliding.
/// Provides minimize to tray functionality using CALayer window reveal/hide animations.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("maccatalyst")]
public partial class MacCatalystSystemTrayService : ISystemTrayService
{
    private UIKit.UIWindow? _mainWindow;
    private bool _isMinimizeToTrayEnabled;
    private bool _isInitialized;
    /// <summary>
    /// Nothing in this class sets this, so it stays false.
    /// </summary>
    private bool _wasLaunchedAtStartup;

    public bool IsStartWithWindowsEnabled
    {
        // Launch-at-login is not reported on macOS; this always returns false.
        get => false;
    }

    public bool IsMinimizeToTrayEnabled
    {
        get => _isMinimizeToTrayEnabled;
        set
        {
            Debug.WriteLine($"[CGSlide] IsMinimizeToTrayEnabled set to: {value}");
            _isMinimizeToTrayEnabled = value;
            if (value)
            {
                // Only enabling initializes; disabling leaves the stored window in place.
                EnsureInitialized();
            }
        }
    }

    public bool WasLaunchedAtStartup
    {
        get => _wasLaunchedAtStartup;
        private set => _wasLaunchedAtStartup = value;
    }

    public event EventHandler<string>? SettingChanged;

    public MacCatalystSystemTrayService()
    {
        Debug.WriteLine($"[ALS] Constructor called");
    }

    /// <summary>
    /// async void: exceptions from IsLoginItemEnabledAsync are not caught here and would escape to
    /// the synchronization context.
    /// </summary>
    private async void InitializeDefaultLoginItemSetting()
    {
        var enabled = await IsLoginItemEnabledAsync();
        if (!enabled)
        {
            Debug.WriteLine($"[ALS] Registering as login item for first launch");
            try
            {
                await RegisterAsLoginItemAsync();
                Debug.WriteLine($"[ALS] Login item registration completed");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ALS] Login item registration failed: {ex.Message}");
            }
        }
        else
        {
            Debug.WriteLine($"[ALS] Already registered as login item");
        }
    }

    /// <summary>
    /// Initialize the service with the main window
    /// </summary>
    /// <param name="nativeWindow">Native window instance</param>
    public void Initialize(object nativeWindow)
    {
        Debug.WriteLine($"[CGSlide] Initialize called with: {nativeWindow?.GetType().Name}");
        
        try
        {
            // Find and store main window
            if (_isInitialized) return;
            // A non-UIWindow argument stores null yet still marks the service initialized, so
            // later calls cannot supply a window.
            _mainWindow = nativeWindow as UIKit.UIWindow;
            Debug.WriteLine($"[CGSlide] Initialize completed");
            _isInitialized = true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CGSlide] Failed to initialize: {ex.Message}");
        }
    }

    /// <summary>
    /// Show the main window with CALayer reveal animation
    /// </summary>
    public void ShowWindow()
    {
        Debug.WriteLine($"[CGSlide] ShowWindow called");
        try
        {
            // The frame is set before the animation starts so the reveal ends at the window's
            // final position.
            if (_mainWindow != null)
            {
                // Position window at final location first
                CAMauiWindow.SetWindowFrameSmoothly(_mainWindow, false);
                
                // Apply reveal animation
                CAMauiWindow.StartRevealAnimation(_mainWindow, true);
                
                // Activate application and window
                Application.Current?.Dispatcher.Dispatch(() =>
                {
                 
                    // Activate the MAUI application (brings app frontmost and restores hidden state)
                    ApplicationExtensions.Activate(Application.Current ?? new Application());
                    
                    // Make window key and front
                  _mainWindow.BecomeKeyWindow();
                  // MakeKeyAndVisible is needed to bring the window back after HideToTray set its
                  // alpha to 0.
                  _mainWindow.MakeKeyAndVisible();
                    
                    Debug.WriteLine($"[CGSlide] Window shown and activated via delegates");
                });
            }
            else
            {
                Debug.WriteLine($"[CGSlide] Main window not available");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CGSlide] Failed to show window: {ex.Message}");
        }
    }

    /// <summary>
    /// Hide the window to system tray using CALayer hide animation
    /// </summary>
    public void HideToTray()
    {
        Debug.WriteLine($"[CGSlide] HideToTray called");
        try
        {
            // The animation runs right away, while hiding the app is queued to the dispatcher so
            // it happens after this call returns.
            if (_mainWindow != null)
            {
                // Apply hide animation
                CAMauiWindow.StartRevealAnimation(_mainWindow, false);
                
                // Hide application and window after animation
                Application.Current?.Dispatcher.Dispatch(() =>
                {
                    // Use existing HideApplication method
                    ApplicationExtensions.HideApplication(Application.Current ?? new Application());
                    
                    // Hide native window
                  _mainWindow.Alpha = 0.0f;
                    
                    Debug.WriteLine($"[CGSlide] Window hidden via delegates");
                });
            }
            else
            {
                Debug.WriteLine($"[CGSlide] Main window not available");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CGSlide] Failed to hide window: {ex.Message}");
        }
    }

    /// <summary>
    /// Exit the application completely
    /// </summary>
    public void ExitApplication()
    {
        Debug.WriteLine($"[CGSlide] ExitApplication called");
        try
        {
            // Quitting is queued to the UI thread; errors from the quit itself are raised there,
            // not caught by this method.
            Application.Current?.Dispatcher.Dispatch(() =>
            {
                // Use existing QuitApplication method
                ApplicationExtensions.QuitApplication(Application.Current ?? new Application());
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CGSlide] Failed to exit application: {ex.Message}");
        }
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        // Only the initialized flag is reset; the stored window is kept.
        Debug.WriteLine($"[CGSlide] Dispose called - CGPoint-based animation disposal");
        
        _isInitialized = false;
    }
}
