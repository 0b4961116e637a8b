/*
 * Tracks one message's review record with an int feedback type, query and response previews, an
 * engagement count, status text starting as "pending", optional staff notes, and first-seen and
 * last-reviewed times.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class RetrievalCandidateReview
{
    public int RetrievalCandidateReviewId { get; set; }

    public int MessageId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public int FeedbackType { get; set; }

    public string? QueryText { get; set; }

    public string? ResponseTextPreview { get; set; }

    public int EngagementCount { get; set; }

    public string Status { get; set; } = "pending";

    public string? StaffNotes { get; set; }

    public DateTime FirstSeenAt { get; set; }

    public DateTime? LastReviewedAt { get; set; }
}
