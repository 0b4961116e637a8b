namespace PeldaTia.Shared.Models.Announcements;

/// <summary>
/// A dated announcement; Content is HTML.
/// </summary>
public class AnnouncementDTO
{
    public DateTime Date { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
