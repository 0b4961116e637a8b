/*
 * Holds an event key, its UTC expiry and any badges earned with it; NewBadges starts as an empty
 * list, not null.
 */
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Shared.Models.InAppEvents
{
    public class InAppEventGrantInfo
    {
        public string EventKey { get; set; } = default!;
        public DateTime ExpiresAtUtc { get; set; }
        public List<BadgeEarnedResult> NewBadges { get; set; } = new();
    }
}
