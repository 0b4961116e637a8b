using PeldaTia.Shared.Models.Gamification;
using Microsoft.AspNetCore.Components.Rendering;
using PeldaTia.UI.Shared.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components.Gamification;

/// <summary>
/// Shows one user's level, points, progress bar, percentile tier, badge count and weekly and
/// monthly question counts, all read from Profile and localized text.
/// </summary>
public class LevelProgressBar : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "level-progress");
        __builder.AddAttribute(2, "b-1s9pczqlto");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "level-header");
        __builder.AddAttribute(5, "b-1s9pczqlto");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "level-info");
        __builder.AddAttribute(8, "b-1s9pczqlto");
        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "level-number");
        __builder.AddAttribute(11, "b-1s9pczqlto");
        // The localized string must contain a {0} placeholder for the level; string.Format throws
        // if it names a higher index.
        string __9 = string.Format((string)Loc["Level_Number"], Profile.CurrentLevel);
        __builder.AddContent(12, __9);
        __builder.CloseElement();
        // A missing localized title falls back to Profile.LevelTitle, and the span is left out
        // only when that fallback is also null or blank.
        string levelTitle = GetLevelTitle();
        if (!string.IsNullOrWhiteSpace(levelTitle))
        {
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "level-title");
            __builder.AddAttribute(15, "b-1s9pczqlto");
            string __10 = levelTitle;
            __builder.AddContent(16, __10);
            __builder.CloseElement();
        }
        // The pill appears only when a tier is present; a tier outside 5, 10, 20 or 50 still
        // renders, just with the neutral class.
        if (Profile.PercentileTier is not null)
        {
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "percentile-pill " + GetPercentileClass());
            __builder.AddAttribute(19, "b-1s9pczqlto");
            string __11 = string.Format((string)Loc["Level_PercentileTop"], Profile.PercentileTier.Value);
            __builder.AddContent(20, __11);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n        ");
        __builder.OpenElement(22, "span");
        __builder.AddAttribute(23, "class", "level-points");
        __builder.AddAttribute(24, "b-1s9pczqlto");
        string __12 = string.Format((string)Loc["Level_Points"], Profile.TotalPoints);
        __builder.AddContent(25, __12);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\r\n    ");
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "xp-bar");
        __builder.AddAttribute(29, "b-1s9pczqlto");
        __builder.OpenElement(30, "div");
        __builder.AddAttribute(31, "class", "xp-fill");
        // Invariant culture keeps the decimal point a dot, so a value like 37.5 is not written as
        // "37,5", which CSS would reject.
        __builder.AddAttribute(32, "style", "width: " + GetXpPercent().ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
        __builder.AddAttribute(33, "b-1s9pczqlto");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\r\n    ");
        __builder.OpenElement(35, "div");
        __builder.AddAttribute(36, "class", "level-stats");
        __builder.AddAttribute(37, "b-1s9pczqlto");
        // At max level there is no next target, so only the total is shown and no "/ target" part.
        if (IsMaxLevel())
        {
            __builder.OpenElement(38, "span");
            __builder.AddAttribute(39, "class", "xp-text");
            __builder.AddAttribute(40, "b-1s9pczqlto");
            __builder.AddContent(41, Profile.TotalPoints);
            __builder.AddContent(42, " XP");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(43, "span");
            __builder.AddAttribute(44, "class", "xp-text");
            __builder.AddAttribute(45, "b-1s9pczqlto");
            __builder.AddContent(46, Profile.TotalPoints);
            __builder.AddContent(47, " / ");
            // The shown target is an absolute points total, not the points still needed, so 450 /
            // 600 XP means 150 more.
            __builder.AddContent(48, Profile.PointsToNextLevel);
            __builder.AddContent(49, " XP");
            __builder.CloseElement();
        }
        __builder.OpenElement(50, "span");
        __builder.AddAttribute(51, "class", "badge-count");
        __builder.AddAttribute(52, "b-1s9pczqlto");
        string __13 = string.Format((string)Loc["Level_BadgesEarned"], Profile.TotalBadgesEarned);
        __builder.AddContent(53, __13);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(54, "\r\n\r\n    ");
        __builder.OpenElement(55, "div");
        __builder.AddAttribute(56, "class", "weekly-monthly");
        __builder.AddAttribute(57, "b-1s9pczqlto");
        __builder.OpenElement(58, "div");
        __builder.AddAttribute(59, "class", "period-stat");
        __builder.AddAttribute(60, "b-1s9pczqlto");
        __builder.OpenElement(61, "span");
        __builder.AddAttribute(62, "class", "period-label");
        __builder.AddAttribute(63, "b-1s9pczqlto");
        string __15 = (string)Loc["Level_ThisWeek"];
        __builder.AddContent(64, __15);
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n            ");
        __builder.OpenElement(66, "span");
        __builder.AddAttribute(67, "class", "period-value");
        __builder.AddAttribute(68, "b-1s9pczqlto");
        string __16 = string.Format((string)Loc["Level_QuestionsCount"], Profile.QuestionsThisWeek);
        __builder.AddContent(69, __16);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(70, "\r\n        ");
        __builder.OpenElement(71, "div");
        __builder.AddAttribute(72, "class", "period-stat");
        __builder.AddAttribute(73, "b-1s9pczqlto");
        __builder.OpenElement(74, "span");
        __builder.AddAttribute(75, "class", "period-label");
        __builder.AddAttribute(76, "b-1s9pczqlto");
        string __17 = (string)Loc["Level_ThisMonth"];
        __builder.AddContent(77, __17);
        __builder.CloseElement();
        __builder.AddMarkupContent(78, "\r\n            ");
        __builder.OpenElement(79, "span");
        __builder.AddAttribute(80, "class", "period-value");
        __builder.AddAttribute(81, "b-1s9pczqlto");
        string __18 = string.Format((string)Loc["Level_QuestionsCount"], Profile.QuestionsThisMonth);
        __builder.AddContent(82, __18);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    [Parameter]
    public UserGamificationProfileDTO Profile { get; set; } = new();

    /// <summary>
    /// The resource key is built from the level number, so each level needs its own entry, e.g.
    /// level 3 looks up "Level_Title_3".
    /// </summary>
    private string GetLevelTitle()
    {
        var localized = Loc[$"Level_Title_{Profile.CurrentLevel}"];
        return localized is not null && !localized.ResourceNotFound
            ? localized.Value
            : Profile.LevelTitle;
    }

    /// <summary>
    /// Max level is detected when the next-level threshold is not above the current level's floor,
    /// which also keeps the width math below from dividing by zero or a negative range.
    /// </summary>
    private bool IsMaxLevel()
    {
        return Profile.PointsToNextLevel <= Profile.CurrentLevelMinPoints;
    }

    private string GetPercentileClass() => Profile.PercentileTier switch
    {
        5 => "percentile-elite",
        10 => "percentile-gold",
        20 => "percentile-silver",
        50 => "percentile-bronze",
        _ => "percentile-neutral"
    };

    /// <summary>
    /// Returns the fill as a percentage of the current level's span, e.g. floor 400, next 600,
    /// total 450 gives 50 / 200 * 100 = 25.
    /// </summary>
    private double GetXpPercent()
    {
        if (IsMaxLevel()) return 100;
        var range = Profile.PointsToNextLevel - Profile.CurrentLevelMinPoints;
        var current = Profile.TotalPoints - Profile.CurrentLevelMinPoints;
        // The cap stops the bar overflowing when points exceed the threshold before the profile
        // updates; a total below the floor is not clamped and gives a negative width.
        return Math.Min(100, (double)current / range * 100);
    }
}
