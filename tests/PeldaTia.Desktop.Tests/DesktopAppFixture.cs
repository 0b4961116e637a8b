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

    /// <summary>Makes the account on the website's create-account form, as a new user does, and signs it in through the program.</summary>
    public async Task SignUpAsync(PeldaTia.Shared.Services.AuthService auth, string user, string firstName = "Test")
    {
        using var http = new HttpClient { BaseAddress = Api.BaseAddress };
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user, ["password"] = "pass-" + user, ["email"] = user + "@example.org", ["firstName"] = firstName });
        (await http.PostAsync("account/register", form)).EnsureSuccessStatusCode();
        Assert.True((await auth.LoginAsync(user, "pass-" + user)).Success);
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        await Api.DisposeAsync();
    }
}
