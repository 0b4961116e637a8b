/*
 * Renders a flip card with a question face and an answer face; the answer face repeats the
 * question above the answer and can offer two grading buttons. The card keeps no state of its own.
 * The parent supplies Flipped and Mark, and the reveal button, the answer face's top row and the
 * grade buttons only raise OnFlipRequested or OnGrade, so nothing changes on screen until the
 * parent passes new values. Flipped drives aria-hidden, inert and tabindex on both faces, so only
 * the face in view is announced and reachable by keyboard. FocusAsync lets the parent move focus
 * to the reveal button once the card has rendered.
 */
using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Chat;

public partial class StudyCard : ComponentBase
{
    /// <summary>
    /// Captured from the reveal button during rendering and used only by FocusAsync.
    /// </summary>
    private ElementReference revealButton;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Flipped, the mark class and EnterClass are joined with spaces. With Flipped true, Mark
        // Review and EnterClass null, the result is "study-card is-flipped is-review ", since a
        // null string concatenates as empty.
        builder.AddAttribute(1, "class", "study-card " + (Flipped ? "is-flipped" : "") + " " + MarkClass + " " + EnterClass);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "study-card-inner");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "study-face-slot study-face-slot-front");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "study-face study-face-front");
        builder.AddAttribute(11, "aria-hidden", Flipped ? "true" : "false");
        // A bool value makes Blazor write a bare inert attribute when true and omit it when false,
        // so the hidden face cannot be focused or clicked.
        builder.AddAttribute(12, "inert", Flipped);
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "study-face-top");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "study-eyebrow");
        builder.AddContent(20, Loc["Study_Question"]);
        builder.CloseElement();
        if (ShowNumber) // Optional: position in the set.
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "study-card-number");
            // Index is zero-based, so the first card (Index 0) shows 1.
            builder.AddContent(24, Index + 1);
            builder.CloseElement();
        }

        builder.AddMarkupContent(25, "<span class=\"study-face-top-spacer\"></span>");
        // Any mark other than Review or GotIt shows no pill.
        if (Mark == StudyMark.Review)
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "study-mark-pill study-mark-review");
            builder.AddContent(29, Loc["Study_MarkedForReview"]);
            builder.CloseElement();
        }
        else if (Mark == StudyMark.GotIt)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "study-mark-pill study-mark-known");
            builder.AddContent(33, Loc["Study_GotIt"]);
            builder.CloseElement();
        }

        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "study-flip-glyph");
        builder.AddAttribute(36, "aria-hidden", "true");
        builder.AddContent(38, FlipIcon);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n            ");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "study-face-body");
        builder.OpenElement(43, "assistant-message");
        // The question goes in as raw text in the markdown attribute of the assistant-message
        // element, with data-streaming fixed to "false".
        builder.AddAttribute(44, "markdown", Question);
        builder.AddAttribute(45, "data-streaming", "false");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n            ");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "study-face-hint");
        builder.AddAttribute(50, "aria-hidden", "true");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "study-hint-pointer");
        builder.AddContent(55, Loc["Study_ClickToReveal"]);
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n                ");
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "study-hint-touch");
        builder.AddContent(60, Loc["Study_TapToReveal"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n            ");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "study-face-action");
        // Taking the reveal button out of the tab order once flipped keeps keyboard focus off the
        // hidden front face.
        builder.AddAttribute(65, "tabindex", Flipped ? -1 : 0);
        builder.AddAttribute(66, "aria-label", Loc["Study_RevealAnswer"]);
        // A click does not flip the card itself; it asks the parent through OnFlipRequested with
        // true.
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevealAsync));
        builder.AddElementReferenceCapture(69, reference => revealButton = reference);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n\r\n        ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "study-face-slot study-face-slot-back");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "study-face study-face-back");
        // Mirrors the front face: the back is hidden from assistive technology and inert until
        // Flipped is true.
        builder.AddAttribute(76, "aria-hidden", Flipped ? "false" : "true");
        builder.AddAttribute(77, "inert", !Flipped);
        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "type", "button");
        builder.AddAttribute(81, "class", "study-face-top study-face-top-btn");
        builder.AddAttribute(82, "tabindex", Flipped ? 0 : -1);
        builder.AddAttribute(83, "title", Loc["Study_ShowQuestion"]);
        builder.AddAttribute(84, "aria-label", Loc["Study_ShowQuestion"]);
        // The whole top row of the answer face is a button that asks the parent to flip back,
        // passing false.
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowQuestionAsync));
        builder.OpenElement(87, "span");
        builder.AddAttribute(88, "class", "study-eyebrow study-eyebrow-answer");
        builder.AddContent(90, Loc["Study_Answer"]);
        builder.CloseElement();
        if (ShowNumber) // Optional: position in the set.
        {
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "study-card-number");
            builder.AddContent(94, Index + 1);
            builder.CloseElement();
        }

        builder.AddMarkupContent(95, "<span class=\"study-face-top-spacer\"></span>\r\n                ");
        builder.OpenElement(96, "span");
        builder.AddAttribute(97, "class", "study-flip-glyph");
        builder.AddAttribute(98, "aria-hidden", "true");
        builder.AddContent(100, FlipIcon);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(101, "\r\n            ");
        builder.OpenElement(102, "div");
        // The answer face repeats the question above the answer, so both can be read without
        // flipping back.
        builder.AddAttribute(103, "class", "study-face-question-echo");
        builder.OpenElement(105, "assistant-message");
        builder.AddAttribute(106, "markdown", Question);
        builder.AddAttribute(107, "data-streaming", "false");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, "\r\n            ");
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "study-face-body");
        builder.OpenElement(113, "assistant-message");
        builder.AddAttribute(114, "markdown", Answer);
        builder.AddAttribute(115, "data-streaming", "false");
        builder.CloseElement();
        builder.CloseElement();
        // The grade row appears only when ShowGrade is set; without it the answer face has no way
        // to raise OnGrade.
        if (ShowGrade)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "study-grade");
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "type", "button");
            builder.AddAttribute(122, "class", "study-grade-btn study-grade-review");
            builder.AddAttribute(123, "tabindex", Flipped ? 0 : -1);
            // Each button binds a fixed mark through its lambda, so this one always raises OnGrade
            // with Review and the next one with GotIt.
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GradeAsync(StudyMark.Review)));
            builder.AddMarkupContent(126, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"15\" height=\"15\" fill=\"currentColor\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path fill-rule=\"evenodd\" d=\"M8 3a5 5 0 1 1-4.546 2.914.5.5 0 0 0-.908-.417A6 6 0 1 0 8 2z\"></path><path d=\"M8 4.466V.534a.25.25 0 0 0-.41-.192L5.23 2.308a.25.25 0 0 0 0 .384l2.36 1.966A.25.25 0 0 0 8 4.466\"></path></svg>\r\n                        ");
            builder.AddContent(127, Loc["Study_ReviewAgain"]);
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n                    ");
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "type", "button");
            builder.AddAttribute(131, "class", "study-grade-btn study-grade-known");
            builder.AddAttribute(132, "tabindex", Flipped ? 0 : -1);
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GradeAsync(StudyMark.GotIt)));
            builder.AddMarkupContent(135, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"15\" height=\"15\" fill=\"currentColor\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M12.736 3.97a.733.733 0 0 1 1.047 0c.286.289.29.756.01 1.05L7.88 12.01a.733.733 0 0 1-1.065.02L3.217 8.384a.757.757 0 0 1 0-1.06.733.733 0 0 1 1.047 0l3.052 3.093 5.4-6.425z\"></path></svg>\r\n                        ");
            builder.AddContent(136, Loc["Study_GotIt"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Zero-based position, shown plus one and only when ShowNumber is set.
    /// </summary>
    [Parameter, EditorRequired] public int Index { get; set; }
    [Parameter, EditorRequired] public string Question { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string Answer { get; set; } = string.Empty;
    /// <summary>
    /// Owned by the parent; the card reads it but never sets it, so a parent that ignores
    /// OnFlipRequested leaves the card as it is.
    /// </summary>
    [Parameter] public bool Flipped { get; set; }
    [Parameter] public StudyMark Mark { get; set; }
    [Parameter] public bool ShowGrade { get; set; }
    [Parameter] public bool ShowNumber { get; set; }
    /// <summary>
    /// Appended to the root class as given; null adds nothing.
    /// </summary>
    [Parameter] public string? EnterClass { get; set; }
    /// <summary>
    /// Invoked with the new flip state. Fired on the reveal action (true) and
    /// the back face's top-half affordance (false).
    /// </summary>
    [Parameter] public EventCallback<bool> OnFlipRequested { get; set; }
    [Parameter] public EventCallback<StudyMark> OnGrade { get; set; }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    /// <summary>
    /// GotIt maps to "is-known" and Review to "is-review"; every other mark adds no class.
    /// </summary>
    private string MarkClass => Mark switch
    {
        StudyMark.GotIt => "is-known",
        StudyMark.Review => "is-review",
        _ => string.Empty
    };

    /// <summary>
    /// A single static markup instance rendered in the top row of both faces; as a MarkupString it
    /// is inserted as HTML rather than escaped text.
    /// </summary>
    private static readonly MarkupString FlipIcon = new(
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"15\" height=\"15\" fill=\"currentColor\" viewBox=\"0 0 16 16\"><path d=\"M11.534 7h3.932a.25.25 0 0 1 .192.41l-1.966 2.36a.25.25 0 0 1-.384 0l-1.966-2.36a.25.25 0 0 1 .192-.41m-11 2h3.932a.25.25 0 0 0 .192-.41L2.692 6.23a.25.25 0 0 0-.384 0L.342 8.59A.25.25 0 0 0 .534 9\"/><path fill-rule=\"evenodd\" d=\"M8 3c-1.552 0-2.94.707-3.857 1.818a.5.5 0 1 1-.771-.636A6.002 6.002 0 0 1 13.917 7H12.9A5 5 0 0 0 8 3M3.1 9a5 5 0 0 0 8.757 2.182.5.5 0 1 1 .771.636A6.002 6.002 0 0 1 2.083 9z\"/></svg>");

    /// <summary>
    /// An EventCallback with no handler assigned completes without doing anything, so these calls
    /// do nothing when the parent binds no handler.
    /// </summary>
    private Task RevealAsync() => OnFlipRequested.InvokeAsync(true);
    private Task ShowQuestionAsync() => OnFlipRequested.InvokeAsync(false);
    private Task GradeAsync(StudyMark mark) => OnGrade.InvokeAsync(mark);

    /// <summary>
    /// preventScroll keeps the page from jumping to the button when it takes focus. Any failure,
    /// for example from JS interop, is swallowed, so callers never see an exception.
    /// </summary>
    public async ValueTask FocusAsync()
    {
        try { await revealButton.FocusAsync(preventScroll: true); }
        catch { }
    }
}
