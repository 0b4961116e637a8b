/*
 * Puts the app in the Windows notification area and manages two settings: launch at sign-in
 * through a per-user Run registry value, and hiding the window instead of closing it, stored in
 * MAUI Preferences. Initialize must receive the WinUI main window; it hooks AppWindow.Closing and
 * creates a NotifyIconHelper, which registers a shell icon whose messages reach a hidden
 * MessageWindow and come back as click or right-click callbacks. A click shows the window; a
 * right-click opens a native popup menu whose choices toggle the settings, show the window or
 * exit. SettingChanged reports each toggle by key name.
 */
using PeldaTia.Desktop.Services;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
// MAUI's implicit global usings bring a Window of their own.
using Window = Microsoft.UI.Xaml.Window;

namespace PeldaTia.Desktop.Platforms.Windows;

/// <summary>
/// Constructed before Initialize: the constructor only reads launch arguments, uptime and registry
/// state, so it needs no window.
/// </summary>
public class SystemTrayService : ISystemTrayService, IDisposable
{
    // Registry key for startup
    private const string RegistryRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Serves as both the Run value name and the tray tooltip; IsStartupRegistered and
    /// SetStartWithWindowsAsync look the value up by this exact name.
    /// </summary>
    private const string AppName = "BELDATIX Link";
    private const string MinimizeToTrayPreferenceKey = "MinimizeToTray";
    /// <summary>
    /// Preference set once on first run, so the default enabling of start-with-Windows happens only
    /// once, even after the user turns it off.
    /// </summary>
    private const string StartupInitializedKey = "StartupInitialized";
    /// <summary>
    /// Appended to the command line written into the Run value; CheckStartupLaunch looks for it to
    /// detect a launch at sign-in.
    /// </summary>
    private const string StartupArgument = "--startup";

    private Window? _mainWindow;
    private AppWindow? _appWindow;
    private bool _disposed;
    /// <summary>
    /// Cached copy of whether the Run value exists; refreshed at construction and by
    /// SetStartWithWindowsAsync, and it drives the menu check mark.
    /// </summary>
    private bool _isStartWithWindowsEnabled;
    /// <summary>
    /// Null when icon creation failed or after Dispose; the Closing handler and HideToTray check
    /// it, so the window is never hidden with no icon to bring it back.
    /// </summary>
    private NotifyIconHelper? _notifyIcon;
    /// <summary>
    /// Set by ExitApplication so the Closing handler lets the window really close.
    /// </summary>
    private bool _isExiting;

    public bool IsStartWithWindowsEnabled => _isStartWithWindowsEnabled;

    public bool IsMinimizeToTrayEnabled
    {
        // Defaults to true when the preference was never stored.
        get => Microsoft.Maui.Storage.Preferences.Get(MinimizeToTrayPreferenceKey, true);
        set
        {
            Microsoft.Maui.Storage.Preferences.Set(MinimizeToTrayPreferenceKey, value);
            // Raised after every set, including one that stores the same value again.
            SettingChanged?.Invoke(this, MinimizeToTrayPreferenceKey);
        }
    }

    /// <summary>
    /// True when the command line carries --startup or --minimized, or when the process started
    /// within two minutes of system boot while a Run value exists.
    /// </summary>
    public bool WasLaunchedAtStartup { get; private set; }

    public event EventHandler<string>? SettingChanged;

    /// <summary>
    /// Launch detection runs before LoadStartupState, so on a first run the uptime check sees only
    /// a Run value that existed before this launch.
    /// </summary>
    public SystemTrayService()
    {
        // Check if we were launched at startup (with special argument or by time)
        CheckStartupLaunch();
        LoadStartupState();
    }

