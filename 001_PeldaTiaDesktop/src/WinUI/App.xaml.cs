using PeldaTia.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace PeldaTia.Desktop.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// These names have no Global\ prefix, so they are shared only by processes in the same
    /// session.
    /// </summary>
    private const string MutexName = "PeldaTia.Desktop.SingleInstance.B8F5E8A2-4C3D-4E6F-9A1B-2C3D4E5F6A7B";
    private const string EventName = "PeldaTia.Desktop.ShowWindow.B8F5E8A2-4C3D-4E6F-9A1B-2C3D4E5F6A7B";

    // Static so they survive across App instance lifetime.
    private static Mutex? _mutex;
    private static EventWaitHandle? _showWindowEvent;
    private static Thread? _signalThread;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Named mutex for single-instance enforcement.
        // At this point the Microsoft.UI.Xaml framework is not yet initialized,
        // so showing the existing window cannot happen here.
        // However we use EventWaitHandle.Set() as a cross-process signal:
        // the second instance signals the first, and the first's background thread
        // picks it up and asks the tray service to show the window.
        _mutex = new Mutex(true, MutexName, out bool isFirstInstance);
        if (!isFirstInstance)
        {
            // Another instance is already running.
            // Signal it to show its window, then exit this process immediately.
            try
            {
                // Throws if the first instance has not created the event yet. That is ignored, and
                // this process exits anyway.
                var handle = EventWaitHandle.OpenExisting(EventName);
                handle.Set();
                handle.Dispose();

            }
            catch
            {
                // Ignore — the other instance may already be gone.
            }

            // Exits before InitializeComponent, so a second instance never builds any UI.
            Environment.Exit(0);
        }

        // First instance: create the signal-listener background thread.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        _signalThread = new Thread(ListenForShowWindowSignal)
        {
            IsBackground = true,
            Name = "SingleInstanceSignalListener"
        };
        _signalThread.Start();

        this.InitializeComponent();
    }

    /// <summary>
    /// Background thread that waits for the second-instance signal and shows the main window.
    /// </summary>
    private static void ListenForShowWindowSignal()
    {
        while (_showWindowEvent != null)
        {
            try
            {
                _showWindowEvent.WaitOne();

                // Get the SystemTrayService and ask it to bring the window to the foreground.
                var sysTray = IPlatformApplication.Current?.Services.GetService<ISystemTrayService>();
                // A signal that arrives before services exist is dropped.
                if (sysTray == null) continue;

                sysTray.ShowWindow();
            }
            catch (ObjectDisposedException)
            {
                // Cleanup disposes the event. The pending or next WaitOne then throws here and
                // ends the thread.
                break;
            }
            catch
            {
                // Keep listening even if a single iteration fails.
            }
        }
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // The base MAUI Windows lifecycle creates the main window and activates it.        
        base.OnLaunched(args);
    }

    /// <summary>
    /// Release single-instance primitives. Called by SystemTrayService.ExitApplication.
    /// </summary>
    public static void Cleanup()
    {
        // The event is disposed first so the listener stops. The mutex is released only on the
        // thread that created it.
        _showWindowEvent?.Dispose();
        _showWindowEvent = null;
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        _mutex = null;
    }
}
