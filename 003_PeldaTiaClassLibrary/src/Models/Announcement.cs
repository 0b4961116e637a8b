/*
 * Holds one announcement with its date, title, content, and creation and modification stamps, plus
 * per-user read records and per-language translations, both collections starting empty.
 */
using System;
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class Announcement
{
    public int AnnouncementId { get; set; }

    public DateTime Date { get; set; }

    public string Title { get; set; } = null!;

    public string Content { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    public DateTime LastModified { get; set; }

    public virtual ICollection<AnnouncementRead> AnnouncementReads { get; set; } = new List<AnnouncementRead>();

    public virtual ICollection<AnnouncementTranslation> AnnouncementTranslations { get; set; } = new List<AnnouncementTranslation>();
}
