/*
 * Holds one chat message in a thread by a user, with role, type and moderation-status ids,
 * optional text and an external message id. It has optional handout, study and takeaway texts,
 * each repeated in a V7-suffixed field, plus collections of citations, images and statistics.
 */
using System;
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class Message
{
    public int MessageId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public int ThreadId { get; set; }

    public int MessageRoleId { get; set; }

    public int MessageTypeId { get; set; }

    public string? Text { get; set; }

    public string? OpenAIMessageId { get; set; }

    public int ModerationStatusTypeId { get; set; }

    /// <summary>
    /// Nullable, so a message can carry a ModerationStatusTypeId while no moderation time is
    /// recorded.
    /// </summary>
    public DateTime? ModeratedDate { get; set; }

    public DateTime DateCreated { get; set; }

    public string? PatientHandoutText { get; set; }

    public string? StudyText { get; set; }

    public string? KeyTakeawaysText { get; set; }

    public string? PatientHandoutTextV7 { get; set; }

    public string? StudyTextV7 { get; set; }

    public string? KeyTakeawaysTextV7 { get; set; }

    public virtual AspNetUser AspNetUser { get; set; } = null!;

    public virtual ICollection<CitationHistory> CitationHistories { get; set; } = new List<CitationHistory>();

    public virtual ICollection<MessageImage> MessageImages { get; set; } = new List<MessageImage>();

    public virtual ICollection<MessageStatistic> MessageStatistics { get; set; } = new List<MessageStatistic>();

    public virtual Thread Thread { get; set; } = null!;
}
