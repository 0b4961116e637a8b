using PeldaTia.Desktop;
using PeldaTia.Stubs.ApiServer;
using PeldaTia.Stubs.Maui.Essentials;

// The fixtures set process-wide state (the API address variable, the Essentials data folder): one test class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// The program's services (MauiProgram.CreateMauiApp) pointed at an API stand-in on a free loopback port,
/// with the Essentials stand-in keeping preferences and secure storage in a fresh folder.
/// </summary>
public sealed class DesktopAppFixture : IAsyncLifetime
{
    public ApiStandIn Api { get; private set; } = default!;

    public MauiApp App { get; private set; } = default!;

    public async Task InitializeAsync()
    {
        Api = await ApiStandIn.StartAsync();
        Environment.SetEnvironmentVariable("ApiConfiguration__BaseAddress", Api.BaseAddress.ToString());
        EssentialsStandIn.Install(Directory.CreateTempSubdirectory("peldatia-desktop-tests").FullName);
        App = MauiProgram.CreateMauiApp();
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        await Api.DisposeAsync();
    }
}
