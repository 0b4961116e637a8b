using System;

namespace PeldaTia.Shared.Models.Cache;

/// <summary>
/// Metadata about a cached PDF file.
/// </summary>
public class PdfCacheMetadata
{
    /// <summary>
    /// Identifies the specific stored version. ResourceId groups all versions of one resource, so
    /// several cache entries can share a ResourceId.
    /// </summary>
    private int _resourceVersionId;
    private int _resourceId;
    /// <summary>
    /// Shown to the user only. Cache lookups should key on ResourceVersionId, not this number.
    /// </summary>
    private int _versionNumber;
    private string _filePath;
    /// <summary>
    /// The size of the file on disk. If IsEncrypted is set it may differ from the original download
    /// size.
    /// </summary>
    private long _fileSize;
    /// <summary>
    /// Kind is not fixed by this type. Compare access times in one consistent kind when choosing
    /// entries to evict.
    /// </summary>
    private DateTime _lastAccessed;
    private DateTime _dateCached;
    private bool _isEncrypted;
    private string _title;

    /// <summary>
    /// Gets or sets the resource version ID.
    /// </summary>
    public int ResourceVersionId
    {
        get => _resourceVersionId;
        set => _resourceVersionId = value;
    }

    /// <summary>
    /// Gets or sets the resource ID.
    /// </summary>
    public int ResourceId
    {
        get => _resourceId;
        set => _resourceId = value;
    }

    /// <summary>
    /// Gets or sets the version number for display.
    /// </summary>
    public int VersionNumber
    {
        get => _versionNumber;
        set => _versionNumber = value;
    }

    /// <summary>
    /// Gets or sets the file path.
    /// </summary>
    public string FilePath
    {
        get => _filePath;
        set => _filePath = value;
    }

    /// <summary>
    /// Gets or sets the file size in bytes.
    /// </summary>
    public long FileSize
    {
        get => _fileSize;
        set => _fileSize = value;
    }

    /// <summary>
    /// Gets or sets the last access time.
    /// </summary>
    public DateTime LastAccessed
    {
        get => _lastAccessed;
        set => _lastAccessed = value;
    }

    /// <summary>
    /// Gets or sets when the file was cached.
    /// </summary>
    public DateTime DateCached
    {
        get => _dateCached;
        set => _dateCached = value;
    }

    /// <summary>
    /// Gets or sets whether the PDF is encrypted.
    /// </summary>
    public bool IsEncrypted
    {
        get => _isEncrypted;
        set => _isEncrypted = value;
    }

    /// <summary>
    /// Gets or sets the PDF title.
    /// </summary>
    public string Title
    {
        get => _title;
        set => _title = value;
    }
}
