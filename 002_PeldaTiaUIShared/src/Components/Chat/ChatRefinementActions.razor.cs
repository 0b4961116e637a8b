/*
 * Renders a row of refinement buttons for the chat, one for each action handed in through
 * SetActions, and reports the clicked action to the parent through OnSelected. The parent drives
 * the state directly: SetActions and Clear replace the list and force a render. Nothing is drawn
 * while the list is null or empty. A click hides the row before the parent is notified, and
 * IsSending disables every button while a message is in flight.
 */
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PeldaTia.UI.Shared.Components.Chat
{
    public class ChatRefinementActions : ComponentBase
    {
        private const string ScopeAttribute = "b-qvufn42ckp";

        private List<RefinementAction>? actions;

        [Inject]
        private IEngagementTrackingService Engagement { get; set; } = null!;

        [Parameter]
        public EventCallback<RefinementAction> OnSelected { get; set; }

        [Parameter]
        public bool IsSending { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A null list and an empty list both render nothing, not even the wrapper divs.
            if (actions is not { Count: > 0 })
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-width refinement-actions");
            builder.AddAttribute(2, ScopeAttribute);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "refinement-actions-inner");
            builder.AddAttribute(5, ScopeAttribute);

            foreach (var action in actions)
            {
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "class", "btn-refinement");
                builder.AddAttribute(8, "type", "button");
                // Blazor leaves out a boolean attribute whose value is false, so the buttons are
                // disabled only while IsSending is true.
                builder.AddAttribute(9, "disabled", IsSending);
                builder.AddAttribute(10, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActionClick(action)));
                builder.AddAttribute(11, ScopeAttribute);

                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "refinement-icon");
                builder.AddAttribute(14, ScopeAttribute);
                builder.AddContent(15, GetIcon(action.Type));
                builder.CloseElement();

                builder.AddMarkupContent(16, " ");
                builder.AddContent(17, action.Label);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        public void SetActions(List<RefinementAction> refinementActions)
        {
            actions = refinementActions;
            StateHasChanged();
        }

        public void Clear()
        {
            actions = null;
            StateHasChanged();
        }

        private async Task OnActionClick(RefinementAction action)
        {
            // The list is dropped before the callback runs, so the render that follows the click
            // removes the whole row.
            actions = null;
            // Tracking is fire-and-forget: neither its result nor any failure is awaited.
            _ = Engagement.TrackAsync("refinement_action_click", metadata: action.Type);
            await OnSelected.InvokeAsync(action);
        }

        /// <summary>
        /// Maps an action type to its icon by exact, case-sensitive match. Any other type,
        /// including a differently cased one such as "Compare", gets the fallback sparkle.
        /// </summary>
        private static string GetIcon(string actionType) => actionType switch
        {
            "visualize" => "🖼\uFE0F",
            "compare" => "📊",
            "flowchart" => "🔀",
            "keyTakeaways" => "💡",
            _ => "✨",
        };
    }
}
