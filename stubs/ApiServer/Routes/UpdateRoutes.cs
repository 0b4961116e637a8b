// Stand-in for the product's backend API (not in the files): the desktop version check and the installer download.
using System.Text;
using PeldaTia.Shared.Services;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// The published version is the setting <see cref="StandInOptions.LatestVersion"/> (none by default);
/// the check compares it with the caller's version (numerically, "1.10.0" &gt; "1.9.2") and hands out
/// a download address on this host, whose file is generated with a Content-Length.
/// </summary>
public static class UpdateRoutes
{
    public static void MapUpdateRoutes(this WebApplication app)
    {
        app.MapGet(ApiStandIn.ApiBase + "/version/check", (string? platform, string? currentVersion, HttpRequest request, StandInOptions options) =>
        {
            if (string.IsNullOrWhiteSpace(platform) || Parse(currentVersion) is not { } current)
            {
                return Results.BadRequest(new { message = "platform and a currentVersion such as 1.2.0 are required." });
            }
            var latest = Parse(options.LatestVersion);
            var available = latest is not null && latest > current;
            return Results.Ok(new UpdateCheckResult
            {
                UpdateAvailable = available,
                LatestVersion = available ? options.LatestVersion! : currentVersion!,
                CurrentVersion = currentVersion!,
                DownloadUrl = available ? $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(platform)}/{options.LatestVersion}/{InstallerName(platform)}" : null!,
                IsMandatory = Parse(options.MinSupportedVersion) is { } min && current < min,
                MinSupportedVersion = options.MinSupportedVersion!
            });
        });

        app.MapGet("downloads/{platform}/{version}/{file}", async (string platform, string version, string file, HttpContext context, StandInOptions options) =>
        {
            if (version != options.LatestVersion || file != InstallerName(platform))
            {
                return Results.NotFound();
            }
            var line = Encoding.UTF8.GetBytes($"PeldaTia stand-in installer {version} for {platform}\n");
            var chunk = new byte[64 * 1024];
            for (var i = 0; i < chunk.Length; i++)
            {
                chunk[i] = line[i % line.Length];
            }
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength = options.UpdateFileSize;
            for (var sent = 0; sent < options.UpdateFileSize; sent += chunk.Length)
            {
                var count = Math.Min(chunk.Length, options.UpdateFileSize - sent);
                await context.Response.Body.WriteAsync(chunk.AsMemory(0, count), context.RequestAborted);
                if (options.UpdateBytesPerSecond > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds((double)count / options.UpdateBytesPerSecond), context.RequestAborted);
                }
            }
            return Results.Empty;
        });
    }

    private static string InstallerName(string platform) =>
        platform.StartsWith("mac", StringComparison.OrdinalIgnoreCase) ? "PeldaTia_Setup.pkg" : "PeldaTia_Setup.exe";

    /// <summary>"1.2.0", "1.2" (= 1.2.0) or "1.2.0-beta+abc" (the suffix is ignored); null when not a version.</summary>
    private static Version? Parse(string? version)
    {
        var core = (version ?? "").Split('-', '+')[0].Trim();
        return Version.TryParse(core.Contains('.') ? core : core + ".0", out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }
}
