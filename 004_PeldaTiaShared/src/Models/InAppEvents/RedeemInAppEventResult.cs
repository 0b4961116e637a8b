/*
 * Same fields as InAppEventGrantInfo plus AccessToken; the strings start null through default!,
 * while NewBadges starts as an empty list.
 */
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Shared.Models.InAppEvents
{
    public class RedeemInAppEventResult
    {
        public string EventKey { get; set; } = default!;
        public DateTime ExpiresAtUtc { get; set; }
        public string AccessToken { get; set; } = default!;
        public List<BadgeEarnedResult> NewBadges { get; set; } = new();
    }
}