    private void CheckStartupLaunch()
    {
        try
        {
            // Matching ignores case, so --STARTUP or --Minimized count as well.
            var args = Environment.GetCommandLineArgs();
            // Check for explicit startup argument
            WasLaunchedAtStartup = args.Any(a =>
                a.Equals(StartupArgument, StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

            // Also check if launched within first 2 minutes and startup is enabled (heuristic)
            if (!WasLaunchedAtStartup)
            {
                // TickCount64 is milliseconds since the system started; e.g. 90,000 ms is 1.5
                // minutes, under the 2-minute limit, so an existing Run value marks this as a
                // startup launch.
                var uptimeMs = Environment.TickCount64;
                if (TimeSpan.FromMilliseconds(uptimeMs).TotalMinutes < 2 && IsStartupRegistered())
                {
                    WasLaunchedAtStartup = true;
                }
            }
        }
        catch
        {
            // Any failure reading arguments or the registry counts as a normal launch.
            WasLaunchedAtStartup = false;
        }
    }

    private void LoadStartupState()
    {
        // Check if this is first run - initialize startup by default
        var hasInitialized = Microsoft.Maui.Storage.Preferences.Get(StartupInitializedKey, false);
        // The flag is stored before enabling, so a failed registry write is not retried on later
        // runs.
        if (!hasInitialized)
        {
            // First run - enable start with Windows by default
            Microsoft.Maui.Storage.Preferences.Set(StartupInitializedKey, true);
            // SetStartWithWindowsAsync does all its work synchronously and returns a completed
            // task, so the registry read below already sees the new value.
            _ = SetStartWithWindowsAsync(true);
        }

        // Read from registry
        _isStartWithWindowsEnabled = IsStartupRegistered();
    }

    private bool IsStartupRegistered()
    {
        try
        {
            // Opened read-only; a missing Run key yields null and therefore false.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, false);
            var value = key?.GetValue(AppName) as string;
            // An empty string value counts as not registered.
            return !string.IsNullOrEmpty(value);
        }
        catch
        {
            return false;
        }
    }

    public void Initialize(object nativeWindow)
    {
        // Calls after Dispose, and arguments that are not a WinUI Window, are ignored silently,
        // leaving the service with no window and no icon.
        if (_disposed) return;

        if (nativeWindow is not Window window) return;

        _mainWindow = window;

        // Get AppWindow from the main window
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
            WinRT.Interop.WindowNative.GetWindowHandle(window));
        // AppWindow provides a cancellable Closing event, which lets a close request be turned
        // into hiding.
        _appWindow = AppWindow.GetFromWindowId(windowId);

        // Handle window closing event
        if (_appWindow != null)
        {
            _appWindow.Closing += OnAppWindowClosing;
        }

        // Initialize system tray icon
        CreateTrayIcon();
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_isExiting) return;

        // Without a tray icon the window closes as usual: hidden, it could not be reached again.
        if (IsMinimizeToTrayEnabled && _notifyIcon != null)
        {
            args.Cancel = true;
            HideToTray();
        }
    }

