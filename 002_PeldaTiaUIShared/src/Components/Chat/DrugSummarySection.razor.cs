/*
 * Renders one named section of a drug label as a collapsible details element, with the title in
 * the summary line that toggles it and the body text below. The parent creates one per section
 * through AddSection and relies on it to draw nothing when that section is empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PeldaTia.UI.Shared.Components.Chat
{
    /// <summary>
    /// Collapsible section used inside DrugSummaryModal. Renders nothing when
    /// the section has no content.
    /// </summary>
    public class DrugSummarySection : ComponentBase
    {
        private const string ScopeAttribute = "b-9jj7khnil9";

        [Parameter]
        public required string Title { get; set; }

        [Parameter]
        public string? Content { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Whitespace-only content counts as empty too.
            if (string.IsNullOrWhiteSpace(Content))
            {
                return;
            }

            // Without an open attribute, the details element starts collapsed.
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "drug-summary-section");
            builder.AddAttribute(2, ScopeAttribute);

            builder.OpenElement(3, "summary");
            builder.AddAttribute(4, "class", "drug-summary-section-title");
            builder.AddAttribute(5, ScopeAttribute);
            builder.AddContent(6, Title);
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "drug-summary-section-body");
            builder.AddAttribute(10, ScopeAttribute);
            // Content is added as text, so any markup in the label text is escaped and shown
            // literally.
            builder.AddContent(11, Content);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
