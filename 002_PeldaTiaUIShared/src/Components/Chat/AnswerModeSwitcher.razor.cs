using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace PeldaTia.UI.Shared.Components.Chat;

public partial class AnswerModeSwitcher
{
    // ---------- Parameters ----------

    /// <summary>The assistant message currently rendered. Required.</summary>
    [Parameter, EditorRequired]
    public MessageDTO? Message { get; set; }

    /// <summary>
    /// Invoked when the user activates a different mode. The consumer is
    /// responsible for swapping which text is rendered in the message body.
    /// </summary>
    [Parameter]
    public EventCallback<AnswerModeChange> OnModeChanged { get; set; }

    /// <summary>True while the parent is still streaming the original RESPONSE — switching
    /// modes against partial text is never what the user wants.</summary>
    [Parameter]
    public bool IsStreaming { get; set; }

    // ---------- Injected ----------

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private IFeatureFlags FeatureFlags { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private IEngagementTrackingService Engagement { get; set; } = default!;

    // ---------- State ----------

    public enum Mode { Response, KeyTakeaways, Study, PatientHandout }

    /// <summary>
    /// Fires when the user activates a different mode. Carries the selected
    /// mode and the text the consumer should render for that mode. The
    /// consumer is responsible for swapping the assistant message body.
    /// </summary>
    public sealed record AnswerModeChange(Mode Mode, string Text);

    private Mode currentMode = Mode.Response;
    private Mode? loadingMode;
    private bool isLoading;
    private string? errorMessage;
    // Per-mode transform cache, so a re-tap on a tab skips the network
    // round trip client-side.
    private string? cachedKeyTakeaways;
    private string? cachedStudy;
    private string? cachedHandout;

    // Display order: RESPONSE first, then the reformattings. LocKey is the
    // resx key per tab. PatientHandout is gated by a feature flag.
    private record TabDef(Mode Mode, string LocKey, bool Enabled);

    /// <summary>
    /// Array order is the on-screen tab order; Enabled false would render a disabled "Coming soon"
    /// tab.
    /// </summary>
    private static readonly TabDef[] Tabs =
    [
        new(Mode.Response,      "Chat_AnswerMode_Response",      Enabled: true),
        new(Mode.KeyTakeaways,  "Chat_AnswerMode_KeyTakeaways",  Enabled: true),
        new(Mode.Study,         "Chat_AnswerMode_Study",         Enabled: true),
        new(Mode.PatientHandout,"Chat_AnswerMode_PatientHandout",Enabled: true),
    ];

    /// <summary>
    /// A hidden PatientHandout tab makes the print button and handout fetch unreachable from the
    /// markup.
    /// </summary>
    private bool IsTabVisible(TabDef tab) => tab.Mode switch
    {
        Mode.PatientHandout => FeatureFlags.PatientHandout,
        _ => true,
    };

    private async Task SelectModeAsync(Mode mode)
    {
        // Guards against re-entry: a second tab tapped while a fetch is in flight, or any tap
        // during streaming, is dropped rather than queued, so only one transform request runs at a
        // time.
        if (mode == currentMode || Message is null || isLoading || IsStreaming) return;

        // The tracking task is not awaited, so tracking never delays the switch; "from" is read
        // before currentMode changes.
        Engagement.TrackAsync("mode_switch", Message.MessageId, mode.ToString(),
            new { from = currentMode.ToString(), to = mode.ToString() });
        errorMessage = null;
        var previousMode = currentMode;

        // The mode and spinner are set before awaiting, so the new tab shows as active and busy
        // while the fetch runs; a failed fetch restores previousMode below.
        currentMode = mode;
        loadingMode = mode;
        StateHasChanged();

        var text = await GetTextForModeAsync(mode);

        loadingMode = null;

        if (text is null)
        {
            // Server transform failed — revert so the user isn't left on a
            // mode with no content.
            currentMode = previousMode;
            StateHasChanged();
            return;
        }

        StateHasChanged();

        // The consumer is told only after a successful fetch, so the body never shows a mode whose
        // text failed to load.
        if (OnModeChanged.HasDelegate)
            await OnModeChanged.InvokeAsync(new AnswerModeChange(mode, text));
    }

    /// <summary>
    /// RESPONSE is the message's own text; the other modes are fetched from
    /// the backend on first use and held in-session.
    /// </summary>
    private async Task<string?> GetTextForModeAsync(Mode mode)
    {
        if (Message is null)
            return null;
        var baseText = Message.Text ?? "";

        switch (mode)
        {
            case Mode.Response:
                return baseText;
            case Mode.KeyTakeaways:
                // The ??= caches only a non-null result, so a failed or empty fetch leaves the
                // field null and the next tap retries the server.
                return cachedKeyTakeaways ??= await FetchServerTransformAsync("key_takeaways");
            case Mode.Study:
                return cachedStudy ??= await FetchServerTransformAsync("study");
            case Mode.PatientHandout:
                return cachedHandout ??= await FetchServerTransformAsync("patient_handout");

            default:
                return baseText;
        }
    }

    /// <summary>
    /// Fetch the per-mode rewrite of this answer from the server. On any
    /// failure, return null — the caller reverts the mode tab.
    /// </summary>
    private async Task<string?> FetchServerTransformAsync(string modeKey)
    {
        // A message without a positive id has no server-side record to transform yet, so no
        // request is sent and the tab reverts.
        if (Message?.MessageId is not > 0)
        {
            errorMessage = "This response hasn't finished saving yet. Try again in a moment.";
            StateHasChanged();
            return null;
        }

        isLoading = true;
        StateHasChanged();

        try
        {
            var http = HttpClientFactory.CreateClient("Authenticated");
            var url = ApiUrlBuilder.ResponseTransform(Message.MessageId!.Value);
            var response = await http.PostAsJsonAsync(url, new TransformRequest { Mode = modeKey });

            if (!response.IsSuccessStatusCode)
            {
                errorMessage = "We couldn't generate that view. Please try again.";
                return null;
            }

            // An empty or whitespace-only payload counts as a failure, so blank text never reaches
            // the cache or the consumer.
            var payload = await response.Content.ReadFromJsonAsync<TransformResponse>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.Text))
            {
                errorMessage = "The view came back empty. Please try again.";
                return null;
            }

            // Cache by mode after the non-empty check — the returned text
            // is the exact payload, and empties never reach the cache.
            if (modeKey == "patient_handout")
                cachedHandout = payload.Text;
            else if (modeKey == "study")
                cachedStudy = payload.Text;
            else if (modeKey == "key_takeaways")
                cachedKeyTakeaways = payload.Text;

            return payload.Text;
        }
        catch
        {
            errorMessage = "Network hiccup loading that view. Please try again.";
            return null;
        }
        finally
        {
            // Clearing isLoading in finally re-enables the tabs on every path; without it one
            // thrown request would leave all tabs disabled for the session.
            isLoading = false;
            StateHasChanged();
        }
    }


    // ---------- Print handout ----------
    private async Task PrintHandoutAsync()
    {
        // Printing needs a saved message id to locate the rendered message, matching the guard
        // used for fetching.
        if (Message?.MessageId is not > 0)
            return;

        Engagement.TrackAsync("print_handout", Message.MessageId, "patient_handout");

        try
        {
            // The script opens a print window from the already rendered message by id; the handout
            // text is not passed.
            await JS.InvokeVoidAsync(
                "chatRenderer.openPrintWindowFromMessage",
                Message.MessageId!.Value,
                "BELDATIX Link: Patient Handout");
        }
        catch
        {
            // Preview window failed to open / script error — never crash the renderer.
        }
    }
}