    /// <summary>
    /// Must run after _mainWindow is set in Initialize; on any failure _notifyIcon stays null and
    /// closing the window behaves normally.
    /// </summary>
    private void CreateTrayIcon()
    {
        try
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow!);
            _notifyIcon = new NotifyIconHelper(
                hwnd,
                AppName,
                OnTrayIconClick,
                OnTrayIconRightClick);
        }
        catch (Exception)
        {
            // Falls back gracefully if icon creation fails: with no icon the window is never hidden
        }
    }

    private void OnTrayIconClick()
    {
        ShowWindow();
    }

    private void OnTrayIconRightClick()
    {
        ShowContextMenu();
    }

    private void ShowContextMenu()
    {
        // Does nothing until Initialize has stored a window.
        if (_mainWindow == null) return;
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow);

        var hMenu = NativeMethods.CreatePopupMenu();

        // Command IDs 1 to 4 are matched by the switch below; 0 is used for separators and is what
        // a dismissed menu returns.
        NativeMethods.AppendMenu(hMenu, 0x0000, 1, "Open");
        NativeMethods.AppendMenu(hMenu, NativeMethods.MF_SEPARATOR, 0, null); // Separator

        // Check marks show the current state, so choosing an item flips that state.
        int startupFlags = _isStartWithWindowsEnabled ? NativeMethods.MF_CHECKED : 0x0000;
        NativeMethods.AppendMenu(hMenu, startupFlags, 2, "Start with Windows");

        int minimizeFlags = IsMinimizeToTrayEnabled ? NativeMethods.MF_CHECKED : 0x0000;
        NativeMethods.AppendMenu(hMenu, minimizeFlags, 3, "Minimize to tray when closed");

        NativeMethods.AppendMenu(hMenu, NativeMethods.MF_SEPARATOR, 0, null); // Separator
        NativeMethods.AppendMenu(hMenu, 0x0000, 4, "Exit");

        NativeMethods.GetCursorPos(out var point);
        // The owner window is brought to the foreground before tracking, which Win32 needs for the
        // menu to close when the user clicks elsewhere.
        NativeMethods.SetForegroundWindow(hwnd);

        // TPM_RETURNCMD makes the call block and return the chosen ID instead of posting a command
        // message; dismissing returns 0, which no case matches, and TPM_NONOTIFY suppresses menu
        // notifications.
        int cmd = NativeMethods.TrackPopupMenu(hMenu, NativeMethods.TPM_RETURNCMD | NativeMethods.TPM_NONOTIFY, point.X, point.Y, 0, hwnd, IntPtr.Zero);

        // The menu is destroyed before the chosen action runs, so each right-click builds a fresh
        // one.
        NativeMethods.DestroyMenu(hMenu);

        switch (cmd)
        {
            case 1:
                ShowWindow();
                break;
            case 2:
                // The returned task is discarded; the outcome shows only through the cached flag
                // and the next menu.
                _ = SetStartWithWindowsAsync(!_isStartWithWindowsEnabled);
                break;
            case 3:
                IsMinimizeToTrayEnabled = !IsMinimizeToTrayEnabled;
                break;
            case 4:
                ExitApplication();
                break;
        }
    }

    /// <summary>
    /// Writes or deletes the Run value and reports whether the cached flag now matches the request.
    /// Enabling stores the quoted executable path followed by --startup, e.g.
    /// "&lt;path&gt;\app.exe" --startup, so a path with spaces stays one argument. Any exception
    /// gives false and leaves the flag unchanged.
    /// </summary>
    public Task<bool> SetStartWithWindowsAsync(bool enabled)
    {
        try
        {
            if (enabled)
            {
                // Falls back to the executing assembly's location when the process path is
                // unavailable.
                var appPath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(appPath))
                {
                    appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                }

                var quotedPath = $"\"{appPath}\" {StartupArgument}";

                using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, true);
                if (key != null)
                {
                    key.SetValue(AppName, quotedPath);
                    _isStartWithWindowsEnabled = true;
                }
                else
                {
                    // Returns false without raising SettingChanged when the Run key cannot be
                    // opened for writing.
                    return Task.FromResult(false);
                }
            }
            else
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, true);
                if (key != null)
                {
                    // Passing false lets the delete succeed when the value is already missing.
                    key.DeleteValue(AppName, false);
                    _isStartWithWindowsEnabled = false;
                }
            }

            // Raised on every path that reaches here, including a disable where the Run key could
            // not be opened.
            SettingChanged?.Invoke(this, "StartWithWindows");
            // When disabling with a missing Run key the flag keeps its old value, so the result is
            // false if it was true.
            return Task.FromResult(_isStartWithWindowsEnabled == enabled);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// SW_SHOW undoes HideToTray's SW_HIDE and SW_RESTORE undoes minimizing, then the window is
    /// brought forward and activated. It can be called repeatedly, returns quietly with no window,
    /// and swallows all errors.
    /// </summary>
    public void ShowWindow()
    {
        try
        {
            if (_mainWindow == null) return;

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow);
            
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_SHOW);
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
            NativeMethods.SetForegroundWindow(hwnd);
            _mainWindow.Activate();
        }
        catch (Exception)
        {
            // Ignore errors
        }
    }

    /// <summary>
    /// Only hides the window; the app keeps running and the tray icon is the way back, so both a
    /// window and an icon are required.
    /// </summary>
    public void HideToTray()
    {
        try
        {
            if (_mainWindow == null || _notifyIcon == null) return;

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow);
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_HIDE);
        }
        catch (Exception)
        {
            // Ignore errors
        }
    }

    /// <summary>
    /// Order matters: _isExiting first so the Closing handler never cancels, Dispose removes the
    /// handler and the tray icon, App.Cleanup releases the single-instance mutex and event, then
    /// Quit closes the app.
    /// </summary>
    public void ExitApplication()
    {
        _isExiting = true;
        Dispose();

        // Clean up single-instance primitives before exiting
        WinUI.App.Cleanup();

        // Use MAUI's Application.Current.Quit() for graceful shutdown
        // This tells the MAUI framework the app should exit
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }

    /// <summary>
    /// Idempotent; detaches the Closing handler so later closes are no longer redirected, and
    /// removes the tray icon, while the window reference stays set.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_appWindow != null)
        {
            _appWindow.Closing -= OnAppWindowClosing;
        }

        _notifyIcon?.Dispose();
        _notifyIcon = null;
    }
}

