using System.Collections.Generic;
using System.Text.Json.Serialization;
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Shared.Models.Chat;

/// <summary>  Response containing callout annotations for a resource figure.</summary>
public class FigureCalloutsResponse
{
    /// <summary>  Gets or sets the figure ID in the database.</summary>
    [JsonPropertyName("figureId")] public int FigureId { get; set; }

    /// <summary>  Gets or sets the list of callout annotations on this figure.</summary>
    [JsonPropertyName("callouts")] public List<FigureCallout> Callouts { get; set; }

    /// <summary>  Gets or sets whether these callouts were served from cache.</summary>
    [JsonPropertyName("cached")] public bool Cached { get; set; }
}

/// <summary>  Request to upload an image attachment.</summary>
public class ImageUploadRequest
{
    /// <summary>  Gets or sets the file name.</summary>
    public string FileName { get; set; }

    /// <summary>  Gets or sets the file size in bytes.</summary>
    public long FileSize { get; set; }

    /// <summary>  Gets or sets the content type (MIME type).</summary>
    public string ContentType { get; set; }
}

/// <summary>  Response after uploading an image attachment.</summary>
public class ImageUploadResponse
{
    /// <summary>
    /// Unlike FigureCalloutsResponse, no member here has JsonPropertyName. Wire names therefore
    /// follow the serializer's naming options, and renaming a property changes the JSON.
    /// </summary>
    private string _imageUrl;
    private string _fileName;
    /// <summary>
    /// The DateTime Kind is whatever the deserializer produces. Compare it with other times only
    /// after normalizing.
    /// </summary>
    private System.DateTime _uploadedAt;
    /// <summary>
    /// When false, ErrorMessage carries the reason and ImageUrl may be unset. Check this flag
    /// before using the URL.
    /// </summary>
    private bool _success;
    private string _errorMessage;
    /// <summary>
    /// Null or empty when the upload earned nothing. Both must be accepted as "no badges".
    /// </summary>
    private List<BadgeEarnedResult> _newBadges;

    /// <summary>  Gets or sets the image URL.</summary>
    public string ImageUrl
    {
        get => _imageUrl;
        set => _imageUrl = value;
    }

    /// <summary>  Gets or sets the file name.</summary>
    public string FileName
    {
        get => _fileName;
        set => _fileName = value;
    }

    /// <summary>  Gets or sets when the image was uploaded.</summary>
    public System.DateTime UploadedAt
    {
        get => _uploadedAt;
        set => _uploadedAt = value;
    }

    /// <summary>  Gets or sets whether the upload was successful.</summary>
    public bool Success
    {
        get => _success;
        set => _success = value;
    }

    /// <summary>  Gets or sets the error message if upload failed.</summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        set => _errorMessage = value;
    }

    /// <summary>  Gets or sets the list of new badges earned from this upload (if any).</summary>
    public List<BadgeEarnedResult> NewBadges
    {
        get => _newBadges;
        set => _newBadges = value;
    }
}

/// <summary>  Metadata for an uploaded image attachment (display-only, no upload logic).</summary>
public class ImageMetadata
{
    private string _fileName;
    private long _fileSize;
    private string _contentType;
    private string _url;
    /// <summary>
    /// Points at a file on the device. It is only meaningful on the device that picked the image
    /// and must not be sent as Url.
    /// </summary>
    private string _localPreviewUrl;
    private string _processedBlobUrl;
    /// <summary>
    /// The two flags are independent booleans. A caller that should show one state at a time has to
    /// clear one when setting the other.
    /// </summary>
    private bool _isUploading;
    private bool _isProcessing;
    /// <summary>
    /// Nothing here limits the value. The 0-100 range holds only if every writer keeps it.
    /// </summary>
    private int _uploadProgress;

    /// <summary> Gets or sets the file name.</summary>
    public string FileName
    {
        get => _fileName;
        set => _fileName = value;
    }

    /// <summary> Gets or sets the file size in bytes.</summary>
    public long FileSize
    {
        get => _fileSize;
        set => _fileSize = value;
    }

    /// <summary> Gets or sets the content type (MIME type).</summary>
    public string ContentType
    {
        get => _contentType;
        set => _contentType = value;
    }

