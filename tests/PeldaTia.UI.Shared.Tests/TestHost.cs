using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Services;

// Choosing a language sets the process-wide default culture, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaTia.UI.Shared.Tests;

/// <summary>
/// A bunit context wired as the program wires 002: real localization (the library's resx),
/// URL builder, data transfer and chat session; the "Authenticated" client answers through
/// <see cref="Server"/>, which records each request.
/// </summary>
public class TestHost : BunitContext
{
    /// <summary>
    /// xUnit builds a new test class instance for each test, so the request list starts empty every
    /// time.
    /// </summary>
    public RecordingHandler Server { get; } = new();
    /// <summary>
    /// Built on its own MemoryStorage, not the IAppStorage instance registered below; the two
    /// stores share nothing.
    /// </summary>
    public TestLocalization Localization { get; } = new(new MemoryStorage());

    public TestHost()
    {
        // Renders that wait on the API stand-in get longer than bUnit's 1 s default on a loaded machine.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        // Loose mode answers JS calls that no test set up with default values instead of throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLocalization();
        Services.AddLogging();
        // The same instance tests reach through Localization, so a change a component makes is
        // visible there.
        Services.AddSingleton<ILocalizationService>(Localization);
        Services.AddSingleton<IAppStorage>(new MemoryStorage());
        Services.AddSingleton<IApiUrlBuilder>(new ApiUrlBuilder(Options.Create(new ApiConfiguration { Version = "1" })));
        Services.AddScoped<DataTransferService>();
        Services.AddScoped<ChatSession>();
        // Each client made under this name uses Server as its primary handler, so requests are
        // recorded and never leave the process; the base address only makes relative URLs
        // absolute.
        Services.AddHttpClient("Authenticated", c => c.BaseAddress = new Uri("http://127.0.0.1/"))
            .ConfigurePrimaryHttpMessageHandler(() => Server);
        // The chat's answer tools, attachments and voice input, as MauiProgram registers them.
        Services.AddSingleton<IFeatureFlags>(new AllFeatures());
        // Built by hand so the tracker gets the Authenticated client rather than a default one.
        Services.AddScoped<IEngagementTrackingService>(sp => new EngagementTrackingService(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("Authenticated"), sp.GetRequiredService<IApiUrlBuilder>()));
        Services.AddScoped<IImageUploadService, ImageUploadService>();
        Services.AddScoped<IAudioTranscriptionService, AudioTranscriptionService>();
        Services.AddSingleton<INativeAudioRecorder, DefaultNativeAudioRecorder>();
        // Its calls also go to Server; a test can register its own AuthService afterwards to
        // replace it, as NavMenuTests does.
        Services.AddSingleton(sp => new AuthService(new HttpClient(Server) { BaseAddress = new Uri("http://127.0.0.1/") }, new MemoryTokens(),
            new TokenManager(), sp.GetRequiredService<IApiUrlBuilder>(), "tests", new LinuxDevice()));
    }
}

/// <summary>
/// Each flag returns true, so components render every optional feature.
/// </summary>
public sealed class AllFeatures : IFeatureFlags
{
    public bool FdaDrugLookup => true;
    public bool GuidanceWorkflows => true;
    public bool ShowUpsell => true;
    public bool AllowAccountCreation => true;
    public bool ShowGamification => true;
    public bool PatientHandout => true;
    public bool ShowInAppEvents => true;
}

public sealed class LinuxDevice : IDeviceInfoService
{
    /// <summary>
    /// Only the platform is set; other DeviceDetail members keep their defaults.
    /// </summary>
    public Task<DeviceDetail> GetDeviceDetailAsync() => Task.FromResult(new DeviceDetail { Platform = "Linux" });
}

public sealed class MemoryTokens : ITokenStorage
{
    /// <summary>
    /// Public fields let tests read the tokens directly after sign-in or sign-out.
    /// </summary>
    public string? Access, Refresh, UserId;
    public Task<string?> GetAccessTokenAsync() => Task.FromResult(Access);
    public Task<string?> GetRefreshTokenAsync() => Task.FromResult(Refresh);
    public Task<string?> GetUserIdAsync() => Task.FromResult(UserId);
    /// <summary>
    /// Copies the three values from the login response in one tuple assignment.
    /// </summary>
    public Task StoreTokensAsync(LoginResponse r) { (Access, Refresh, UserId) = (r.AccessToken, r.RefreshToken, r.UserId); return Task.CompletedTask; }
    public Task UpdateAccessTokenAsync(string accessToken) { Access = accessToken; return Task.CompletedTask; }
    /// <summary>
    /// Sign-out clears all three, which NavMenuTests checks through Refresh.
    /// </summary>
    public Task ClearTokensAsync() { Access = Refresh = UserId = null; return Task.CompletedTask; }
    /// <summary>
    /// Apple receipt members keep nothing: storing does nothing, reads give null and no receipt is
    /// ever pending.
    /// </summary>
    public Task StoreApplePurchaseReceiptAsync(string receipt) => Task.CompletedTask;
    public Task<string?> GetApplePurchaseReceiptAsync() => Task.FromResult<string?>(null);
    public Task<string?> GetStoredApplePurchaseReceiptAsync() => Task.FromResult<string?>(null);
    public Task SetAppleReceiptSyncStatusAsync(bool synced) => Task.CompletedTask;
    public Task<bool> HasPendingAppleReceiptAsync() => Task.FromResult(false);
}

public sealed class MemoryStorage : IAppStorage
{
    public Dictionary<string, string> Items { get; } = [];
    /// <summary>
    /// A missing key gives null.
    /// </summary>
    public Task<string?> GetItemAsync(string key) => Task.FromResult(Items.GetValueOrDefault(key));
    public Task SetItemAsync(string key, string value) { Items[key] = value; return Task.CompletedTask; }
    /// <summary>
    /// Removing a missing key does nothing.
    /// </summary>
    public Task RemoveItemAsync(string key) { Items.Remove(key); return Task.CompletedTask; }
}

public sealed class TestLocalization(IAppStorage storage) : LocalizationServiceBase(storage)
{
    /// <summary>
    /// Reports en-US whatever the machine's own locale is.
    /// </summary>
    public override Task<string> GetDeviceLocaleAsync() => Task.FromResult("en-US");
}

public sealed class RecordingHandler : HttpMessageHandler
{
    /// <summary>
    /// Kept in arrival order, with the path stripped of its leading slash and the body read as
    /// text.
    /// </summary>
    public List<(HttpMethod Method, string Path, string Body)> Requests { get; } = [];
    /// <summary>
    /// JSON bodies keyed by that same trimmed path.
    /// </summary>
    public Dictionary<string, string> Answers { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Requests without content are recorded with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // AbsolutePath drops the query, so for example /api/v1/x?page=2 is recorded as api/v1/x.
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        Requests.Add((request.Method, path, body));
        // Every request gets 200; a path with no entry in Answers gets an empty body.
        return Answers.TryGetValue(path, out var json)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") }
            : new HttpResponseMessage(HttpStatusCode.OK);
    }
}
