/*
 * Records a request to delete a user account, linked to that user and stamped with its creation
 * time.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class AspNetUserDeletionRequest
{
    public int AspNetUserDeletionRequestId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    public virtual AspNetUser AspNetUser { get; set; } = null!;
}
