/*
 * Describes one in-app event for display: its key, route slug, label resource key, state, two UTC
 * times and a subscribe flag.
 */
namespace PeldaTia.Shared.Models.InAppEvents
{
    public class VisibleInAppEvent
    {
        public string Key { get; set; } = default!;
        public string RouteSlug { get; set; } = default!;
        public string NavLabelResxKey { get; set; } = default!;
        public InAppEventState State { get; set; }
        public DateTime AccessExpiresUtc { get; set; }
        /// <summary>
        /// MenuHideUtc is kept apart from AccessExpiresUtc, and this class does not order the two.
        /// </summary>
        public DateTime MenuHideUtc { get; set; }
        public bool ShowSubscribeCta { get; set; }
    }
}
