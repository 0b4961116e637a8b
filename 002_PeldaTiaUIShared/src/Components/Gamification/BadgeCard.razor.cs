/*
 * Renders one badge as a clickable card, built in code from the Badge parameter and localized
 * strings from the injected localizer. A badge that is hidden and not yet earned shows a
 * question-mark icon and generic hidden text instead of its own name, description and emoji.
 * Earned badges show the points awarded and, when present, the earn date. Unearned badges that are
 * not hidden show a progress bar and a current/threshold count instead. Clicks pass the Badge to
 * OnBadgeClicked, but only when a parent has bound a handler.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PeldaTia.Shared.Models.Gamification;
using PeldaTia.UI.Shared.Localization;

namespace PeldaTia.UI.Shared.Components.Gamification;

public class BadgeCard : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Parameter] public BadgeProgressDTO Badge { get; set; } = null!;
    [Parameter] public EventCallback<BadgeProgressDTO> OnBadgeClicked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hidden badges reveal nothing until earned; once earned, a hidden badge renders like any
        // other.
        var hiddenAndLocked = Badge.IsHidden && !Badge.IsEarned;

        builder.OpenElement(0, "div");
        // Unknown tiers add no tier class, because GetTierClass returns an empty string for them.
        builder.AddAttribute(1, "class", $"badge-card {GetTierClass()} {(Badge.IsEarned ? "earned" : "locked")}");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "badge-icon-wrapper");
        if (hiddenAndLocked)
        {
            builder.AddMarkupContent(5, "<div class=\"badge-icon mystery\">?</div>");
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", $"badge-icon {Badge.IconName}");
            builder.AddContent(8, GetBadgeEmoji());
            builder.CloseElement();
        }
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "badge-tier-label");
        builder.AddContent(11, GetTierLabel());
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "badge-info");

        builder.OpenElement(14, "h6");
        builder.AddAttribute(15, "class", "badge-name");
        // Hidden locked badges use shared resource keys, so their own BadgeKey resources are never
        // looked up.
        builder.AddContent(16, hiddenAndLocked ? Loc["Badge_Hidden_Name"].Value : GetBadgeName());
        builder.CloseElement();

        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "badge-desc");
        builder.AddContent(19, hiddenAndLocked ? Loc["Badge_Hidden_Desc"].Value : GetBadgeDesc());
        builder.CloseElement();

        if (Badge.IsEarned)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "badge-earned-info");

            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "badge-points");
            builder.AddContent(24, $"+{Badge.PointsAwarded} {Loc["Badge_Points"].Value}");
            builder.CloseElement();

            if (Badge.DateEarned.HasValue)
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "badge-date");
                // No culture is passed, so month names follow the current culture.
                builder.AddContent(27, Badge.DateEarned.Value.ToString("MMM d, yyyy"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (!Badge.IsHidden)
        {
            // This branch is reached only for unearned badges that are not hidden, so a hidden
            // badge's goal stays unknown.
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "badge-progress-bar");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "badge-progress-fill");
            // Invariant culture keeps a dot as the CSS decimal separator; for example, 2 of 3
            // gives 66.666…% even in cultures that write decimals with a comma.
            builder.AddAttribute(32, "style", $"width: {GetProgressPercent().ToString(CultureInfo.InvariantCulture)}%");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "badge-progress-text");
            builder.AddContent(35, $"{Badge.CurrentProgress} / {Badge.Threshold}");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Looks up Badge_{BadgeKey}_Name and falls back to the DTO's Name when that resource is
    /// missing. GetBadgeDesc and GetTierLabel follow the same pattern.
    /// </summary>
    private string GetBadgeName()
    {
        var key = $"Badge_{Badge.BadgeKey}_Name";
        var translated = Loc[key];
        return translated.ResourceNotFound ? Badge.Name : translated.Value;
    }

    private string GetBadgeDesc()
    {
        var key = $"Badge_{Badge.BadgeKey}_Desc";
        var translated = Loc[key];
        return translated.ResourceNotFound ? Badge.Description : translated.Value;
    }

    private string GetTierLabel()
    {
        var translated = Loc[$"Badge_Tier_{Badge.Tier}"];
        return translated.ResourceNotFound ? Badge.Tier : translated.Value;
    }

    /// <summary>
    /// ToLower makes the match case-insensitive, so "Gold" and "gold" both map to tier-gold.
    /// </summary>
    private string GetTierClass() => Badge.Tier.ToLower() switch
    {
        "bronze" => "tier-bronze",
        "silver" => "tier-silver",
        "gold" => "tier-gold",
        "platinum" => "tier-platinum",
        _ => ""
    };

    /// <summary>
    /// A threshold of zero or less returns 0, so there is no division by zero. The result is capped
    /// at 100: 3 of 12 gives 25, and 15 of 10 gives 150, clamped to 100.
    /// </summary>
    private double GetProgressPercent()
    {
        if (Badge.Threshold <= 0) return 0;
        return Math.Min(100, (double)Badge.CurrentProgress / Badge.Threshold * 100);
    }

    /// <summary>
    /// Category chooses the emoji. Platform badges also test BadgeKey substrings, and desktop,
    /// windows and mac are checked before mobile, so a key containing both gets the desktop icon.
    /// Unknown categories get a star.
    /// </summary>
    private string GetBadgeEmoji() => Badge.Category switch
    {
        "platform" => Badge.BadgeKey.Contains("desktop") || Badge.BadgeKey.Contains("windows") || Badge.BadgeKey.Contains("mac") ? "🖥️" :
                      Badge.BadgeKey.Contains("mobile") ? "📱" : "🌐",
        "frequency" => "❓",
        "consistency" => "📅",
        "exploration" => "📚",
        "engagement" => "💬",
        "mastery" => "🏆",
        "subject_category" => "🎓",
        "subject_topic" => "🧠",
        _ => "⭐"
    };

    private async Task OnClick()
    {
        if (OnBadgeClicked.HasDelegate)
            await OnBadgeClicked.InvokeAsync(Badge);
    }
}
