// Stand-in for the product's backend API (not in the files): builds the minimal API and starts it.
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.IdentityModel.Tokens;
using PeldaTia.Stubs.ApiServer.Routes;

namespace PeldaTia.Stubs.ApiServer;

/// <summary>
/// The stand-in of the product's backend. Run it as a program, or from a test:
/// <c>await using var api = await ApiStandIn.StartAsync();</c> then use <see cref="BaseAddress"/>.
/// </summary>
public sealed class ApiStandIn : IAsyncDisposable
{
    /// <summary>
    /// Prefix of every API route; ApiUrlBuilder puts <c>api/v{version}</c> in front of each path.
    /// </summary>
    public const string ApiBase = "api/{version}";

    private readonly WebApplication _app;

    private ApiStandIn(WebApplication app, Uri baseAddress)
    {
        _app = app;
        BaseAddress = baseAddress;
    }

    /// <summary>Address with a trailing slash, e.g. http://127.0.0.1:41234/.</summary>
    public Uri BaseAddress { get; }

    public StandInState State => _app.Services.GetRequiredService<StandInState>();

    public StandInOptions Options => _app.Services.GetRequiredService<StandInOptions>();

    public IServiceProvider Services => _app.Services;

    /// <summary>
    /// Starts the stand-in on <paramref name="url"/> (port 0 takes a free port) and returns once
    /// it listens.
    /// </summary>
    public static async Task<ApiStandIn> StartAsync(string url = "http://127.0.0.1:0", Action<StandInOptions>? configure = null)
    {
        var app = Build(["--urls", url, "--Logging:LogLevel:Default", "Warning"], configure);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new ApiStandIn(app, new Uri(address.TrimEnd('/') + "/"));
    }

    public static WebApplication Build(string[] args, Action<StandInOptions>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(ApiStandIn).Assembly.GetName().Name
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        var options = builder.Configuration.GetSection("StandIn").Get<StandInOptions>() ?? new StandInOptions();
        configure?.Invoke(options);
        using var seed = typeof(ApiStandIn).Assembly.GetManifestResourceStream("seed.json")!;
        var state = StandInState.FromSeed(seed);
        var issuer = new TokenIssuer(options, state);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(state);
        builder.Services.AddSingleton(issuer);

        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(jwt =>
        {
            jwt.MapInboundClaims = false;
            jwt.TokenValidationParameters = new TokenValidationParameters
            {
                IssuerSigningKey = issuer.SigningKey,
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero
            };
        });
        builder.Services.AddAuthorization();

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapAuthRoutes();
        app.MapSettingsRoutes();
        app.MapEngagementRoutes();
        app.MapTestingRoutes();
        app.MapContentRoutes();
        app.MapAccessRoutes();
        app.MapChatRoutes();
        app.MapChatExtrasRoutes();
        app.MapAnnouncementRoutes();
        app.MapCommunityRoutes();
        app.MapGroupLicenseRoutes();
        app.MapEventRoutes();
        app.MapGamificationRoutes();
        app.MapUpdateRoutes();
        app.MapStakeholderFeedbackRoutes();
        app.MapWebsiteRoutes();
        return app;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
