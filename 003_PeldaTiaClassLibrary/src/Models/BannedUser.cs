/*
 * Records a ban on one user lasting through BannedThrough, with optional reason and issuer text
 * and the time the record was created.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class BannedUser
{
    public int BannedUserId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public DateTime BannedThrough { get; set; }

    public string? Reason { get; set; }

    public string? BannedBy { get; set; }

    public DateTime DateCreated { get; set; }

    public virtual AspNetUser AspNetUser { get; set; } = null!;
}