/// <summary>
/// Helper class to manage a system tray icon using Shell_NotifyIcon API.
/// </summary>
internal class NotifyIconHelper : IDisposable
{
    private const int WM_USER = 0x0400;
    /// <summary>
    /// Callback message the shell sends to the message window for icon events, WM_USER + 1 =
    /// 0x0401.
    /// </summary>
    private const int WM_TRAYICON = WM_USER + 1;
    /// <summary>
    /// Mouse messages the shell places in lParam of the callback message.
    /// </summary>
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONUP = 0x0205;

    private readonly Action? _onClick;
    private readonly Action? _onRightClick;

    /// <summary>
    /// Kept as a field so NIM_DELETE sends the same hWnd and uID that identified the icon on
    /// NIM_ADD.
    /// </summary>
    private NativeMethods.NOTIFYICONDATA _iconData;
    private readonly MessageWindow _messageWindow;
    private bool _disposed;
    // The stock application icon from LoadIcon is shared and must not be destroyed.
    private readonly bool _ownsIcon;

    /// <summary>
    /// The message window is created first because its handle becomes the icon's hWnd. The first
    /// icon in the executable is tried at small-icon size, with the stock application icon as
    /// fallback. If the shell refuses the icon, everything is released and the constructor throws,
    /// which SystemTrayService catches.
    /// </summary>
    public NotifyIconHelper(IntPtr appHwnd, string tooltip, Action? onClick, Action? onRightClick)
    {
        _onClick = onClick;
        _onRightClick = onRightClick;

        _messageWindow = new MessageWindow(OnMessage);

        var exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
        // SM_CXSMICON gives the small-icon width, used for both dimensions.
        int iconSize = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSMICON);

        IntPtr hIcon;
        int piconId;
        // PrivateExtractIcons returns the number of icons extracted; 0 or a null handle means
        // failure.
        if (NativeMethods.PrivateExtractIcons(exePath, 0, iconSize, iconSize, out hIcon, out piconId, 1, 0) == 0 || hIcon == IntPtr.Zero)
        {
            hIcon = NativeMethods.LoadIcon(IntPtr.Zero, NativeMethods.IDI_APPLICATION);
        }
        else
        {
            _ownsIcon = true;
        }

        // The NIF flags tell the shell to read the callback message, icon and tooltip; uID 1
        // together with hWnd names this icon.
        _iconData = new NativeMethods.NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
            hWnd = _messageWindow.Handle,
            uID = 1,
            uFlags = NativeMethods.NIF_MESSAGE | NativeMethods.NIF_ICON | NativeMethods.NIF_TIP,
            uCallbackMessage = WM_TRAYICON,
            hIcon = hIcon,
            szTip = tooltip
        };

        if (!NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_ADD, ref _iconData))
        {
            Dispose();
            throw new InvalidOperationException("The tray icon could not be added.");
        }
    }

    /// <summary>
    /// Reads lParam as the mouse message; a double-click also delivers button-up messages, so the
    /// click callback can run more than once per double-click.
    /// </summary>
    private void OnMessage(int msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WM_TRAYICON)
        {
            int lowWord = lParam.ToInt32();
            if (lowWord == WM_LBUTTONUP || lowWord == WM_LBUTTONDBLCLK)
            {
                _onClick?.Invoke();
            }
            else if (lowWord == WM_RBUTTONUP)
            {
                _onRightClick?.Invoke();
            }
        }
    }

    /// <summary>
    /// Removes the icon, destroys the extracted icon only when owned, then destroys the message
    /// window; the constructor's failure path runs it too.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_DELETE, ref _iconData);

        if (_ownsIcon)
        {
            NativeMethods.DestroyIcon(_iconData.hIcon);
        }

        _messageWindow.Dispose();
    }
}

