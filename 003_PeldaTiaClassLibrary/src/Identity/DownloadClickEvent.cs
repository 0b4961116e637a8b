using System;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// Represents a click event for the download button on the home page.
    /// </summary>
    public class DownloadClickEvent
    {
        public int Id { get; set; }
        /// <summary>
        /// Plain string with no relationship configured, so deleting a user leaves their click rows
        /// in place.
        /// </summary>
        public required string UserId { get; set; }
        public required string Platform { get; set; }
        public DateTime ClickedAt { get; set; }
    }
}
