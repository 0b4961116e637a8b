using PeldaTia.Shared.Helpers;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// Renders a <c>:::study</c> payload - an assistant message carrying Question/Answer blocks -
/// as a Study Cards deck. Front-side flip revealing the answer, a single-card view with
/// prev/next navigation, progress dots, and the self-grade loop (got it / review). Marked cards
/// funnel into an end-of-deck Review pass; "Start over" resets every mark to none.
/// <para>
/// Two view modes share the same parsed cards, marks, and localized strings: Single shows one
/// card at a time with navigation; All shows every card at once in one list (each still
/// flippable). When no cards can be parsed, the raw markdown is rendered through the
/// <c>assistant-message</c> element instead. Only card flips and user-initiated marks are
/// recorded as engagement events; view switches, navigation and completion are pure UI state.
/// </para>
/// </summary>
public partial class StudyCardDeck : ComponentBase
{
    private enum ViewMode { Single, All }

    [Parameter, EditorRequired] public string Markdown { get; set; } = default!;
    [Parameter] public int? MessageId { get; set; }

    [Inject]
    private IEngagementTrackingService Engagement { get; set; } = default!;

    [Inject]
    private ILocalizationService LocalizationService { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    private IReadOnlyList<StudyCardParser.StudyCard> cards = [];
    private string? parsedFrom;

    private List<int> order = [];
    private ViewMode viewMode = ViewMode.Single;
    private int position;
    private bool flipped;
    private StudyMark[] marks = [];

    /// <summary>
    /// Whether the current <see cref="order"/> is a review pass over previously marked cards,
    /// as opposed to the message's original order - carried on every <c>study_card_grade</c>
    /// event's payload.
    /// </summary>
    private bool isReviewPass;

    /// <summary>
    /// Bumps on every transition that reseeds <see cref="order"/> - entering a review pass and
    /// "Start over" - and is baked into the focused card's <c>@key</c>, so a new pass always
    /// renders a fresh card instead of reusing the previous one.
    /// </summary>
    private int passId;

    private string? enterClass;
    private StudyCard? activeCard;
    private bool focusPending;

    private bool pointerTracking;
    private double pointerStartX;
    private double pointerStartY;

    private const double SwipeMinDistance = 48;
    private const double SwipeAxisRatio = 1.5;

    private HashSet<int> listFlipped = [];
    private bool suppressNextFlip;

    protected override void OnParametersSet()
    {
        // Reparse only when the markdown text actually changes. Otherwise a parent re-render would
        // wipe marks, flips and the current position.
        if (string.Equals(Markdown, parsedFrom, StringComparison.Ordinal))
        {
            return;
        }

        parsedFrom = Markdown;
        cards = StudyCardParser.Parse(Markdown);
        marks = new StudyMark[cards.Count];
        listFlipped = [];
        ResetOrder(Enumerable.Range(0, cards.Count), false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (focusPending && activeCard is not null)
        {
            focusPending = false;
            await activeCard.FocusAsync();
        }
    }

    private void ResetOrder(IEnumerable<int> indices, bool reviewPass)
    {
        order = indices.ToList();
        position = 0;
        flipped = false;
        enterClass = null;
        isReviewPass = reviewPass;
        passId++;
    }

    private void GoTo(int newPosition)
    {
        if (newPosition == position)
        {
            return;
        }

        enterClass = newPosition > position ? "study-enter-next" : "study-enter-prev";
        // position may equal order.Count, which is the completion screen. Clamping to [0,
        // order.Count] keeps an out-of-range dot or grade from indexing past order.
        position = Math.Clamp(newPosition, 0, order.Count);
        flipped = false;
        // Focus only moves to a real card. After the last grade position equals order.Count, the
        // completion panel shows and there is no activeCard to focus.
        focusPending = position < order.Count;
    }

    private void Next() => GoTo(Math.Min(position + 1, order.Count));

    private void Prev() => GoTo(Math.Max(position - 1, 0));

    private void SetView(ViewMode mode)
    {
        if (viewMode == mode)
        {
            return;
        }

        viewMode = mode;
        // Switching back to Single from the completion screen lands on the last card rather than
        // the summary. An empty order stays at 0.
        if (mode == ViewMode.Single && position >= order.Count && order.Count > 0)
        {
            position = order.Count - 1;
            flipped = false;
        }
    }

    private void StartReviewPass()
    {
        // Review indices are taken in original card order, not in the order they were graded. An
        // empty result shows the completion panel immediately.
        var reviewIndices = Enumerable.Range(0, cards.Count).Where(i => marks[i] == StudyMark.Review);
        ResetOrder(reviewIndices, true);
        focusPending = order.Count > 0;
    }

    private void StartOver()
    {
        Array.Fill(marks, StudyMark.None);
        ResetOrder(Enumerable.Range(0, cards.Count), false);
        focusPending = order.Count > 0;
    }

    private void HandleFlip(bool reveal)
    {
        if (suppressNextFlip)
        {
            suppressNextFlip = false;
            return;
        }

        flipped = reveal;
        if (reveal && position < order.Count)
        {
            Track("study_card_flip", order[position].ToString(), new { view = "single" });
        }
    }

    private void HandleGrade(StudyMark mark)
    {
        if (position >= order.Count)
        {
            return;
        }

        var cardIndex = order[position];
        marks[cardIndex] = mark;
        Track("study_card_grade", mark == StudyMark.GotIt ? "got_it" : "review",
            new { index = cardIndex, reviewPass = isReviewPass });
        // Grading always advances, so grading the last card opens the completion panel.
        GoTo(position + 1);
    }

    private void ToggleListCard(int index, bool reveal)
    {
        if (reveal)
        {
            // Add returns false for a card that is already revealed, so re-reveals are not tracked
            // twice.
            if (listFlipped.Add(index))
            {
                Track("study_card_flip", index.ToString(), new { view = "all" });
            }
        }
        else
        {
            listFlipped.Remove(index);
        }
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        if (viewMode != ViewMode.Single)
        {
            return;
        }

        // Arrow keys follow visual direction, so in right-to-left layouts ArrowRight goes back.
        var rightToLeft = LocalizationService.IsRightToLeft;
        switch (e.Key)
        {
            case "ArrowRight":
                if (rightToLeft) Prev(); else Next();
                break;
            case "ArrowLeft":
                if (rightToLeft) Next(); else Prev();
                break;
        }
    }

    private void OnPointerDown(PointerEventArgs e)
    {
        suppressNextFlip = false;
        // Only touch pointers start swipe tracking. Mouse and pen presses fall through to normal
        // clicks.
        pointerTracking = string.Equals(e.PointerType, "touch", StringComparison.OrdinalIgnoreCase);
        if (!pointerTracking)
        {
            return;
        }

        pointerStartX = e.ClientX;
        pointerStartY = e.ClientY;
    }

    private void OnPointerUp(PointerEventArgs e)
    {
        if (!pointerTracking)
        {
            return;
        }

        pointerTracking = false;
        var deltaX = e.ClientX - pointerStartX;
        var deltaY = e.ClientY - pointerStartY;
        // The gesture counts as a swipe only if it is at least 48px horizontally and horizontal
        // dominates by 1.5x. For example, dx=60 and dy=30 needs 60 ≥ 45, so it passes. dx=60 and
        // dy=50 needs 60 ≥ 75, so it is ignored as a scroll.
        if (Math.Abs(deltaX) < SwipeMinDistance || Math.Abs(deltaX) < Math.Abs(deltaY) * SwipeAxisRatio)
        {
            return;
        }

        // A swipe that ends on the card can also raise the card's flip request. This flag swallows
        // that one flip so navigating does not reveal the next card. Every pointerdown clears it.
        suppressNextFlip = true;
        // A leftward drag (negative dx) means forward in left-to-right layouts. Right-to-left
        // mirrors it.
        var forward = deltaX < 0;
        if (LocalizationService.IsRightToLeft)
        {
            forward = !forward;
        }

        if (forward)
        {
            Next();
        }
        else
        {
            Prev();
        }
    }

    private void OnPointerCancel()
    {
        pointerTracking = false;
    }

    private void Track(string eventType, string targetKey, object payload)
    {
        // Fire-and-forget: tracking is not awaited, so a slow or failing call never blocks UI
        // updates.
        _ = Engagement.TrackAsync(eventType, MessageId, targetKey, payload);
    }
}
