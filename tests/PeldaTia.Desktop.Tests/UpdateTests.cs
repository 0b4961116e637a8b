/*
 * Tests the desktop update flow against the fixture's ApiStandIn, whose Options set the published
 * version, minimum version, file size and download rate. It covers DesktopUpdateService's check
 * and installer download, plus the shared UpdateNotification, UpdateSettings and
 * SubscriptionDetailsModal rendered in bUnit over a scope of the app's services. Published
 * versions are built from the running app's major version, so the checks hold whatever that
 * version is. Update preferences live in MAUI Preferences, which outlive a test, so the
 * constructor removes them and resets the options to the next major version and a 512 KiB file.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Components;

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// Updates through the program's DesktopUpdateService and the shared UpdateNotification and
/// UpdateSettings, against the stand-in's version check (a published version set by a setting)
/// and installer download; plus the shared SubscriptionDetailsModal on the desktop's services.
/// </summary>
public sealed class UpdateTests : IClassFixture<DesktopAppFixture>, IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly DesktopAppFixture _fixture;
    private readonly BunitContext _ctx = new();
    private readonly IServiceScope _scope;

    public UpdateTests(DesktopAppFixture fixture)
    {
        _fixture = fixture;
        _scope = fixture.App.Services.CreateScope();
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        // A dismissed version or a disabled check left by an earlier test would otherwise hide the
        // banner.
        Preferences.Remove("dismissed_update_version");
        Preferences.Remove("update_check_enabled");
        (Options.LatestVersion, Options.MinSupportedVersion, Options.UpdateFileSize, Options.UpdateBytesPerSecond) = (Major(1) + ".0.0", null, 512 * 1024, 0);
    }

    /// <summary>The app's major version (AppInfo: the entry assembly's, the test host's here) plus <paramref name="delta"/>.</summary>
    private static int Major(int delta) => Version.Parse(AppInfo.VersionString).Major + delta;

    /// <summary>
    /// These are the fixture's live server options, and changes apply to the next request, so a
    /// test can switch the published version partway through.
    /// </summary>
    private Stubs.ApiServer.StandInOptions Options => _fixture.Api.Options;

    /// <summary>
    /// The program's registered update service from this test's scope, not the FailingDownload
    /// wrapper that some tests add to the bUnit context.
    /// </summary>
    private IUpdateService Updates => _scope.ServiceProvider.GetRequiredService<IUpdateService>();

    /// <summary>
    /// Implements IProgress directly rather than using Progress&lt;T&gt;, so each report is
    /// recorded synchronously on the reporting thread and is already in the list when assertions
    /// read it.
    /// </summary>
    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public List<(DownloadState State, int Percent)> Reports { get; } = [];
        public void Report(DownloadProgress value) => Reports.Add((value.State, value.PercentComplete));
    }

    /// <summary>
    /// Covers five cases: nothing published; the same major; an older major; a newer pre-release,
    /// which still counts as available; and that pre-release with a minimum above the current
    /// version, which makes the update mandatory.
    /// </summary>
    [Theory]
    [InlineData(null, null, false, false)]
    [InlineData("{0}.0", null, false, false)]
    [InlineData("{1}.9.5", null, false, false)]
    [InlineData("{2}.0-beta", null, true, false)]
    [InlineData("{2}.0-beta", "{2}.0", true, true)]
    public async Task TheCheckComparesTheAppVersionWithThePublishedOne(string? latest, string? minimum, bool available, bool mandatory)
    {
        (Options.LatestVersion, Options.MinSupportedVersion) = (Published(latest), Published(minimum));

        var result = await Updates.CheckForUpdatesAsync();

        Assert.Equal(AppInfo.VersionString, result.CurrentVersion);
        Assert.Equal(available, result.UpdateAvailable);
        Assert.Equal(mandatory, result.IsMandatory);
        // A download URL is expected only when an update is available, and then under
        // downloads/windows/<published version>/ on the fixture's server.
        Assert.Equal(available, result.DownloadUrl?.StartsWith($"{_fixture.Api.BaseAddress}downloads/windows/{Options.LatestVersion}/") == true);
    }

    /// <summary>
    /// Fills {0}, {1} and {2} with the current major, one less and one more. For app version 8.2.0,
    /// "{2}.0-beta" becomes "9.0-beta" and "{1}.9.5" becomes "7.9.5".
    /// </summary>
    private static string? Published(string? pattern) => pattern is null ? null : string.Format(pattern, Major(0), Major(-1), Major(1));

    [Fact]
    public async Task TheDownloadReportsProgress_ThenTheInstallerCannotStartAndTheBrowserOpens()
    {
        // A limited rate, so the 512 KiB download reports percentages between 0 and 100 before it
        // completes.
        Options.UpdateBytesPerSecond = 1024 * 1024;
        var progress = new Recorder();
        var check = await Updates.CheckForUpdatesAsync();

        // Returns true even though the installer can't start here, because the service falls back
        // to the browser.
        Assert.True(await Updates.DownloadUpdateWithProgressAsync(check.DownloadUrl, progress));

        // Distinct keeps each state's first appearance in order, so this checks the order in which
        // the states first occur.
        var states = progress.Reports.Select(r => r.State).Distinct().ToList();
        Assert.Equal([DownloadState.Downloading, DownloadState.Completed, DownloadState.FallbackToBrowser], states);
        Assert.Contains(progress.Reports, r => r.State == DownloadState.Downloading && r.Percent is > 0 and < 100);
        // Takes the newest file in the temp updates folder, since earlier runs may have left
        // installers there; its size must match the 512 KiB served.
        var installer = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "PeldaTia_Updates")).Select(f => new FileInfo(f)).MaxBy(f => f.LastWriteTimeUtc)!;
        Assert.Equal(512 * 1024, installer.Length);
    }

    [Fact]
    public async Task AFailedDownloadFallsBackToTheBrowser()
    {
        var progress = new Recorder();

        // The URL names 1.5.0 rather than the published version, and this download is expected to
        // fail.
        Assert.True(await Updates.DownloadUpdateWithProgressAsync(_fixture.Api.BaseAddress + "downloads/windows/1.5.0/PeldaTia_Setup.exe", progress));

        // On failure, FallbackToBrowser is reported before Completed, which is the reverse of the
        // successful download's order.
        Assert.Equal([DownloadState.Downloading, DownloadState.FallbackToBrowser, DownloadState.Completed], progress.Reports.Select(r => r.State));
    }

    [Fact]
    public async Task TheNotificationShowsANewVersion_AndADismissedOneStaysHidden()
    {
        var banner = _ctx.Render<UpdateNotification>(p => p.Add(x => x.Enabled, true));
        banner.WaitForAssertion(() => Assert.Contains($"Version {Major(1)}.0.0 is now available.", banner.Markup), Wait);
        Assert.Contains($"You have version {AppInfo.VersionString}.", banner.Markup);

        // Closing hides the banner and records the dismissed version in the same preference the
        // constructor clears, so a freshly rendered banner stays hidden.
        await banner.Find(".btn-close").ClickAsync(new());
        Assert.Empty(banner.FindAll(".optional-notification"));
        Assert.Equal(Options.LatestVersion, Preferences.Get("dismissed_update_version", ""));
        banner = _ctx.Render<UpdateNotification>(p => p.Add(x => x.Enabled, true));
        Assert.Empty(banner.FindAll(".optional-notification"));

        // A dismissal covers only the version that was dismissed, so a later published version
        // shows again.
        Options.LatestVersion = Major(1) + ".1.0";
        banner = _ctx.Render<UpdateNotification>(p => p.Add(x => x.Enabled, true));
        banner.WaitForAssertion(() => Assert.Contains($"Version {Major(1)}.1.0 is now available.", banner.Markup), Wait);
    }

    /// <summary>The program's update service, whose in-app download, once <see cref="Fail"/> is set, reports that it is downloading and then throws.</summary>
    private sealed class FailingDownload(IUpdateService inner) : IUpdateService
    {
        /// <summary>
        /// While false, every call passes through to the wrapped service.
        /// </summary>
        public bool Fail { get; set; }
        public async Task<bool> DownloadUpdateWithProgressAsync(string downloadUrl, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            if (!Fail) return await inner.DownloadUpdateWithProgressAsync(downloadUrl, progress, cancellationToken);
            // Reports Downloading so the banner shows its progress view. Task.Yield makes the
            // method return an incomplete task first, so the exception arrives through the awaited
            // task, as a mid-download failure would.
            progress?.Report(new DownloadProgress { State = DownloadState.Downloading });
            await Task.Yield();
            throw new IOException("The disk is full.");
        }
        /// <summary>
        /// Every other member forwards to the wrapped service unchanged.
        /// </summary>
        public Task<UpdateCheckResult> CheckForUpdatesAsync() => inner.CheckForUpdatesAsync();
        public Task<bool> DownloadUpdateAsync(string downloadUrl) => inner.DownloadUpdateAsync(downloadUrl);
        public Task<bool> InstallUpdateAsync() => inner.InstallUpdateAsync();
        public bool SupportsInAppDownload => inner.SupportsInAppDownload;
        public string GetCurrentVersion() => inner.GetCurrentVersion();
        public Task SetUpdateCheckEnabled(bool enabled) => inner.SetUpdateCheckEnabled(enabled);
        public Task<bool> IsUpdateCheckEnabled() => inner.IsUpdateCheckEnabled();
        public Task SetDismissedVersion(string version) => inner.SetDismissedVersion(version);
        public Task<string?> GetDismissedVersion() => inner.GetDismissedVersion();
    }

    [Fact]
    public void UpdateNowShowsTheDownload_ThenOffersTheUpdateAgain()
    {
        // A slower rate than the download test uses, so the progress container is still shown when
        // the assertion looks for it.
        Options.UpdateBytesPerSecond = 256 * 1024;
        var updates = new FailingDownload(Updates);
        // Registered in the bUnit context, the wrapper takes precedence over the app scope's
        // service, so the banner calls it.
        _ctx.Services.AddSingleton<IUpdateService>(updates);
        var banner = _ctx.Render<UpdateNotification>(p => p.Add(x => x.Enabled, true));
        banner.WaitForAssertion(() => Assert.Contains("Update now", banner.Find(".btn-primary").TextContent), Wait);

        banner.Find(".btn-primary").Click();

        banner.WaitForAssertion(() => Assert.NotEmpty(banner.FindAll(".download-progress-container")), Wait);
        // After a successful in-app download, which ends in the browser fallback here, the button
        // offers the update again with no error.
        banner.WaitForAssertion(() => Assert.Contains("Update now", banner.Find(".btn-primary").TextContent), Wait);
        Assert.Empty(banner.FindAll(".error-message"));

        // A download that throws partway shows its error and offers the update again too.
        updates.Fail = true;
        // The same button now runs the failing download.
        banner.Find(".btn-primary").Click();
        banner.WaitForAssertion(() => Assert.NotEmpty(banner.FindAll(".error-message")), Wait);
        Assert.Contains("Update now", banner.Find(".btn-primary").TextContent);
        // The error replaces the progress view rather than showing beside it.
        Assert.Empty(banner.FindAll(".download-progress-container"));
    }

    [Fact]
    public async Task AMandatoryUpdateStays_WhenALaterCheckFindsNone()
    {
        (Options.LatestVersion, Options.MinSupportedVersion) = (Major(1) + ".0.0", Major(1) + ".0.0");
        var banner = _ctx.Render<UpdateNotification>(p => p.Add(x => x.Enabled, true));
        // Setting the minimum equal to the published version makes this first check mandatory.
        banner.WaitForAssertion(() => Assert.NotEmpty(banner.FindAll(".mandatory-modal")), Wait);

        // The periodic check (its timer's callback) finds nothing published, as a failed check reports.
        Options.LatestVersion = null;
        // CheckForUpdates is private and normally run by the banner's timer. It is called by
        // reflection on the renderer's dispatcher so the test needn't wait for the timer.
        var check = typeof(UpdateNotification).GetMethod("CheckForUpdates", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        await banner.InvokeAsync(() => (Task)check.Invoke(banner.Instance, null)!);
        // Re-renders, because the state changed outside a component event, which would trigger a
        // render by itself.
        banner.Render();

        // The modal still names the version from the first check, although the later check found
        // none.
        Assert.Contains($"Version {Major(1)}.0.0", banner.Find(".mandatory-modal").TextContent);
    }

    [Fact]
    public async Task SettingsCheckNowAndTurnOffAutomaticChecks()
    {
        var settings = _ctx.Render<UpdateSettings>();
        Assert.Contains("Current version: " + AppInfo.VersionString, settings.Markup);

        // A manual check runs even though the banner isn't rendered.
        settings.FindAll("button").Single(b => b.TextContent.Contains("Check now")).Click();
        settings.WaitForAssertion(() => Assert.Contains($"Version {Major(1)}.0.0 is ready to download.", settings.Markup), Wait);
        // The change runs on the renderer's dispatcher; the preference is written asynchronously,
        // hence the wait below.
        await settings.InvokeAsync(() => settings.Find("#autoUpdateCheck").Change(false));
        settings.WaitForAssertion(() => Assert.False(Preferences.Get("update_check_enabled", true)), Wait);
        // With automatic checks off, a banner rendered with Enabled true still shows nothing.
        Assert.Empty(_ctx.Render<UpdateNotification>(p => p.Add(x => x.Enabled, true)).FindAll(".optional-notification"));
    }

    [Fact]
    public async Task SubscriptionDetailsShowsTheMembersPrice_AndSubscribingLeavesItOpen()
    {
        var auth = _scope.ServiceProvider.GetRequiredService<AuthService>();
        // A random name, so each run signs up a new account on the fixture's shared server.
        var user = "u" + Guid.NewGuid().ToString("N")[..10];
        await _fixture.SignUpAsync(auth, user);
        using (var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress })
            (await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, "api/v6.0/testing/grant", new { username = user, grant = "member" })).EnsureSuccessStatusCode();
        // The member grant reaches the client only through a new token, hence the forced refresh
        // before rendering.
        await auth.RefreshTokenAsync(forceRefresh: true);
        bool? completed = null;

        var modal = _ctx.Render<SubscriptionDetailsModal>(p => p.Add(x => x.OnSubscriptionComplete, (bool ok) => completed = ok));
        modal.WaitForAssertion(() => Assert.Contains("Your price: $9.99", modal.Markup), Wait);
        modal.FindAll("button").Single(b => b.TextContent.Contains("Subscribe")).Click();

        // The callback reports false, and no hideModal call was made, so the modal stays open.
        modal.WaitForAssertion(() => Assert.False(completed), Wait);
        _ctx.JSInterop.VerifyNotInvoke("bootstrapInterop.hideModal");
    }

    public void Dispose()
    {
        _ctx.Dispose();
        _scope.Dispose();
    }
}
