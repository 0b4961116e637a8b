/*
 * Stores PDF bytes encrypted on disk under the app cache directory, with a SQLite table keyed by
 * resource version id that records each file's path, encrypted size and last access time. Every
 * public method except the constructor first awaits EnsureInitializedAsync, which loads or creates
 * the encryption key and creates the table once. Database work then runs on a thread-pool task
 * while _dbLock is held, and each call opens its own connection. Reads refresh LastAccessed and
 * drop rows whose file has vanished. Writes encrypt, write the file, upsert the row and start a
 * background least-recently-used eviction down to 500 MB.
 */
using System.Security.Cryptography;
using PeldaTia.Shared.Models.Cache;
using PeldaTia.Shared.Services;
using PeldaTia.Shared.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using SQLite;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// Encrypted file-based PDF cache with SQLite metadata tracking
/// </summary>
public class PdfCacheService : IPdfCacheService
{
    /// <summary>
    /// Root folder; it holds the index database, the encrypted subfolder and the fallback key file.
    /// </summary>
    private readonly string _cacheDirectory;
    private readonly string _encryptedDirectory;
    private readonly string _databasePath;
    /// <summary>
    /// Null until initialization succeeds; encrypt and decrypt calls use it with the null-forgiving
    /// operator, so they must run only after EnsureInitializedAsync.
    /// </summary>
    private string? _encryptionKey;
    /// <summary>
    /// Set only after both key and database setup succeed, so a failed initialization is tried
    /// again on the next call.
    /// </summary>
    private bool _isInitialized;

    private const string ENCRYPTION_KEY_NAME = "PdfCache_EncryptionKey";
    /// <summary>
    /// Limit passed to eviction after each write: 500 MB is 524,288,000 bytes.
    /// </summary>
    private const int DEFAULT_MAX_CACHE_SIZE_MB = 500;

    // Handle cross-platform concurrent DB access
    private readonly SemaphoreSlim _dbLock = new(1, 1);
    /// <summary>
    /// Kept apart from _dbLock because initialization takes _dbLock inside InitializeDatabaseAsync;
    /// SemaphoreSlim is not reentrant, so sharing one lock would deadlock.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    /// <summary>
    /// Only builds paths and creates folders; no key or database work happens until the first cache
    /// call.
    /// </summary>
    public PdfCacheService()
    {
        _cacheDirectory = Path.Combine(FileSystem.CacheDirectory, "pdf-cache");
        _encryptedDirectory = Path.Combine(_cacheDirectory, "encrypted");
        _databasePath = Path.Combine(_cacheDirectory, "cache-index.db");

        // Create cache directories
        Directory.CreateDirectory(_cacheDirectory);
        Directory.CreateDirectory(_encryptedDirectory);
    }

    private async Task EnsureInitializedAsync()
    {
        if (_isInitialized) return;

        await _initLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another caller may have finished initialization
            // while this one waited.
            if (_isInitialized) return;

            System.Console.WriteLine("[PdfCache] Initializing PDF cache service...");

            // Get or create encryption key
            _encryptionKey = await GetOrCreateEncryptionKeyAsync().ConfigureAwait(false);
            System.Console.WriteLine("[PdfCache] Encryption key ready");

            // Initialize database
            await InitializeDatabaseAsync().ConfigureAwait(false);
            System.Console.WriteLine($"[PdfCache] Database initialized at {_databasePath}");

            _isInitialized = true;
            System.Console.WriteLine("[PdfCache] Service initialized successfully");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PdfCache] Initialization failed: {ex.Message}");
            // Rethrown so the caller sees the failure; _isInitialized stays false.
            throw;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// An empty stored key counts as missing; then the fallback key file is used if an earlier
    /// start wrote one, else a new key is generated, which makes files encrypted under any earlier
    /// key unreadable.
    /// </summary>
    private async Task<string> GetOrCreateEncryptionKeyAsync()
    {
        // Any SecureStorage exception is swallowed so platforms without it fall through to the key
        // file.
        try
        {
            // Try to retrieve existing key from SecureStorage
            var existingKey = await SecureStorage.GetAsync(ENCRYPTION_KEY_NAME).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(existingKey))
            {
                return existingKey;
            }
        }
        catch { /* SecureStorage might not be available */ }

