/*
 * Holds one image attached to a message, with an optional URL, file name, content type and size,
 * and the upload time.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class MessageImage
{
    public int MessageImageId { get; set; }

    public int MessageId { get; set; }

    public string? ImageUrl { get; set; }

    public string? FileName { get; set; }

    public long? FileSize { get; set; }

    public string? ContentType { get; set; }

    public DateTime UploadedAt { get; set; }

    public virtual Message Message { get; set; } = null!;
}
