namespace PeldaTia.Shared.Models.Chat;

/// <summary>
/// Who wrote a message. Travels as a number in the chat stream JSON.
/// </summary>
public enum MessageRole
{
    User = 1,
    Assistant = 2
}

/// <summary>
/// What a message or stream event carries. Travels as a number in the chat stream JSON.
/// </summary>
public enum MessageType
{
    Message = 1,
    Image = 2,
    TextChunk = 3,
    Metadata = 4
}

/// <summary>
/// A user's rating of an answer.
/// </summary>
public enum FeedbackType
{
    Positive = 1,
    Negative = 2
}