    /// <summary> Gets or sets the URL of the original uploaded image.</summary>
    public string Url
    {
        get => _url;
        set => _url = value;
    }

    /// <summary> Gets or sets the local device URI for instant preview while uploading.</summary>
    public string LocalPreviewUrl
    {
        get => _localPreviewUrl;
        set => _localPreviewUrl = value;
    }

    /// <summary> Gets or sets the URL of the processed image.</summary>
    public string ProcessedBlobUrl
    {
        get => _processedBlobUrl;
        set => _processedBlobUrl = value;
    }

    /// <summary> Gets or sets whether this image is currently uploading.</summary>
    public bool IsUploading
    {
        get => _isUploading;
        set => _isUploading = value;
    }

    /// <summary> Gets or sets whether this image is currently processing.</summary>
    public bool IsProcessing
    {
        get => _isProcessing;
        set => _isProcessing = value;
    }

    /// <summary> Gets or sets the upload progress (0-100).</summary>
    public int UploadProgress
    {
        get => _uploadProgress;
        set => _uploadProgress = value;
    }
}

/// <summary>  Message DTO for sending to/from ChatController.</summary>
public class MessageDTO
{
    /// <summary>
    /// Nullable so a message built on the client can be sent before the server has assigned an ID.
    /// Null here means "not yet stored", not ID zero.
    /// </summary>
    private int? _messageId;
    private string _responseId;
    private MessageRole _role;
    private MessageType _type;
    private string _text;
    /// <summary>
    /// Stays null unless set or passed to the image constructor. Check for null before counting or
    /// enumerating.
    /// </summary>
    private List<string> _imageUrls;
    private SearchFunctionData _searchFunctionData;
    /// <summary>
    /// Null means the user has given no feedback. It is distinct from any FeedbackType value, so
    /// clearing feedback requires setting null rather than a default enum value.
    /// </summary>
    private FeedbackType? _feedbackType;
    private List<MessageProgressPhase> _progressPhases;
    /// <summary>
    /// Null by default. A message with no follow-up answers may carry either null or an empty
    /// dictionary, so treat both the same.
    /// </summary>
    private Dictionary<string, string> _workflowAnswers;

    /// <summary> Gets or sets the message ID (optional, for tracking).</summary>
    public int? MessageId
    {
        get => _messageId;
        set => _messageId = value;
    }

    /// <summary> Gets or sets the response ID.</summary>
    public string ResponseId
    {
        get => _responseId;
        set => _responseId = value;
    }

    /// <summary>  Gets or sets the message role.</summary>
    public MessageRole Role
    {
        get => _role;
        set => _role = value;
    }

    /// <summary> Gets or sets the message type.</summary>
    public MessageType Type
    {
        get => _type;
        set => _type = value;
    }

    /// <summary> Gets or sets the text content.</summary>
    public string Text
    {
        get => _text;
        set => _text = value;
    }

    /// <summary> Gets or sets the image URLs.</summary>
    public List<string> ImageUrls
    {
        get => _imageUrls;
        set => _imageUrls = value;
    }

    /// <summary>  Gets or sets the search function data.</summary>
    public SearchFunctionData SearchFunctionData
    {
        get => _searchFunctionData;
        set => _searchFunctionData = value;
    }

    /// <summary> Gets or sets the feedback type (positive, negative, or null).</summary>
    public FeedbackType? FeedbackType
    {
        get => _feedbackType;
        set => _feedbackType = value;
    }

    /// <summary> Gets or sets progress phases trace for this message.</summary>
    public List<MessageProgressPhase> ProgressPhases
    {
        get => _progressPhases;
        set => _progressPhases = value;
    }

    /// <summary> Gets or sets follow-up workflow answers rendered under this message.</summary>
    public Dictionary<string, string> WorkflowAnswers
    {
        get => _workflowAnswers;
        set => _workflowAnswers = value;
    }

    /// <summary> Default constructor.</summary>
    public MessageDTO()
    {
    }

    /// <summary> Constructor for text messages.</summary>
    public MessageDTO(MessageRole role, string message)
    {
        // This constructor leaves ImageUrls, MessageId, FeedbackType and the other optional
        // members at null. Readers of Text messages must handle those as absent, not empty.
        Role = role;
        Type = MessageType.Message;
        Text = message;
    }

