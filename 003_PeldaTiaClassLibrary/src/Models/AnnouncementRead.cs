/*
 * Records that one user read one announcement, linking each by id and by navigation, and stamps
 * when the record was created.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class AnnouncementRead
{
    public int AnnouncmentReadId { get; set; }

    public int AnnouncementId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    public virtual Announcement Announcement { get; set; } = null!;

    public virtual AspNetUser AspNetUser { get; set; } = null!;
}
