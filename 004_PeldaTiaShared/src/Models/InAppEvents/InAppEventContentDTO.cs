/*
 * Text for an in-app event: headline, intro, a list of ways-to-use cards, an upsell block, two
 * call-to-action labels and a thank-you block.
 */
namespace PeldaTia.Shared.Models.InAppEvents;

public class InAppEventContentDTO
{
    /// <summary>
    /// Each string starts as null despite its non-nullable type, so it must be set before use;
    /// WaysToUse starts as an empty list.
    /// </summary>
    public string Headline { get; set; } = null!;
    public string Intro { get; set; } = null!;
    public List<WayToUseCard> WaysToUse { get; set; } = new();
    public string UpsellHeadline { get; set; } = null!;
    public string UpsellBody { get; set; } = null!;
    public string SubscribeCtaLabel { get; set; } = null!;
    public string OpenChatCtaLabel { get; set; } = null!;
    public string ThankYouHeadline { get; set; } = null!;
    public string ThankYouBody { get; set; } = null!;
}
