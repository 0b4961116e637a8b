namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// How the learner graded a study card. None (zero) is an ungraded card.
/// </summary>
public enum StudyMark
{
    None = 0,
    Review,
    GotIt,
}
