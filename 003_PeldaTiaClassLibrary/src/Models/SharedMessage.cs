/*
 * Records one share of a message by a user under a Guid token, with an optional expiration date
 * and an active flag. The flag holds false until it is set.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class SharedMessage
{
    public int SharedMessageId { get; set; }

    public Guid ShareToken { get; set; }

    public int MessageId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    public DateTime? ExpirationDate { get; set; }

    public bool IsActive { get; set; }

    public virtual Message Message { get; set; } = null!;

    public virtual AspNetUser AspNetUser { get; set; } = null!;
}