        // The key an earlier start stored in the hidden file because SecureStorage failed
        var fallbackKeyFile = Path.Combine(_cacheDirectory, ".cache-key");
        if (File.Exists(fallbackKeyFile))
        {
            return await File.ReadAllTextAsync(fallbackKeyFile).ConfigureAwait(false);
        }

        // Generate new encryption key
        var newKey = EncryptionHelper.GenerateKey();

        // The key is written to the file only if SecureStorage throws, so a new key ends up in one
        // place.
        try
        {
            await SecureStorage.SetAsync(ENCRYPTION_KEY_NAME, newKey).ConfigureAwait(false);
        }
        catch
        {
            // Fallback: Store in hidden file in cache directory
            var keyFile = Path.Combine(_cacheDirectory, ".cache-key");
            await File.WriteAllTextAsync(keyFile, newKey).ConfigureAwait(false);
        }

        return newKey;
    }

    /// <summary>
    /// CreateTable makes the PdfCacheMetadata table named by the entity's Table attribute, and the
    /// indexes use IF NOT EXISTS, so running this on every start is harmless.
    /// </summary>
    private async Task InitializeDatabaseAsync()
    {
        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Use Task.Run to avoid blocking the caller
            await Task.Run(() =>
            {
                using var db = new SQLiteConnection(_databasePath);
                db.CreateTable<PdfCacheEntity>();

                // Create indexes for better performance
                db.Execute("CREATE INDEX IF NOT EXISTS IX_CachedPdf_ResourceVersionId ON PdfCacheMetadata(ResourceVersionId)");
                db.Execute("CREATE INDEX IF NOT EXISTS IX_CachedPdf_ResourceId ON PdfCacheMetadata(ResourceId)");
                db.Execute("CREATE INDEX IF NOT EXISTS IX_CachedPdf_LastAccessed ON PdfCacheMetadata(LastAccessed)");
            }).ConfigureAwait(false);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Returns null on a missing row, a missing file, or any read or decrypt error.
    /// </summary>
    public async Task<byte[]?> GetCachedPdfAsync(int resourceVersionId)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        PdfCacheEntity? metadata;
        string? filePath;

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            (metadata, filePath) = await Task.Run(() =>
            {
                using var db = new SQLiteConnection(_databasePath);
                var entry = db.Table<PdfCacheEntity>().FirstOrDefault(x => x.ResourceVersionId == resourceVersionId);
                if (entry == null) return ((PdfCacheEntity?, string?))(null, null);

                var path = entry.FilePath;
                // A row whose file is gone is deleted, so later size sums and IsCachedAsync calls
                // no longer count it.
                if (!File.Exists(path))
                {
                    db.Delete<PdfCacheEntity>(resourceVersionId);
                    return ((PdfCacheEntity?, string?))(null, null);
                }

                // Refreshing LastAccessed moves this entry to the back of the eviction order,
                // which is ascending by LastAccessed.
                entry.LastAccessed = DateTime.UtcNow;
                db.Update(entry);
                return ((PdfCacheEntity?, string?))(entry, path);
            }).ConfigureAwait(false);

            if (metadata == null || filePath == null) return null;
        }
        finally
        {
            _dbLock.Release();
        }

        // File I/O and decryption run after the lock is released so they do not block other cache
        // calls; if eviction or removal deletes the file in between, the read throws and the catch
        // returns null.
        try
        {
            // Read and decrypt file outside of the lock
            var encryptedBytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
            var decryptedBytes = await Task.Run(() => 
                EncryptionHelper.Decrypt(encryptedBytes, _encryptionKey!)).ConfigureAwait(false);

            System.Console.WriteLine($"[PdfCache] Cache HIT for ResourceVersionId {resourceVersionId}");
            return decryptedBytes;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PdfCache] Error reading cache for ResourceVersionId {resourceVersionId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Encryption and the file write run before the try, so their exceptions reach the caller; only
    /// database failures are logged and make the new file be deleted.
    /// </summary>
    public async Task CachePdfAsync(int resourceVersionId, int resourceId, int versionNumber, byte[] pdfBytes, string? title = null)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        var encryptedBytes = await Task.Run(() => 
            EncryptionHelper.Encrypt(pdfBytes, _encryptionKey!)).ConfigureAwait(false);

        // Generate encrypted file path
        var fileName = $"rv{resourceVersionId}_r{resourceId}_v{versionNumber}.enc";
        var filePath = Path.Combine(_encryptedDirectory, fileName);

        // FileSize below is the encrypted length, so the size limit counts bytes on disk rather
        // than PDF bytes.
        await File.WriteAllBytesAsync(filePath, encryptedBytes).ConfigureAwait(false);

        // Save metadata to database
        var metadata = new PdfCacheEntity
        {
            ResourceVersionId = resourceVersionId,
            ResourceId = resourceId,
            VersionNumber = versionNumber,
            FilePath = filePath,
            FileSize = encryptedBytes.Length,
            LastAccessed = DateTime.UtcNow,
            DateCached = DateTime.UtcNow,
            IsEncrypted = true,
            Title = title
        };

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                using var db = new SQLiteConnection(_databasePath);
                // Find looks up by the primary key ResourceVersionId.
                var existing = db.Find<PdfCacheEntity>(resourceVersionId);

                if (existing != null)
                {
                    // The old file is deleted only when its path differs, because the same path
                    // was just overwritten with the new bytes.
                    if (File.Exists(existing.FilePath) && existing.FilePath != filePath)
                    {
                        File.Delete(existing.FilePath);
                    }
                    db.Update(metadata);
                }
                else
                {
                    db.Insert(metadata);
                }

                System.Console.WriteLine($"[PdfCache] Cached ResourceVersionId {resourceVersionId} (Resource {resourceId} v{versionNumber})");
            }).ConfigureAwait(false);

            // Fire-and-forget; eviction waits on _dbLock, which the finally block releases, so it
            // runs after this write is recorded, and its exceptions are not observed here.
            _ = Task.Run(async () => await EvictOldEntriesAsync(DEFAULT_MAX_CACHE_SIZE_MB).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PdfCache] Error caching ResourceVersionId {resourceVersionId}: {ex.Message}");
            // Removes the just-written file so no file is left without a row; a failure to delete
            // is ignored.
            try { File.Delete(filePath); } catch { }
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// True only when both row and file exist; unlike GetCachedPdfAsync it neither removes stale
    /// rows nor updates LastAccessed.
    /// </summary>
    public async Task<bool> IsCachedAsync(int resourceVersionId)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                using var db = new SQLiteConnection(_databasePath);
                var metadata = db.Table<PdfCacheEntity>().FirstOrDefault(x => x.ResourceVersionId == resourceVersionId);
                return metadata != null && File.Exists(metadata.FilePath);
            }).ConfigureAwait(false);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Deletes every file in the encrypted folder, including files with no row, then every row; the
    /// key stays in place.
    /// </summary>
    public async Task ClearCacheAsync()
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                // Delete all cached files
                if (Directory.Exists(_encryptedDirectory))
                {
                    foreach (var file in Directory.GetFiles(_encryptedDirectory))
                    {
                        File.Delete(file);
                    }
                }

                // Clear database
                using var db = new SQLiteConnection(_databasePath);
                db.DeleteAll<PdfCacheEntity>();

                System.Console.WriteLine("[PdfCache] Cache cleared");
            }).ConfigureAwait(false);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Sums the recorded encrypted sizes from the rows rather than scanning the disk; an empty
    /// table gives 0.
    /// </summary>
    public async Task<long> GetCacheSizeAsync()
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                using var db = new SQLiteConnection(_databasePath);
                return db.Table<PdfCacheEntity>().Sum(x => x.FileSize);
            }).ConfigureAwait(false);
        }
        finally
        {
            _dbLock.Release();
        }

    }

    /// <summary>
    /// Example with the 500 MB limit: a 560 MB total whose oldest entries are 40 MB and 30 MB drops
    /// to 520 MB and then 490 MB, so two entries are evicted.
    /// </summary>
    public async Task EvictOldEntriesAsync(int maxSizeMB = DEFAULT_MAX_CACHE_SIZE_MB)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                // The long literals keep the multiplication in 64-bit so large megabyte values do
                // not overflow int.
                var maxSizeBytes = maxSizeMB * 1024L * 1024L;

                using var db = new SQLiteConnection(_databasePath);
                var totalSize = db.Table<PdfCacheEntity>().Sum(x => x.FileSize);

                // At or under the limit nothing is read or deleted.
                if (totalSize <= maxSizeBytes) return;

                // Sort by least recently used
                var entriesByLru = db.Table<PdfCacheEntity>()
                    .OrderBy(x => x.LastAccessed)
                    .ToList();

                // The running remaining total, which drops by each evicted entry's size until it
                // fits.
                var remainingSize = totalSize;

                foreach (var entry in entriesByLru)
                {
                    // Checked before each deletion so eviction stops once the limit is met,
                    // leaving the more recently used entries.
                    if (remainingSize <= maxSizeBytes) break;

                    // Delete file
                    if (File.Exists(entry.FilePath))
                    {
                        File.Delete(entry.FilePath);
                    }

                    // Remove from database
                    db.Delete(entry);
                    remainingSize -= entry.FileSize;

                    System.Console.WriteLine($"[PdfCache] Evicted ResourceVersionId {entry.ResourceVersionId} (LRU)");
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Most recently used first, mapped to the shared DTO type.
    /// </summary>
    public async Task<List<PdfCacheMetadata>> GetAllCachedPdfsAsync()
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                using var db = new SQLiteConnection(_databasePath);
                var entities = db.Table<PdfCacheEntity>()
                    .OrderByDescending(x => x.LastAccessed)
                    .ToList();

                return entities.Select(e => e.ToDto()).ToList();
            }).ConfigureAwait(false);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Does nothing when no row exists for the id.
    /// </summary>
    public async Task RemoveCachedPdfAsync(int resourceVersionId)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        await _dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                using var db = new SQLiteConnection(_databasePath);
                var metadata = db.Find<PdfCacheEntity>(resourceVersionId);

                if (metadata != null)
                {
                    // Delete file
                    if (File.Exists(metadata.FilePath))
                    {
                        File.Delete(metadata.FilePath);
                    }

                    // Remove from database
                    db.Delete<PdfCacheEntity>(resourceVersionId);

                    System.Console.WriteLine($"[PdfCache] Removed ResourceVersionId {resourceVersionId}");
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            _dbLock.Release();
        }
    }
}

/// <summary>
/// SQLite entity for PDF cache metadata
/// </summary>
[Table("PdfCacheMetadata")]
internal sealed class PdfCacheEntity
{
    /// <summary>
    /// One row per resource version; Find and Delete by id depend on this key.
    /// </summary>
    [PrimaryKey]
    public int ResourceVersionId { get; set; }

    public int ResourceId { get; set; }

    public int VersionNumber { get; set; }

    /// <summary>
    /// Absolute path under the encrypted folder, as built in CachePdfAsync.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Encrypted length in bytes, which the size sum and eviction count.
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Stored as UTC; eviction orders on it ascending and the listing descending.
    /// </summary>
    public DateTime LastAccessed { get; set; }

    public DateTime DateCached { get; set; }

    public bool IsEncrypted { get; set; }

    public string? Title { get; set; }

    public PdfCacheMetadata ToDto() => new()
    {
        ResourceVersionId = ResourceVersionId,
        ResourceId = ResourceId,
        VersionNumber = VersionNumber,
        FilePath = FilePath,
        FileSize = FileSize,
        LastAccessed = LastAccessed,
        DateCached = DateCached,
        IsEncrypted = IsEncrypted,
        Title = Title
    };
}
