using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Chat;

public partial class StudyCard : ComponentBase
{
    private ElementReference revealButton;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The root class holds the flip state, the grading mark and the optional entry class, so
        // CSS drives the flip and the colours. A null EnterClass simply adds nothing.
        __builder.AddAttribute(1, "class", ("study-card " + (Flipped ? "is-flipped" : "") + " " + MarkClass + " " + EnterClass));
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "study-card-inner");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "study-face-slot study-face-slot-front");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "study-face study-face-front");
        // The two faces always hold opposite aria-hidden and inert values, so only the visible
        // face can be reached by screen readers or focus. Changing one face means changing the
        // other to match.
        __builder.AddAttribute(11, "aria-hidden", Flipped ? "true" : "false");
        __builder.AddAttribute(12, "inert", Flipped);
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "study-face-top");
        __builder.OpenElement(17, "span");
        __builder.AddAttribute(18, "class", "study-eyebrow");
        __builder.AddContent(20, (object) Loc["Study_Question"]);
        __builder.CloseElement();
        if (ShowNumber) // Optional: position in the set.
        {
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "study-card-number");
            // Index is zero-based, so the first card shows 1.
            __builder.AddContent(24, (object) (Index + 1));
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(25, "<span class=\"study-face-top-spacer\"></span>");
        // StudyMark values other than Review and GotIt show no pill.
        if (Mark == StudyMark.Review)
        {
            __builder.OpenElement(26, "span");
            __builder.AddAttribute(27, "class", "study-mark-pill study-mark-review");
            __builder.AddContent(29, (object) Loc["Study_MarkedForReview"]);
            __builder.CloseElement();
        }
        else if (Mark == StudyMark.GotIt)
        {
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "class", "study-mark-pill study-mark-known");
            __builder.AddContent(33, (object) Loc["Study_GotIt"]);
            __builder.CloseElement();
        }

        __builder.OpenElement(34, "span");
        __builder.AddAttribute(35, "class", "study-flip-glyph");
        __builder.AddAttribute(36, "aria-hidden", "true");
        __builder.AddContent(38, FlipIcon);
        __builder.CloseElement();
        __builder.CloseElement();
        // These markup whitespace nodes keep the same spacing between inline elements as the
        // source template.
        __builder.AddMarkupContent(39, "\r\n            ");
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "study-face-body");
        __builder.OpenElement(43, "assistant-message");
        // The question is passed as markdown to the assistant-message element and rendered on the
        // client. data-streaming "false" marks the content as complete.
        __builder.AddAttribute(44, "markdown", Question);
        __builder.AddAttribute(45, "data-streaming", "false");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\r\n            ");
        __builder.OpenElement(48, "div");
        __builder.AddAttribute(49, "class", "study-face-hint");
        __builder.AddAttribute(50, "aria-hidden", "true");
        __builder.OpenElement(52, "span");
        __builder.AddAttribute(53, "class", "study-hint-pointer");
        __builder.AddContent(55, (object) Loc["Study_ClickToReveal"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(56, "\r\n                ");
        __builder.OpenElement(57, "span");
        __builder.AddAttribute(58, "class", "study-hint-touch");
        __builder.AddContent(60, (object) Loc["Study_TapToReveal"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\r\n            ");
        __builder.OpenElement(62, "button");
        __builder.AddAttribute(63, "type", "button");
        __builder.AddAttribute(64, "class", "study-face-action");
        // The reveal button drops out of tab order once the card is flipped. Every back-face
        // button does the reverse, so keyboard focus follows the visible face.
        __builder.AddAttribute(65, "tabindex", Flipped ? -1 : 0);
        __builder.AddAttribute(66, "aria-label", Loc["Study_RevealAnswer"]);
        __builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevealAsync));
        // FocusAsync uses this reference, so it targets the front-face reveal button.
        __builder.AddElementReferenceCapture(69, __value => revealButton = __value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(70, "\r\n\r\n        ");
        __builder.OpenElement(71, "div");
        __builder.AddAttribute(72, "class", "study-face-slot study-face-slot-back");
        __builder.OpenElement(74, "div");
        __builder.AddAttribute(75, "class", "study-face study-face-back");
        __builder.AddAttribute(76, "aria-hidden", Flipped ? "false" : "true");
        __builder.AddAttribute(77, "inert", !Flipped);
        // The whole top strip of the back face is a button that flips back to the question.
        __builder.OpenElement(79, "button");
        __builder.AddAttribute(80, "type", "button");
        __builder.AddAttribute(81, "class", "study-face-top study-face-top-btn");
        __builder.AddAttribute(82, "tabindex", Flipped ? 0 : -1);
        __builder.AddAttribute(83, "title", Loc["Study_ShowQuestion"]);
        __builder.AddAttribute(84, "aria-label", Loc["Study_ShowQuestion"]);
        __builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowQuestionAsync));
        __builder.OpenElement(87, "span");
        __builder.AddAttribute(88, "class", "study-eyebrow study-eyebrow-answer");
        __builder.AddContent(90, (object) Loc["Study_Answer"]);
        __builder.CloseElement();
        if (ShowNumber) // Optional: position in the set.
        {
            __builder.OpenElement(91, "span");
            __builder.AddAttribute(92, "class", "study-card-number");
            __builder.AddContent(94, (object) (Index + 1));
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(95, "<span class=\"study-face-top-spacer\"></span>\r\n                ");
        __builder.OpenElement(96, "span");
        __builder.AddAttribute(97, "class", "study-flip-glyph");
        __builder.AddAttribute(98, "aria-hidden", "true");
        __builder.AddContent(100, FlipIcon);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(101, "\r\n            ");
        __builder.OpenElement(102, "div");
        __builder.AddAttribute(103, "class", "study-face-question-echo");
        // The back face repeats the question above the answer so both can be read together after
        // flipping.
        __builder.OpenElement(105, "assistant-message");
        __builder.AddAttribute(106, "markdown", Question);
        __builder.AddAttribute(107, "data-streaming", "false");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(109, "\r\n            ");
        __builder.OpenElement(110, "div");
        __builder.AddAttribute(111, "class", "study-face-body");
        __builder.OpenElement(113, "assistant-message");
        __builder.AddAttribute(114, "markdown", Answer);
        __builder.AddAttribute(115, "data-streaming", "false");
        __builder.CloseElement();
        __builder.CloseElement();
        // Grade buttons exist only when ShowGrade is set. Grading only raises OnGrade, and the
        // parent decides the new Mark.
        if (ShowGrade)
        {
            __builder.OpenElement(117, "div");
            __builder.AddAttribute(118, "class", "study-grade");
            __builder.OpenElement(120, "button");
            __builder.AddAttribute(121, "type", "button");
            __builder.AddAttribute(122, "class", "study-grade-btn study-grade-review");
            __builder.AddAttribute(123, "tabindex", Flipped ? 0 : -1);
            // Each grade button passes its own fixed mark through a lambda, so each one always
            // sends a single value.
            __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GradeAsync(StudyMark.Review)));
            __builder.AddMarkupContent(126, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"15\" height=\"15\" fill=\"currentColor\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path fill-rule=\"evenodd\" d=\"M8 3a5 5 0 1 1-4.546 2.914.5.5 0 0 0-.908-.417A6 6 0 1 0 8 2z\"></path><path d=\"M8 4.466V.534a.25.25 0 0 0-.41-.192L5.23 2.308a.25.25 0 0 0 0 .384l2.36 1.966A.25.25 0 0 0 8 4.466\"></path></svg>\r\n                        ");
            __builder.AddContent(127, Loc["Study_ReviewAgain"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(128, "\r\n                    ");
            __builder.OpenElement(129, "button");
            __builder.AddAttribute(130, "type", "button");
            __builder.AddAttribute(131, "class", "study-grade-btn study-grade-known");
            __builder.AddAttribute(132, "tabindex", Flipped ? 0 : -1);
            __builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GradeAsync(StudyMark.GotIt)));
            __builder.AddMarkupContent(135, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"15\" height=\"15\" fill=\"currentColor\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M12.736 3.97a.733.733 0 0 1 1.047 0c.286.289.29.756.01 1.05L7.88 12.01a.733.733 0 0 1-1.065.02L3.217 8.384a.757.757 0 0 1 0-1.06.733.733 0 0 1 1.047 0l3.052 3.093 5.4-6.425z\"></path></svg>\r\n                        ");
            __builder.AddContent(136, Loc["Study_GotIt"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Parameter, EditorRequired] public int Index { get; set; }
    [Parameter, EditorRequired] public string Question { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string Answer { get; set; } = string.Empty;
    [Parameter] public bool Flipped { get; set; }
    [Parameter] public StudyMark Mark { get; set; }
    [Parameter] public bool ShowGrade { get; set; }
    [Parameter] public bool ShowNumber { get; set; }
    [Parameter] public string? EnterClass { get; set; }
    /// <summary>
    /// Invoked with the new flip state. Fired on the reveal action (true) and
    /// the back face's top-half affordance (false).
    /// </summary>
    [Parameter] public EventCallback<bool> OnFlipRequested { get; set; }
    [Parameter] public EventCallback<StudyMark> OnGrade { get; set; }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    /// <summary>
    /// Maps the mark onto the root CSS class. Any other value adds no class.
    /// </summary>
    private string MarkClass => Mark switch
    {
        StudyMark.GotIt => "is-known",
        StudyMark.Review => "is-review",
        _ => string.Empty
    };

    private static readonly MarkupString FlipIcon = new(
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"15\" height=\"15\" fill=\"currentColor\" viewBox=\"0 0 16 16\"><path d=\"M11.534 7h3.932a.25.25 0 0 1 .192.41l-1.966 2.36a.25.25 0 0 1-.384 0l-1.966-2.36a.25.25 0 0 1 .192-.41m-11 2h3.932a.25.25 0 0 0 .192-.41L2.692 6.23a.25.25 0 0 0-.384 0L.342 8.59A.25.25 0 0 0 .534 9\"/><path fill-rule=\"evenodd\" d=\"M8 3c-1.552 0-2.94.707-3.857 1.818a.5.5 0 1 1-.771-.636A6.002 6.002 0 0 1 13.917 7H12.9A5 5 0 0 0 8 3M3.1 9a5 5 0 0 0 8.757 2.182.5.5 0 1 1 .771.636A6.002 6.002 0 0 1 2.083 9z\"/></svg>");

    /// <summary>
    /// The card never flips itself. It asks the parent through OnFlipRequested, and the parent sets
    /// Flipped.
    /// </summary>
    private Task RevealAsync() => OnFlipRequested.InvokeAsync(true);
    private Task ShowQuestionAsync() => OnFlipRequested.InvokeAsync(false);
    private Task GradeAsync(StudyMark mark) => OnGrade.InvokeAsync(mark);

    /// <summary>
    /// preventScroll keeps the page from jumping when focus moves. Errors are ignored, for example
    /// when the element is not rendered yet or interop is unavailable.
    /// </summary>
    public async ValueTask FocusAsync()
    {
        try { await revealButton.FocusAsync(preventScroll: true); }
        catch { }
    }
}