    /// <summary> Constructor for messages with images.</summary>
    public MessageDTO(MessageRole role, string message, List<string> imageUrls)
    {
        Role = role;
        // A null or empty list yields a plain Message, so callers cannot tell from Type alone
        // whether ImageUrls was null or empty. The list is stored as given, not copied, so later
        // changes to the caller's list show up here.
        Type = imageUrls != null && imageUrls.Count > 0 ? MessageType.Image : MessageType.Message;
        Text = message;
        ImageUrls = imageUrls;
    }
}

/// <summary>  Data stored for a search function response.</summary>
public class SearchFunctionData
{
    /// <summary>
    /// Both members are plain strings. A null FilenameFilter means no filtering, and an empty
    /// string may not be treated the same way by receivers.
    /// </summary>
    private string _searchPhrase;
    private string _filenameFilter;

    /// <summary>  Gets or sets the search phrase the user is looking to match in a document.</summary>
    public string SearchPhrase
    {
        get => _searchPhrase;
        set => _searchPhrase = value;
    }

    /// <summary>  Gets or sets the optional filename filter.</summary>
    public string FilenameFilter
    {
        get => _filenameFilter;
        set => _filenameFilter = value;
    }
}

/// <summary>
/// Each entry pairs a string discriminator with its payload kept as raw JSON text. Serializing this
/// type therefore nests the payload as an escaped string, and readers must pick the payload type
/// from Phase before deserializing it.
/// </summary>
public class MessageProgressPhase
{
    private string _phase;
    /// <summary>
    /// Holds JSON text, not an object. Changing this to a typed member would change the wire shape
    /// every consumer parses.
    /// </summary>
    private string _payloadJson;

    /// <summary> Gets or sets the phase discriminator.</summary>
    public string Phase
    {
        get => _phase;
        set => _phase = value;
    }

    /// <summary> Gets or sets serialized typed payload JSON for this phase.</summary>
    public string PayloadJson
    {
        get => _payloadJson;
        set => _payloadJson = value;
    }
}

/// <summary> Refinement action option shown below assistant responses.</summary>
public class RefinementAction
{
    /// <summary>
    /// A free-form identifier. Its value is what RefinementActionRequest.ActionType sends back, so
    /// the two must match exactly.
    /// </summary>
    private string _type;
    private string _label;

    /// <summary> Gets or sets the action type identifier.</summary>
    public string Type
    {
        get => _type;
        set => _type = value;
    }

    /// <summary> Gets or sets the displayed label.</summary>
    public string Label
    {
        get => _label;
        set => _label = value;
    }
}

/// <summary> Request for executing a post-response refinement action.</summary>
public class RefinementActionRequest
{
    /// <summary>
    /// Not nullable: a refinement always targets an existing stored message. Zero here is an unset
    /// ID, not a real one.
    /// </summary>
    private int _messageId;
    private string _actionType;

    /// <summary> Gets or sets the target assistant message ID.</summary>
    public int MessageId
    {
        get => _messageId;
        set => _messageId = value;
    }

    /// <summary> Gets or sets the action type identifier.</summary>
    public string ActionType
    {
        get => _actionType;
        set => _actionType = value;
    }
}

/// <summary> Request containing a new title for a thread's display name.</summary>
public class RenameThreadDTO
{
    /// <summary>
    /// The thread's identity and its new display text. The model applies no check for an empty or
    /// whitespace-only title.
    /// </summary>
    public int ThreadId { get; set; }

    public string NewTitle { get; set; }
}

/// <summary>  Request to generate a shareable conversation link.</summary>
public class ShareCreateRequest
{
    /// <summary>  Gets or sets the optional message ID to branch the shared conversation from.</summary>
    public int? MessageId { get; set; }
}

/// <summary> Thread with metadata for display in history list.</summary>
public class ThreadHistoryDTO
{
    private int _threadId;
    private string _title;
    private System.DateTime _lastUpdated;
    /// <summary>
    /// Null when the listing was not produced by a search. MatchSource is only meaningful alongside
    /// a snippet.
    /// </summary>
    private string _matchSnippet;
    private string _matchSource;

