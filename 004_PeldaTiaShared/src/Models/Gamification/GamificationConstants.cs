/*
 * Defines shared values for points per action, two time windows, level thresholds, and badge
 * category and tier strings. Levels is ordered by ascending MinPoints, so a total maps to the last
 * row whose minimum it meets. For example, 450 points meets 300 but not 600, giving level 3,
 * Attending. The gap to the next row gives the points still needed: at 450 that is 600 - 450 =
 * 150.
 */
namespace PeldaTia.Shared.Models.Gamification;

/// <summary>
/// Single source of truth for XP point values, level thresholds, and tier / category
/// constants.
/// </summary>
public static class GamificationConstants
{
    // ---- Points Awarded Per Action ----
    public const int PointsQuestionAsked = 10;
    public const int PointsResourceViewed = 5;
    public const int PointsSessionCompleted = 10;
    public const int PointsNewPlatformLogin = 25;
    public const int PointsThreadCreated = 5;
    public const int PointsDailyLogin = 5;
    public const int PointsAudioTranscribed = 5;
    public const int PointsImageAttached = 5;
    /// <summary>
    /// Measured in minutes, not points; this and SessionWindowMinutes are durations mixed in with
    /// the awards.
    /// </summary>
    public const int ResourceViewCooldownMinutes = 30;
    public const int SessionWindowMinutes = 15;
    public const int PointsErrorReportSubmitted = 20;
    public const int PointsResourceSuggested = 25;
    public const int PointsUseCaseShared = 25;
    public const int PointsGeneralFeedbackSubmitted = 15;
    public const int PointsContributionFeatured = 100;
    public const int PointsContributionActioned = 50;

    // ---- Level Thresholds ----
    public static readonly (int MinPoints, int Level, string Title)[] Levels =
    {
        (0,      1, "Resident"),
        (100,    2, "Fellow"),
        (300,    3, "Attending"),
        (600,    4, "Practicing"),
        (1000,   5, "Established"),
        (2500,   6, "Distinguished"),
        (5000,   7, "Authority"),
        (10000,  8, "Eminence"),
        (25000,  9, "Legacy"),
    };

    // ---- Badge Category Values ----
    public const string CategoryPlatform = "platform";
    /// <summary>
    /// Category values are lowercase, with subject_category and subject_topic in snake_case. Tier
    /// values below are capitalized instead.
    /// </summary>
    public const string CategoryFrequency = "frequency";
    public const string CategoryConsistency = "consistency";
    public const string CategoryExploration = "exploration";
    public const string CategoryEngagement = "engagement";
    public const string CategoryMastery = "mastery";
    public const string CategorySubjectCategory = "subject_category";
    public const string CategorySubjectTopic = "subject_topic";
    public const string CategoryContribution = "contribution";

    // ---- Badge Tier Values ----
    public const string TierBronze = "Bronze";
    public const string TierSilver = "Silver";
    public const string TierGold = "Gold";
    public const string TierPlatinum = "Platinum";
}
