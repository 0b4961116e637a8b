/*
 * Carries an optional message ID and an optional numeric feedback value.
 */
namespace PeldaTia.Shared.Models.Chat;

public class FeedbackRequest
{
    public int? MessageId { get; set; }
    public int? Feedback { get; set; }
}
