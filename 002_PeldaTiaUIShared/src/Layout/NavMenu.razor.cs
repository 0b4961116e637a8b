using PeldaTia.Shared.Models.InAppEvents;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Layout;

/// <summary>
/// The sidebar of a signed-in user: the app's pages, a marker for unread announcements, a link to
/// each in-app event until its menu hides, the group-licence dashboard for its admins, and sign-out.
/// </summary>
public partial class NavMenu : ComponentBase, IDisposable
{
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private DataTransferService DataTransfer { get; set; } = default!;
    [Inject] private ILocalizationService LocalizationService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    private bool isGroupLicenseAdmin;
    private List<VisibleInAppEvent> visibleEvents = [];
    private bool isSigningOut;

    protected override async Task OnInitializedAsync()
    {
        DataTransfer.OnUnreadAnnouncementsChanged += HandleChanged;
        LocalizationService.OnCultureChanged += HandleChanged;

        try
        {
            isGroupLicenseAdmin = await AuthService.IsGroupLicenseAdminAsync();
            visibleEvents = await AuthService.GetVisibleInAppEventsAsync() ?? [];
        }
        catch (Exception ex) when (SessionExpiredException.IsTokenFailure(ex))
        {
            // A stale session shows the menu without the admin and event links.
        }
    }

    private void HandleChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Signs out as the access-required page does: the stored state is cleared whether or not the
    /// server revoked the token, and the sign-in page follows either way.
    /// </summary>
    private async Task SignOutAsync()
    {
        isSigningOut = true;
        try
        {
            await AuthService.RevokeTokenAsync();
            await DataTransfer.ClearStorageAndResetState();

            DataTransfer.NotifyAuthenticationChanged();
        }
        catch (Exception)
        {
            // The sign-in page follows even when the revoke fails.
        }

        isSigningOut = false;
        Navigation.NavigateTo("login");
    }

    public void Dispose()
    {
        DataTransfer.OnUnreadAnnouncementsChanged -= HandleChanged;
        LocalizationService.OnCultureChanged -= HandleChanged;
    }
}
