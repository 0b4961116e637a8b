/*
 * Shows a modal with a drug's label summary, opened from page script by name. After rendering,
 * OnAfterRenderAsync registers a .NET object reference with the script, retrying until a call
 * succeeds or eight attempts have failed; the script then calls Show with a generic name.
 * LoadAsync normalizes the name, puts the modal into its loading state and marks it for opening,
 * and the next after-render pass asks the script to show it while the summary is fetched from the
 * API. A response is applied only if its name is still the one requested, and the body then shows
 * loading, unavailable, no-match or the full summary.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using PeldaTia.Shared.Models.Drugs;
using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace PeldaTia.UI.Shared.Components.Chat
{
    /// <summary>
    /// FDA drug label summary modal. Opened from the chat renderer script via the
    /// [JSInvokable] Show method; the summary is loaded from the API and the modal
    /// is shown through badgeModalInterop.
    /// </summary>
    public class DrugSummaryModal : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Added as a valueless attribute both to builder elements and inside the raw markup
        /// strings, so styles keyed on it reach both kinds of element.
        /// </summary>
        private const string Scope = "b-ot0i1p14cp";

        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        [Inject]
        private IApiUrlBuilder ApiUrlBuilder { get; set; } = null!;

        [Inject]
        private IHttpClientFactory HttpClientFactory { get; set; } = null!;

        private HttpClient authenticatedClient =>
            HttpClientFactory.CreateClient("Authenticated");

        /// <summary>
        /// Created once, on the first registration attempt, and reused by every retry; it is
        /// released in DisposeAsync.
        /// </summary>
        private DotNetObjectReference<DrugSummaryModal>? _dotNetRef;

        private DrugSummary? summary;
        /// <summary>
        /// Lowercased, trimmed name from the most recent Show. It titles the modal before a summary
        /// arrives and lets LoadAsync drop responses for an older name.
        /// </summary>
        private string? pendingGeneric;
        private bool isLoading;
        private bool loadError;
        /// <summary>
        /// Set by LoadAsync and consumed by the next OnAfterRenderAsync, so the modal is shown only
        /// after the loading state has rendered.
        /// </summary>
        private bool pendingOpen;
        private bool bridgeRegistered;
        /// <summary>
        /// Counts init attempts, whether they succeed or not; registration is no longer tried once
        /// the count reaches 8.
        /// </summary>
        private int bridgeRegistrationAttempts;
        /// <summary>
        /// Set at the start of DisposeAsync so a delayed retry does not schedule a render on a
        /// disposed component.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The modal shell is always rendered, even before any drug is loaded, because the script
        /// locates it by the id drugSummaryModal. That id must match the selector passed to
        /// badgeModalInterop.show.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal fade drug-summary-modal");
            builder.AddAttribute(2, "id", "drugSummaryModal");
            builder.AddAttribute(3, "tabindex", "-1");
            builder.AddAttribute(4, "aria-labelledby", "drugSummaryModalLabel");
            builder.AddAttribute(5, "aria-hidden", "true");
            builder.AddAttribute(6, Scope);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "modal-dialog modal-dialog-centered modal-dialog-scrollable modal-lg");
            builder.AddAttribute(9, Scope);

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "modal-content");
            builder.AddAttribute(12, Scope);

            // Header
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "modal-header");
            builder.AddAttribute(15, Scope);
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, Scope);
            builder.AddMarkupContent(18, $"<div class=\"drug-summary-eyebrow\" {Scope}>FDA Prescribing Information</div>");
            builder.OpenElement(19, "h5");
            builder.AddAttribute(20, "class", "modal-title");
            builder.AddAttribute(21, "id", "drugSummaryModalLabel");
            builder.AddAttribute(22, Scope);
            // The title falls back from the summary's display name to its generic name, then to
            // the requested name, then to empty text.
            builder.AddContent(23, summary?.DisplayName ?? summary?.GenericName ?? pendingGeneric ?? "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(24, $"<button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\" {Scope}></button>");
            builder.CloseElement();

            // Body
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "modal-body");
            builder.AddAttribute(28, Scope);

            // Branch order decides what shows. A result whose Error is api_unavailable sets
            // loadError and shows the warning even though summary is non-null; only a null result,
            // or a result without that error that is unmatched, gets the no-information alert.
            if (isLoading)
            {
                builder.AddMarkupContent(29,
                    $"<div class=\"drug-summary-loading\" {Scope}>" +
                    $"<div class=\"spinner-border spinner-border-sm text-secondary\" role=\"status\" {Scope}></div> " +
                    $"<span class=\"ms-2\" {Scope}>Fetching FDA label…</span></div>");
            }
            else if (loadError)
            {
                builder.AddMarkupContent(30,
                    $"<div class=\"alert alert-warning mb-0\" {Scope}>" +
                    "The FDA label service is temporarily unavailable. Please try again in a moment." +
                    "</div>");
            }
            else if (summary is null || !summary.Matched)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "alert alert-secondary mb-0");
                builder.AddAttribute(33, Scope);
                builder.AddMarkupContent(34, "No FDA label information available for ");
                builder.OpenElement(35, "strong");
                builder.AddAttribute(36, Scope);
                // AddContent escapes the text, so the requested name is shown literally, in the
                // lowercased form passed to LoadAsync.
                builder.AddContent(37, pendingGeneric ?? "this drug");
                builder.CloseElement();
                builder.AddMarkupContent(38, ".");
                builder.CloseElement();
            }
            else
            {
                BuildSummary(builder, summary);
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the matched summary in this order: optional pills, class tags, boxed warning, the
        /// label sections, then the footer. Each part is emitted only when its field has data.
        /// </summary>
        private void BuildSummary(RenderTreeBuilder builder, DrugSummary drug)
        {
            // Pills
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "drug-summary-pills mb-3");
            builder.AddAttribute(41, Scope);

            if (!string.IsNullOrEmpty(drug.DeaSchedule))
            {
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "drug-summary-pill pill-dea");
                builder.AddAttribute(44, "title", "DEA Controlled Substance Schedule");
                builder.AddAttribute(45, Scope);
                builder.AddContent(46, FormatDeaSchedule(drug.DeaSchedule));
                builder.CloseElement();
            }

            if (drug.BrandNames is { Count: > 0 })
            {
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "drug-summary-pill pill-brand");
                builder.AddAttribute(49, "title", "Brand names");
                builder.AddAttribute(50, Scope);
                // All brand names go into one pill; for example, two names A and B become "A · B".
                builder.AddContent(51, string.Join(" · ", drug.BrandNames));
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(drug.ProductType))
            {
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "drug-summary-pill pill-muted");
                builder.AddAttribute(54, Scope);
                builder.AddContent(55, FormatProductType(drug.ProductType));
                builder.CloseElement();
            }

            if (drug.Routes is { Count: > 0 })
            {
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "drug-summary-pill pill-muted");
                builder.AddAttribute(58, Scope);
                builder.AddContent(59, string.Join(", ", drug.Routes));
                builder.CloseElement();
            }

            builder.CloseElement();

            // Pharmacologic classes
            if (drug.PharmClass is { Count: > 0 })
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "drug-summary-classes mb-3");
                builder.AddAttribute(62, Scope);
                foreach (var pharmClass in drug.PharmClass)
                {
                    builder.OpenElement(63, "span");
                    builder.AddAttribute(64, "class", "drug-summary-class-tag");
                    builder.AddAttribute(65, Scope);
                    builder.AddContent(66, StripClassSuffix(pharmClass));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Boxed warning
            if (!string.IsNullOrEmpty(drug.BoxedWarning))
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "drug-summary-boxed-warning mb-3");
                builder.AddAttribute(69, Scope);
                builder.AddMarkupContent(70, $"<div class=\"boxed-warning-header\" {Scope}>⚠ BOXED WARNING</div>");
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "boxed-warning-body");
                builder.AddAttribute(73, Scope);
                // The warning is added as text, not markup, so any tags inside it are escaped.
                builder.AddContent(74, drug.BoxedWarning);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Label sections
            AddSection(builder, 75, "Indications and Usage", drug.Indications);
            AddSection(builder, 79, "Contraindications", drug.Contraindications);
            AddSection(builder, 83, "Warnings and Precautions", drug.Warnings);
            AddSection(builder, 87, "Dosage and Administration", drug.DosageAndAdministration);
            AddSection(builder, 91, "Drug Interactions", drug.DrugInteractions);
            AddSection(builder, 95, "Pregnancy", drug.Pregnancy);
            AddSection(builder, 99, "Adverse Reactions", drug.AdverseReactions);

            // Footer
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "drug-summary-footer mt-3");
            builder.AddAttribute(104, Scope);
            builder.AddMarkupContent(105,
                $"<div class=\"drug-summary-authority\" {Scope}>" +
                "Medication reference sourced directly from the U.S. Food and Drug Administration. This is not BELDATIX clinical guidance." +
                "</div>");

            if (!string.IsNullOrEmpty(drug.EffectiveTime))
            {
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "drug-summary-effective");
                builder.AddAttribute(108, Scope);
                builder.AddContent(109, "FDA label effective: ");
                builder.AddContent(110, FormatEffectiveDate(drug.EffectiveTime));
                builder.CloseElement();
            }

            builder.AddMarkupContent(111,
                $"<div class=\"drug-summary-disclaimer\" {Scope}>" +
                "Do not rely on this summary for clinical decisions. Always verify against the current full FDA label at dailymed.nlm.nih.gov." +
                "</div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Emits a DrugSummarySection child, passing the title and content as parameters at
        /// sequence, sequence+1 and sequence+2; the caller must leave all three numbers free.
        /// </summary>
        private static void AddSection(RenderTreeBuilder builder, int sequence, string title, string? content)
        {
            builder.OpenComponent<DrugSummarySection>(sequence);
            builder.AddComponentParameter(sequence + 1, nameof(DrugSummarySection.Title), title);
            builder.AddComponentParameter(sequence + 2, nameof(DrugSummarySection.Content), content);
            builder.CloseComponent();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Retry registration on every render until it sticks. The first attempt
            // races circuit readiness — Blazor Server may not have finished its
            // initial SignalR setup by the time OnAfterRenderAsync(firstRender) runs,
            // in which case the JS interop call surfaces as a RuntimeException and
            // the rendering pipeline shuts down permanently. Capping attempts so we
            // don't spin forever if there's a different fatal error.
            if (!bridgeRegistered && bridgeRegistrationAttempts < 8)
            {
                // The attempt is counted before the call, so after eight failures in a row no
                // further init call is made.
                bridgeRegistrationAttempts++;
                // ??= makes every retry hand the script the same reference instead of a new one.
                _dotNetRef ??= DotNetObjectReference.Create(this);
                try
                {
                    await JS.InvokeVoidAsync("chatRenderer.drugSummary.init", _dotNetRef);
                    // Set only when the init call returns without throwing, so a failed attempt
                    // leaves the retry to the next render.
                    bridgeRegistered = true;
                }
                catch
                {
                    // Circuit not ready or transient JS interop error. Back off, then
                    // schedule another render — which will retry on the next OAR pass.
                    try
                    {
                        await Task.Delay(250);
                        if (!disposed)
                        {
                            // Requesting a render is what triggers the next OnAfterRenderAsync
                            // pass, and with it the next attempt.
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    catch
                    {
                        // Render scheduler shutting down; nothing more to do.
                    }
                }
            }

            if (pendingOpen)
            {
                // Cleared before the call so a later render does not reopen the modal, even if the
                // call throws.
                pendingOpen = false;
                try
                {
                    await JS.InvokeVoidAsync("badgeModalInterop.show", "#drugSummaryModal");
                }
                catch
                {
                    // Modal may already be hidden or component disposing; safe to ignore.
                }
            }
        }

        [JSInvokable]
        public Task Show(string generic)
        {
            // Null, empty or whitespace names are ignored, and the modal does not open.
            if (string.IsNullOrWhiteSpace(generic))
            {
                return Task.CompletedTask;
            }

            // The load is not awaited, so the script's call returns at once. For example, "
            // Metformin " becomes "metformin", which is both the API key and the value LoadAsync
            // compares against later.
            _ = LoadAsync(generic.Trim().ToLowerInvariant());
            return Task.CompletedTask;
        }

        private async Task LoadAsync(string generic)
        {
            // Show is called from script, so state changes are marshalled onto the renderer's
            // context with InvokeAsync before rendering.
            await InvokeAsync(() =>
            {
                pendingGeneric = generic;
                summary = null;
                loadError = false;
                isLoading = true;
                pendingOpen = true;
                StateHasChanged();
            });

            try
            {
                var url = ApiUrlBuilder.DrugSummary(generic);
                // GetFromJsonAsync throws on a non-success status, so that case and any other
                // failure land in the catch and show the unavailable warning.
                var result = await authenticatedClient.GetFromJsonAsync<DrugSummary>(url);
                await InvokeAsync(() =>
                {
                    // If Show was called again in the meantime, pendingGeneric names the newer
                    // drug. For example, after Show("a") then Show("b"), a late response for "a"
                    // is discarded and the modal keeps loading "b".
                    if (!string.Equals(pendingGeneric, generic, StringComparison.Ordinal))
                    {
                        return;
                    }
                    summary = result;
                    // Only the exact error value api_unavailable counts as a load error. A null
                    // result leaves summary null and shows the no-information alert.
                    loadError = result?.Error == "api_unavailable";
                    isLoading = false;
                    StateHasChanged();
                });
            }
            catch
            {
                await InvokeAsync(() =>
                {
                    // The same check stops a failed older request from replacing the newer drug's
                    // state with an error.
                    if (!string.Equals(pendingGeneric, generic, StringComparison.Ordinal))
                    {
                        return;
                    }
                    loadError = true;
                    isLoading = false;
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpperInvariant, so "cii" gives "Schedule II"; any
        /// other value is returned unchanged, in its original case.
        /// </summary>
        private static string FormatDeaSchedule(string raw)
        {
            // Drugs@FDA returns CI / CII / CIII / CIV / CV. Render as the official
            // schedule designation.
            return raw.ToUpperInvariant() switch
            {
                "CI" => "Schedule I",
                "CII" => "Schedule II",
                "CIII" => "Schedule III",
                "CIV" => "Schedule IV",
                "CV" => "Schedule V",
                _ => raw,
            };
        }

        /// <summary>
        /// Trace: "HUMAN PRESCRIPTION DRUG" loses "HUMAN " and " DRUG" to become "prescription",
        /// then "Rx"; "HUMAN OTC DRUG" gives "OTC". Anything else is returned lowercased, with
        /// those words removed wherever they occur.
        /// </summary>
        private static string FormatProductType(string raw)
        {
            // SPL productType codemeaning values arrive as e.g. "HUMAN PRESCRIPTION DRUG"
            // or "HUMAN OTC DRUG". Strip the verbose suffix for tight rendering.
            var normalized = raw
                .Replace("HUMAN ", "", StringComparison.OrdinalIgnoreCase)
                .Replace(" DRUG", "", StringComparison.OrdinalIgnoreCase)
                .Trim()
                .ToLowerInvariant();
            return normalized switch
            {
                "prescription" => "Rx",
                "otc" => "OTC",
                _ => normalized,
            };
        }

        /// <summary>
        /// Only the four listed tags are removed, and only at the end of the string together with
        /// surrounding whitespace; a tag elsewhere, or any other bracketed text, stays.
        /// </summary>
        private static string StripClassSuffix(string c)
        {
            // openFDA pharm_class entries look like "Alpha-1 Adrenergic Agonist [EPC]"
            // or "Alpha-1 Adrenergic Agonist [MoA]" — strip the trailing classification
            // tag so the chip shows just the class name.
            return Regex.Replace(c, @"\s*\[(EPC|MoA|PE|CS)\]\s*$", "").Trim();
        }

        /// <summary>
        /// Returns the input unchanged when it is not eight characters with three numeric parts, or
        /// when those parts form no real date; for example, month 13 makes the DateTime constructor
        /// throw. Null becomes empty text.
        /// </summary>
        private static string FormatEffectiveDate(string yyyymmdd)
        {
            // openFDA returns effective_time as a packed YYYYMMDD. Spell it out
            // so the metadata footer reads naturally.
            if (yyyymmdd?.Length == 8
                && int.TryParse(yyyymmdd.AsSpan(0, 4), out var year)
                && int.TryParse(yyyymmdd.AsSpan(4, 2), out var month)
                && int.TryParse(yyyymmdd.AsSpan(6, 2), out var day))
            {
                try
                {
                    var d = new DateTime(year, month, day);
                    // The month name follows the current culture, because this ToString overload
                    // formats with it.
                    return d.ToString("MMMM d, yyyy");
                }
                catch
                {
                    return yyyymmdd;
                }
            }
            return yyyymmdd ?? "";
        }

        public async ValueTask DisposeAsync()
        {
            // Set first so a retry still waiting in OnAfterRenderAsync does not schedule another
            // render.
            disposed = true;
            try
            {
                await JS.InvokeVoidAsync("chatRenderer.drugSummary.dispose");
            }
            catch
            {
                // Ignore — renderer module may already be torn down.
            }
            // Released only after the script's dispose call has been attempted, whether or not
            // that call succeeded.
            _dotNetRef?.Dispose();
        }
    }
}
