/*
 * Shows one badge at a time in a Bootstrap modal: either a newly earned BadgeEarnedResult taken
 * from DataTransferService's queue, or a preview of a BadgeProgressDTO. Service events set
 * currentBadge or previewBadge together with pendingShow and then re-render. OnAfterRenderAsync
 * sees pendingShow and calls JS to open the modal, with confetti only for earned previews. Earned
 * badges that arrive during chat streaming, or while something is already shown, wait in
 * _deferredBadges. They are released one at a time when the stream ends or when the user dismisses
 * the modal.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using PeldaTia.Shared.Models.Gamification;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.UI.Shared.Components.Gamification;

public class BadgeEarnedModal : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private DataTransferService DataTransfer { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// currentBadge and previewBadge are the two display modes. The markup is empty when both are
    /// null, and every getter checks previewBadge first.
    /// </summary>
    private BadgeEarnedResult? currentBadge;
    private BadgeProgressDTO? previewBadge;
    /// <summary>
    /// Copied from the preview's IsEarned; it decides the header, the button text and whether the
    /// progress section appears.
    /// </summary>
    private bool previewIsEarned;
    /// <summary>
    /// Set by the handlers and consumed once in OnAfterRenderAsync, so the JS show call runs only
    /// after the modal markup has been rendered.
    /// </summary>
    private bool pendingShow;
    /// <summary>
    /// Only a preview of an earned badge sets this to true; every queued earned badge opens without
    /// confetti.
    /// </summary>
    private bool pendingConfetti;
    /// <summary>
    /// Holds badges already taken from the service that could not be shown yet, in arrival order.
    /// </summary>
    private readonly Queue<BadgeEarnedResult> _deferredBadges = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendering nothing here means the element with id badgeEarnedModal exists only while
        // something is to be shown.
        if (currentBadge == null && previewBadge == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade");
        builder.AddAttribute(2, "id", "badgeEarnedModal");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddAttribute(4, "aria-hidden", "true");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "modal-dialog modal-dialog-centered");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-content text-center p-4 badge-earned-content");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "achievement-header");
        builder.AddContent(11, GetHeaderText());
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", $"earned-badge-icon {GetTierClass()}");
        builder.AddContent(14, GetBadgeEmoji());
        builder.CloseElement();

        builder.OpenElement(15, "h4");
        builder.AddAttribute(16, "class", "earned-badge-name");
        builder.AddContent(17, GetBadgeName());
        builder.CloseElement();

        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "earned-badge-desc");
        builder.AddContent(20, GetBadgeDescription());
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "earned-badge-tier");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", $"tier-pill {GetTierClass()}");
        builder.AddContent(25, GetTierLabel());
        builder.CloseElement();
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "points-pill");
        builder.AddContent(28, $"+{GetBadgePoints()} {Loc["Badge_Points"].Value}");
        builder.CloseElement();
        builder.CloseElement();

        // An unearned preview shows progress. An earned badge that leveled up and has a title
        // shows the level banner instead. Every other case shows neither.
        if (IsUnearnedPreview())
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "preview-progress");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "badge-progress-bar");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "badge-progress-fill");
            builder.AddAttribute(35, "style", $"width: {GetPreviewProgressPercent().ToString(CultureInfo.InvariantCulture)}%");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "badge-progress-text");
            builder.AddContent(38, $"{previewBadge!.CurrentProgress} / {previewBadge.Threshold}");
            builder.CloseElement();

            builder.CloseElement();
        }
        else if (currentBadge?.LeveledUp == true && currentBadge.NewLevelTitle != null)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "level-up-banner");
            // Badge_LevelUp is used as a format string, with {0} the new level and {1} the level
            // title.
            builder.AddContent(41, string.Format(Loc["Badge_LevelUp"].Value, currentBadge.NewLevel, GetLevelTitle()));
            builder.CloseElement();
        }

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "class", "btn btn-primary mt-3");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAndShowNext));
        builder.AddContent(46, GetDismissButtonText());
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Each subscription here is removed in Dispose.
        DataTransfer.OnBadgeEarned += HandleBadgeEarned;
        DataTransfer.OnChatStreamEnded += HandleChatStreamEnded;
        DataTransfer.OnBadgePreviewRequested += HandleBadgePreviewRequested;
        // Badges queued while no modal was on the page (the sign-in page has none) show now.
        HandleBadgeEarned();
    }

    /// <summary>
    /// InvokeAsync runs the drain on the component's dispatcher, whichever thread raised the event.
    /// Every queued notification is drained: if three arrive while idle and not streaming, the
    /// first becomes currentBadge and the other two are deferred. A null item ends the loop.
    /// </summary>
    private void HandleBadgeEarned()
    {
        InvokeAsync(() =>
        {
            // Dequeue all pending badge notifications
            while (DataTransfer.TryDequeueBadgeNotification(out var badge) && badge != null)
            {
                if (DataTransfer.IsChatStreaming)
                    _deferredBadges.Enqueue(badge);
                else if (currentBadge == null && previewBadge == null)
                {
                    currentBadge = badge;
                    pendingShow = true;
                    pendingConfetti = false;
                }
                else
                    _deferredBadges.Enqueue(badge);
            }
            // Re-rendering is needed so a newly set currentBadge produces markup that
            // OnAfterRenderAsync can then open.
            StateHasChanged();
            return Task.CompletedTask;
        });
    }

    private void HandleChatStreamEnded()
    {
        InvokeAsync(() =>
        {
            // Only one deferred badge is shown per stream end; the rest wait for
            // DismissAndShowNext.
            if (currentBadge == null && previewBadge == null && _deferredBadges.Count > 0)
            {
                currentBadge = _deferredBadges.Dequeue();
                pendingShow = true;
                pendingConfetti = false;
                StateHasChanged();
            }
            return Task.CompletedTask;
        });
    }

    private void HandleBadgePreviewRequested(BadgeProgressDTO badge)
    {
        InvokeAsync(() =>
        {
            // A preview replaces any earned badge on screen, and that badge is dropped rather than
            // put back in a queue.
            currentBadge = null;
            previewBadge = badge;
            previewIsEarned = badge.IsEarned;
            pendingShow = true;
            pendingConfetti = badge.IsEarned;
            StateHasChanged();
            return Task.CompletedTask;
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Requiring a badge as well as pendingShow skips the JS call if the state was cleared
        // before this render.
        if (pendingShow && (currentBadge != null || previewBadge != null))
        {
            pendingShow = false;
            var triggerConfetti = pendingConfetti;
            pendingConfetti = false;
            // JS errors are swallowed so a failed show call leaves the component's state
            // consistent.
            try
            {
                if (triggerConfetti)
                {
                    // The preview's tier takes precedence. Platinum, compared case-insensitively,
                    // gets its own confetti call.
                    var tier = previewBadge?.Tier ?? currentBadge?.Tier ?? "";
                    if (string.Equals(tier, "Platinum", StringComparison.OrdinalIgnoreCase))
                        await JS.InvokeVoidAsync("confettiInterop.triggerPlatinum", "#badgeEarnedModal");
                    else
                        await JS.InvokeVoidAsync("confettiInterop.triggerAndShow", "#badgeEarnedModal");
                }
                else
                    await JS.InvokeVoidAsync("badgeModalInterop.show", "#badgeEarnedModal");
            }
            catch { /* ignore JS errors */ }
        }
    }

    /// <summary>
    /// Hides the modal through Bootstrap, clears both display modes, waits, then shows the next
    /// deferred or queued badge unless a handler already put something on screen.
    /// </summary>
    private async Task DismissAndShowNext()
    {
        try
        {
            // Released when the block ends, so no JS object is left tracked per dismissal.
            await using var instance = await JS.InvokeAsync<IJSObjectReference>("bootstrap.Modal.getInstance", "#badgeEarnedModal");
            await instance.InvokeVoidAsync("hide");
        }
        catch { /* ignore */ }

        // Preview mode: clear it, then go on to the deferred queue below, so badges earned while
        // the preview was open are shown.
        if (previewBadge != null)
        {
            previewBadge = null;
            previewIsEarned = false;
            StateHasChanged();
        }

        // With both fields null, the re-render removes the modal markup entirely.
        currentBadge = null;
        StateHasChanged();

        // Handlers can run during this await, which is why the state is checked again afterwards.
        await Task.Delay(300);

        // A handler may have shown a badge or preview during the delay; that one stays.
        if (currentBadge != null || previewBadge != null)
            return;

        // Prefer the deferred queue, and only fall through to the global queue when not
        // streaming. Otherwise HandleChatStreamEnded shows the next badge later.
        BadgeEarnedResult? next = null;
        if (!DataTransfer.IsChatStreaming && _deferredBadges.Count > 0)
            next = _deferredBadges.Dequeue();
        else if (!DataTransfer.IsChatStreaming && DataTransfer.TryDequeueBadgeNotification(out var fallback))
            next = fallback;

        // Only one badge is taken per dismissal; the next one comes from the following dismissal
        // or stream end.
        if (next != null)
        {
            currentBadge = next;
            pendingShow = true;
            pendingConfetti = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A preview of an earned badge counts as earned, so it looks like a real award apart from the
    /// progress section.
    /// </summary>
    private bool IsUnearnedPreview() => previewBadge != null && !previewIsEarned;

    private string GetHeaderText()
    {
        // Only an unearned preview gets the locked header; everything else uses the earned header.
        if (previewBadge != null)
            return previewIsEarned ? Loc["Badge_Earned_Header"] : Loc["Badge_Preview_Header_Locked"];
        return Loc["Badge_Earned_Header"];
    }

    private string GetDismissButtonText()
    {
        // Unearned previews offer "close", while earned badges and earned previews offer
        // "continue".
        return IsUnearnedPreview() ? Loc["Common_Close"] : Loc["Confetti_Continue"];
    }

    /// <summary>
    /// The preview's key and Name take precedence over the earned badge's. An empty key gives an
    /// empty name, with no fallback to Name.
    /// </summary>
    private string GetBadgeName()
    {
        var key = previewBadge?.BadgeKey ?? currentBadge?.BadgeKey;
        if (string.IsNullOrEmpty(key))
            return "";
        var translated = Loc[$"Badge_{key}_Name"];
        return translated.ResourceNotFound ? (previewBadge?.Name ?? currentBadge?.Name ?? "") : translated.Value;
    }

    /// <summary>
    /// Unlike GetBadgeName, an empty key still falls back to the Description field.
    /// </summary>
    private string GetBadgeDescription()
    {
        var key = previewBadge?.BadgeKey ?? currentBadge?.BadgeKey;
        if (!string.IsNullOrEmpty(key))
        {
            var translated = Loc[$"Badge_{key}_Desc"];
            if (!translated.ResourceNotFound)
                return translated.Value;
        }
        return previewBadge?.Description ?? currentBadge?.Description ?? "";
    }

    /// <summary>
    /// The preview's points take precedence, and 0 is used when neither mode has a value.
    /// </summary>
    private int GetBadgePoints() => previewBadge?.PointsAwarded ?? currentBadge?.PointsAwarded ?? 0;

    /// <summary>
    /// Same rule as the card: 0 for a missing preview or a threshold of zero or less, capped at
    /// 100.
    /// </summary>
    private double GetPreviewProgressPercent()
    {
        if (previewBadge == null || previewBadge.Threshold <= 0) return 0;
        return Math.Min(100, (double)previewBadge.CurrentProgress / previewBadge.Threshold * 100);
    }

    private string GetTierLabel()
    {
        var tier = previewBadge?.Tier ?? currentBadge?.Tier;
        if (string.IsNullOrEmpty(tier))
            return "";
        var translated = Loc[$"Badge_Tier_{tier}"];
        // Unknown tiers show the raw tier string.
        return translated.ResourceNotFound ? tier : translated.Value;
    }

    /// <summary>
    /// The title resource is keyed by level number, for example Level_Title_5, and falls back to
    /// NewLevelTitle.
    /// </summary>
    private string GetLevelTitle()
    {
        if (currentBadge?.NewLevel == null)
            return "";
        var translated = Loc[$"Level_Title_{currentBadge.NewLevel}"];
        return translated.ResourceNotFound ? (currentBadge.NewLevelTitle ?? "") : translated.Value;
    }

    private string GetTierClass()
    {
        var tier = previewBadge?.Tier ?? currentBadge?.Tier ?? "";
        return tier.ToLower() switch
        {
            "bronze" => "tier-bronze",
            "silver" => "tier-silver",
            "gold" => "tier-gold",
            "platinum" => "tier-platinum",
            _ => ""
        };
    }

    /// <summary>
    /// Previews map by Category like the card, but subject categories are not listed here and fall
    /// to a star. Earned results are matched by IconName substrings in the order shown; anything
    /// unmatched, including a null icon name, gets a trophy.
    /// </summary>
    private string GetBadgeEmoji()
    {
        if (previewBadge != null)
        {
            return previewBadge.Category switch
            {
                "platform" => previewBadge.BadgeKey.Contains("desktop") || previewBadge.BadgeKey.Contains("windows") || previewBadge.BadgeKey.Contains("mac") ? "🖥️" :
                             previewBadge.BadgeKey.Contains("mobile") ? "📱" : "🌐",
                "frequency" => "❓",
                "consistency" => "📅",
                "exploration" => "📚",
                "engagement" => "💬",
                "mastery" => "🏆",
                _ => "⭐"
            };
        }
        var iconName = currentBadge?.IconName;
        return iconName?.Contains("desktop") == true ? "🖥️" :
               iconName?.Contains("mobile") == true ? "📱" :
               iconName?.Contains("platform") == true ? "🌐" :
               iconName?.Contains("question") == true ? "❓" :
               iconName?.Contains("weekly") == true || iconName?.Contains("monthly") == true ? "📅" :
               iconName?.Contains("resource") == true ? "📚" :
               iconName?.Contains("thread") == true ? "💬" :
               iconName?.Contains("deep") == true ? "🏆" : "🏆";
    }

    /// <summary>
    /// Unsubscribing stops the service from calling handlers on a disposed component.
    /// </summary>
    public void Dispose()
    {
        DataTransfer.OnBadgeEarned -= HandleBadgeEarned;
        DataTransfer.OnChatStreamEnded -= HandleChatStreamEnded;
        DataTransfer.OnBadgePreviewRequested -= HandleBadgePreviewRequested;
    }
}
