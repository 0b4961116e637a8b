/*
 * Holds the WinUI main window in a static, settable property for shared access.
 */
using Microsoft.UI.Xaml;

namespace PeldaTia.Desktop.Platforms.Windows;

public static class WindowManager
{
    public static Window? MainWindow { get; set; }
}
