/*
 * Holds one language's title and content for an announcement, joined by AnnouncementId and
 * navigating back to the parent Announcement.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class AnnouncementTranslation
{
    public int AnnouncementTranslationId { get; set; }

    public int AnnouncementId { get; set; }

    public string LanguageCode { get; set; } = null!;

    public string Title { get; set; } = null!;

    public string Content { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    public virtual Announcement Announcement { get; set; } = null!;
}
