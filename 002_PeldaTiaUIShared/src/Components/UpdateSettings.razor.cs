/*
 * Shows and edits update settings: on initialization it reads the current version and the
 * auto-update flag from the update service and subscribes to culture changes, which Dispose
 * undoes. The toggle saves the flag and reverts it if saving fails; the check sets a busy flag
 * around the service call and keeps its result; the download skips empty URLs. Every service
 * failure is logged and swallowed.
 */
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using PeldaTia.Shared.Services;

namespace PeldaTia.UI.Shared.Components;

public partial class UpdateSettings : ComponentBase, IDisposable
{
    [Inject]
    private ILocalizationService LocalizationService { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    [Inject]
    private ILogger<UpdateSettings> Logger { get; set; } = default!;

    [Inject]
    private IUpdateService UpdateService { get; set; } = default!;

    private bool autoUpdateEnabled = true;
    private string currentVersion = "";
    private bool isChecking = false;
    private UpdateCheckResult? lastCheckResult = null;

    protected override async Task OnInitializedAsync()
    {
        LocalizationService.OnCultureChanged += HandleCultureChanged;
        
        currentVersion = UpdateService.GetCurrentVersion();
        autoUpdateEnabled = await UpdateService.IsUpdateCheckEnabled();
    }

    private void HandleCultureChanged()
    {
        // Routed through InvokeAsync because the event may be raised outside the renderer's
        // context; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
    }

    private async Task OnAutoUpdateToggle()
    {
        try
        {
            await UpdateService.SetUpdateCheckEnabled(autoUpdateEnabled);
            Logger.LogInformation("Auto-update setting changed to: {Enabled}", autoUpdateEnabled);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error updating auto-update setting");
            // Flips the flag back after a failed save, so the UI no longer shows a value the
            // service may not have stored.
            autoUpdateEnabled = !autoUpdateEnabled;
            StateHasChanged();
        }
    }

    private async Task CheckNow()
    {
        try
        {
            isChecking = true;
            // Rendering before the await lets the busy state show while the check runs.
            StateHasChanged();

            lastCheckResult = await UpdateService.CheckForUpdatesAsync();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error checking for updates");
        }
        finally
        {
            // Runs even after an exception, so the busy flag is always cleared; on failure
            // lastCheckResult keeps its previous value.
            isChecking = false;
            StateHasChanged();
        }
    }

    private async Task DownloadUpdate(string? downloadUrl)
    {
        if (string.IsNullOrEmpty(downloadUrl))
        {
            return;
        }

        try
        {
            await UpdateService.DownloadUpdateAsync(downloadUrl);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error downloading update");
        }
    }
}
