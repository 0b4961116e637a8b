/*
 * Loads and saves the user's preferred chat language through the authenticated HTTP client.
 * ShowAsync opens the modal in a loading state, renders, fetches the settings and renders again.
 * SaveAsync posts the chosen value; only on a success status does it close the modal and apply the
 * language to the app. Load failures of any kind, and failed or unreachable saves, show a
 * localized message instead of throwing.
 */
using System.Net.Http.Json;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// The user's chat settings kept on the server: the preferred language ("auto" follows the
/// device). A saved language is applied to the app at once, as MainLayout does at start.
/// </summary>
public partial class ChatSettingsModal : ComponentBase
{
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private ILocalizationService LocalizationService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    private bool isOpen;
    private bool isLoading;
    private bool isSaving;
    private string preferredLanguage = "auto";
    private string? errorMessage;

    private HttpClient AuthClient => HttpClientFactory.CreateClient("Authenticated");

    public async Task ShowAsync()
    {
        isOpen = true;
        isLoading = true;
        errorMessage = null;
        // Renders before the request so the loading state is visible while it runs.
        await InvokeAsync(StateHasChanged);

        try
        {
            var settings = await AuthClient.GetFromJsonAsync<ChatSettings>(ApiUrlBuilder.GetChatSettings());
            // A null response or an empty value becomes "auto"; a stored "de" stays "de".
            preferredLanguage = string.IsNullOrEmpty(settings?.PreferredLanguage) ? "auto" : settings.PreferredLanguage;
        }
        catch (Exception)
        {
            // On failure preferredLanguage keeps whatever it held before this call.
            errorMessage = Loc["ChatSettings_LoadFailed"];
        }
        finally
        {
            isLoading = false;
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task SaveAsync()
    {
        isSaving = true;
        errorMessage = null;
        try
        {
            var response = await AuthClient.PostAsJsonAsync(ApiUrlBuilder.UpdateChatSettings(), new ChatSettings { PreferredLanguage = preferredLanguage });
            if (response.IsSuccessStatusCode)
            {
                isOpen = false;
                // Runs only after the server accepts the value, so a refused save leaves the app's
                // language unchanged.
                await LocalizationService.ApplyServerPreferenceAsync(preferredLanguage);
            }
            else
            {
                errorMessage = Loc["ChatSettings_SaveFailed"];
            }
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException lands here; any other exception, including one from
            // applying the language, reaches the caller after isSaving is reset.
            errorMessage = Loc["ChatSettings_SaveFailed"];
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// One shape serves both reading the settings and posting them.
    /// </summary>
    private sealed class ChatSettings
    {
        public string? PreferredLanguage { get; set; }
    }
}
