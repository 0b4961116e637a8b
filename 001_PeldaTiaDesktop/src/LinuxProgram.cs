using PeldaTia.Stubs.Maui.Hosting;

namespace PeldaTia.Desktop;

/// <summary>
/// Entry point on Linux: the stand-in host (stubs/Maui) plays MAUI's platform layer.
/// </summary>
public static class LinuxProgram
{
    public static int Main(string[] args) => StandInHost.Run(MauiProgram.CreateMauiApp, args);
}
