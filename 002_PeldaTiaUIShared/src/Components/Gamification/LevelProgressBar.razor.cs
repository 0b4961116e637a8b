/*
 * Renders a user's gamification summary from one UserGamificationProfileDTO parameter: level
 * number and optional title, an optional percentile pill, total points, an XP bar, XP text, a
 * badge count, and question counts for the current week and month. All visible text except the XP
 * figures comes through the injected localizer, with format strings filled from profile fields.
 * The private helpers supply the title, the pill's colour class and the bar width. The bar and the
 * XP text branch on the same max-level test, so a profile at the top level shows a full bar and
 * only its total.
 */
using PeldaTia.Shared.Models.Gamification;
using Microsoft.AspNetCore.Components.Rendering;
using PeldaTia.UI.Shared.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components.Gamification;

public class LevelProgressBar : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "level-progress");
        builder.AddAttribute(2, "b-1s9pczqlto");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "level-header");
        builder.AddAttribute(5, "b-1s9pczqlto");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "level-info");
        builder.AddAttribute(8, "b-1s9pczqlto");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "level-number");
        builder.AddAttribute(11, "b-1s9pczqlto");
        // Level_Number is used as a composite format string, so its resource text needs a {0}
        // placeholder for CurrentLevel. The same holds for each string.Format with Loc below.
        builder.AddContent(12, string.Format(Loc["Level_Number"], Profile.CurrentLevel));
        builder.CloseElement();
        // The title span is left out when GetLevelTitle yields null, empty or whitespace, which
        // happens when neither a per-level resource nor Profile.LevelTitle gives text.
        string levelTitle = GetLevelTitle();
        if (!string.IsNullOrWhiteSpace(levelTitle))
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "level-title");
            builder.AddAttribute(15, "b-1s9pczqlto");
            builder.AddContent(16, levelTitle);
            builder.CloseElement();
        }
        // The pill appears only when the profile carries a percentile, and both its colour class
        // and its text come from that value.
        if (Profile.PercentileTier is not null)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "percentile-pill " + GetPercentileClass());
            builder.AddAttribute(19, "b-1s9pczqlto");
            builder.AddContent(20, string.Format(Loc["Level_PercentileTop"], Profile.PercentileTier.Value));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n        ");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "level-points");
        builder.AddAttribute(24, "b-1s9pczqlto");
        builder.AddContent(25, string.Format(Loc["Level_Points"], Profile.TotalPoints));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n    ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "xp-bar");
        builder.AddAttribute(29, "b-1s9pczqlto");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "xp-fill");
        // The width is formatted with the invariant culture so a fractional value such as 62.5 is
        // written with a dot. A culture that uses a decimal comma would produce a width CSS cannot
        // read.
        builder.AddAttribute(32, "style", "width: " + GetXpPercent().ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
        builder.AddAttribute(33, "b-1s9pczqlto");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n    ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "level-stats");
        builder.AddAttribute(37, "b-1s9pczqlto");
        // At max level there is no next threshold to show, so only the total is printed, e.g.
        // "1200 XP". Otherwise the text reads total / next threshold, e.g. "250 / 300 XP".
        if (IsMaxLevel())
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "xp-text");
            builder.AddAttribute(40, "b-1s9pczqlto");
            builder.AddContent(41, Profile.TotalPoints);
            builder.AddContent(42, " XP");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "xp-text");
            builder.AddAttribute(45, "b-1s9pczqlto");
            builder.AddContent(46, Profile.TotalPoints);
            builder.AddContent(47, " / ");
            builder.AddContent(48, Profile.PointsToNextLevel);
            builder.AddContent(49, " XP");
            builder.CloseElement();
        }
        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", "badge-count");
        builder.AddAttribute(52, "b-1s9pczqlto");
        builder.AddContent(53, string.Format(Loc["Level_BadgesEarned"], Profile.TotalBadgesEarned));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n\r\n    ");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "weekly-monthly");
        builder.AddAttribute(57, "b-1s9pczqlto");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "period-stat");
        builder.AddAttribute(60, "b-1s9pczqlto");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "period-label");
        builder.AddAttribute(63, "b-1s9pczqlto");
        builder.AddContent(64, Loc["Level_ThisWeek"]);
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n            ");
        builder.OpenElement(66, "span");
        builder.AddAttribute(67, "class", "period-value");
        builder.AddAttribute(68, "b-1s9pczqlto");
        builder.AddContent(69, string.Format(Loc["Level_QuestionsCount"], Profile.QuestionsThisWeek));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n        ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "period-stat");
        builder.AddAttribute(73, "b-1s9pczqlto");
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "period-label");
        builder.AddAttribute(76, "b-1s9pczqlto");
        builder.AddContent(77, Loc["Level_ThisMonth"]);
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n            ");
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "period-value");
        builder.AddAttribute(81, "b-1s9pczqlto");
        builder.AddContent(82, string.Format(Loc["Level_QuestionsCount"], Profile.QuestionsThisMonth));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    [Parameter]
    public UserGamificationProfileDTO Profile { get; set; } = new();

    private string GetLevelTitle()
    {
        // Looks up a per-level key such as Level_Title_3. Only when ResourceNotFound reports that
        // the key has no entry is the DTO's LevelTitle used instead.
        var localized = Loc[$"Level_Title_{Profile.CurrentLevel}"];
        return localized is not null && !localized.ResourceNotFound
            ? localized.Value
            : Profile.LevelTitle;
    }

    private bool IsMaxLevel()
    {
        // Compares the two thresholds rather than the user's points: when the next-level threshold
        // is not above the current level's minimum, there is no range left to fill. GetXpPercent
        // relies on this to avoid a zero or negative divisor.
        return Profile.PointsToNextLevel <= Profile.CurrentLevelMinPoints;
    }

    /// <summary>
    /// Only the exact tiers 5, 10, 20 and 50 get a named class; any other value, including null,
    /// falls to the neutral class.
    /// </summary>
    private string GetPercentileClass() => Profile.PercentileTier switch
    {
        5 => "percentile-elite",
        10 => "percentile-gold",
        20 => "percentile-silver",
        50 => "percentile-bronze",
        _ => "percentile-neutral"
    };

    private double GetXpPercent()
    {
        if (IsMaxLevel()) return 100;
        // Progress is measured within the current level. Example: minimum 100, next threshold 300
        // and total 200 give range 200 and current 100, so 50. Math.Min caps totals past the
        // threshold at 100.
        var range = Profile.PointsToNextLevel - Profile.CurrentLevelMinPoints;
        var current = Profile.TotalPoints - Profile.CurrentLevelMinPoints;
        return Math.Min(100, (double)current / range * 100);
    }
}