    /// <summary> Gets or sets the unique thread identifier.</summary>
    public int ThreadId
    {
        get => _threadId;
        set => _threadId = value;
    }

    /// <summary> Gets or sets the thread title (display name).</summary>
    public string Title
    {
        get => _title;
        set => _title = value;
    }

    /// <summary> Gets or sets when the thread was last updated.</summary>
    public System.DateTime LastUpdated
    {
        get => _lastUpdated;
        set => _lastUpdated = value;
    }

    /// <summary> Gets or sets a snippet of text that matched the search term (if any).</summary>
    public string MatchSnippet
    {
        get => _matchSnippet;
        set => _matchSnippet = value;
    }

    /// <summary> Gets or sets the source of the match.</summary>
    public string MatchSource
    {
        get => _matchSource;
        set => _matchSource = value;
    }
}

/// <summary>  Paginated thread history response.</summary>
public class PaginatedThreadHistory
{
    /// <summary>
    /// May be null when deserialized from a response without items. Treat it as an empty page.
    /// </summary>
    private List<ThreadHistoryDTO> _items;
    /// <summary>
    /// True means another page may be requested. When false, Items is the last page and may be
    /// empty.
    /// </summary>
    private bool _hasMore;

    /// <summary> Gets or sets the threads for the current page.</summary>
    public List<ThreadHistoryDTO> Items
    {
        get => _items;
        set => _items = value;
    }

    /// <summary> Gets or sets whether there are more results available beyond this page.</summary>
    public bool HasMore
    {
        get => _hasMore;
        set => _hasMore = value;
    }
}

/// <summary>  Response from voice transcription endpoint.</summary>
public class TranscriptionResponse
{
    /// <summary>
    /// When false, use ErrorMessage. Text and Language may be null.
    /// </summary>
    private bool _success;
    private string _text;
    private string _language;
    /// <summary>
    /// Null when no duration was reported. Zero would be a real zero-length clip, so do not
    /// substitute it.
    /// </summary>
    private double? _duration;
    private string _errorMessage;
    /// <summary>
    /// Same rule as uploads: null or empty both mean no badges earned.
    /// </summary>
    private List<BadgeEarnedResult> _newBadges;

    /// <summary>  Gets or sets whether the transcription was successful.</summary>
    public bool Success
    {
        get => _success;
        set => _success = value;
    }

    /// <summary>  Gets or sets the transcribed text.</summary>
    public string Text
    {
        get => _text;
        set => _text = value;
    }

    /// <summary>  Gets or sets the detected language code.</summary>
    public string Language
    {
        get => _language;
        set => _language = value;
    }

    /// <summary>  Gets or sets the audio duration in seconds.</summary>
    public double? Duration
    {
        get => _duration;
        set => _duration = value;
    }

    /// <summary>  Gets or sets the error message if transcription failed.</summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        set => _errorMessage = value;
    }

    /// <summary>  Gets or sets the list of new badges earned from this transcription (if any).</summary>
    public List<BadgeEarnedResult> NewBadges
    {
        get => _newBadges;
        set => _newBadges = value;
    }
}

/// <summary> Request to transform user input with a text assist mode.</summary>
public class TransformRequest
{
    /// <summary>
    /// Carries only the mode string. The text to transform is not part of this type.
    /// </summary>
    private string _mode;

    /// <summary> Gets or sets the assist mode.</summary>
    public string Mode
    {
        get => _mode;
        set => _mode = value;
    }
}

/// <summary> Response from one-shot text transformation.</summary>
public class TransformResponse
{
    private string _mode;
    private string _text;
    /// <summary>
    /// True means the text was returned from a cache rather than freshly generated, so identical
    /// requests may return identical output.
    /// </summary>
    private bool _cached;

    /// <summary> Gets or sets the applied assist mode.</summary>
    public string Mode
    {
        get => _mode;
        set => _mode = value;
    }

    /// <summary> Gets or sets transformed text output.</summary>
    public string Text
    {
        get => _text;
        set => _text = value;
    }

    /// <summary> Gets or sets whether this response came from cache.</summary>
    public bool Cached
    {
        get => _cached;
        set => _cached = value;
    }
}