/// <summary>
/// Helper class to create a native window for receiving tray icon messages.
/// Uses a static instance to ensure the delegate is not garbage collected.
/// </summary>
internal class MessageWindow : IDisposable
{
    private static readonly object _lock = new object();
    /// <summary>
    /// The static delegate reference keeps the callback reachable for the garbage collector while
    /// native code holds its function pointer.
    /// </summary>
    private static NativeMethods.WndProc? _sharedWndProc;
    /// <summary>
    /// Messages for every MessageWindow are routed to whichever instance was created last.
    /// </summary>
    private static MessageWindow? _instance;

    private readonly Action<int, IntPtr, IntPtr> _messageHandler;
    private IntPtr _hwnd;
    private bool _disposed;

    public IntPtr Handle => _hwnd;

    /// <summary>
    /// Registers a window class under a fresh GUID-based name, so repeated construction never
    /// collides with an earlier registration. It then creates a message-only window under
    /// HWND_MESSAGE, which is never shown and only receives messages sent or posted to it.
    /// </summary>
    public MessageWindow(Action<int, IntPtr, IntPtr> messageHandler)
    {
        _messageHandler = messageHandler;

        lock (_lock)
        {
            _instance = this;
            _sharedWndProc = StaticWndProc;

            var className = $"PeldaTiaTrayMsgWnd_{Guid.NewGuid():N}";
            var wndClass = new NativeMethods.WNDCLASS
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_sharedWndProc),
                lpszClassName = className
            };

            NativeMethods.RegisterClass(ref wndClass);
            _hwnd = NativeMethods.CreateWindowEx(0, className, "", 0, 0, 0, 0, 0, NativeMethods.HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }
    }

    private static IntPtr StaticWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
    {
        // Every message goes to the handler and then to DefWindowProc, so the handler observes but
        // never replaces default handling.
        _instance?._messageHandler?.Invoke(msg, wParam, lParam);
        return NativeMethods.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_hwnd != IntPtr.Zero)
        {
            NativeMethods.DestroyWindow(_hwnd);
            _hwnd = IntPtr.Zero;
        }

        lock (_lock)
        {
            // Clears the shared instance only if it is this one, so disposing an older window does
            // not cut off a newer one.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}

/// <summary>
/// Native Win32 API method declarations used for tray icon functionality.
/// </summary>
internal static class NativeMethods
{
    // Window show constants
    public const int SW_HIDE = 0;
    public const int SW_SHOW = 5;
    public const int SW_SHOWMINIMIZED = 2;
    public const int SW_RESTORE = 9;

    // Tray icon constants
    public const int NIM_ADD = 0x00000000;
    public const int NIM_DELETE = 0x00000002;
    public const int NIF_MESSAGE = 0x00000001;
    public const int NIF_ICON = 0x00000002;
    public const int NIF_TIP = 0x00000004;

    // Popup menu constants
    public const int MF_SEPARATOR = 0x00000800;
    public const int MF_CHECKED = 0x00000008;
    public const int TPM_RETURNCMD = 0x0100;
    public const int TPM_NONOTIFY = 0x0080;

    // Message window constants
    public static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

    // System metrics constants
    public const int SM_CXSMICON = 49;
    public static readonly IntPtr IDI_APPLICATION = new IntPtr(32512);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

    [DllImport("user32.dll")]
    public static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int PrivateExtractIcons(string szFileName, int nIconIndex, int cxIcon, int cyIcon, out IntPtr phIcon, out int piconId, int nIcons, int flags);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    public static extern int TrackPopupMenu(IntPtr hMenu, int uFlags, int x, int y, int nReserved, IntPtr hWnd, IntPtr prcRect);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(IntPtr hMenu);

    [DllImport("user32.dll")]
    public static extern short RegisterClass(ref WNDCLASS lpWndClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

    [DllImport("user32.dll")]
    public static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Declares only the leading fields of the native structure; cbSize from Marshal.SizeOf tells
    /// the shell which size was passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// Inline buffer of 128 UTF-16 characters including the terminator; longer tooltips are cut
        /// off.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
    }

    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WNDCLASS
    {
        public int style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        [MarshalAs(UnmanagedType.LPStr)]
        public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPStr)]
        public string? lpszClassName;
    }

    /// <summary>
    /// Must match the native window procedure signature; a delegate handed to native code needs a
    /// live managed reference.
    /// </summary>
    public delegate IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
}
