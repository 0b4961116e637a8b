using System.Runtime.CompilerServices;
using PeldaTia.Shared.Models.Cache;

namespace PeldaTia.Shared.Services
{
    public interface IPdfCacheService
    {
        /// <summary>
        /// Returns null when the version is not cached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] Task<byte[]?> GetCachedPdfAsync(int resourceVersionId);
        /// <summary>
        /// Entries are keyed by resourceVersionId; resourceId, versionNumber and title are kept as
        /// metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] Task CachePdfAsync(int resourceVersionId, int resourceId, int versionNumber, byte[] pdfBytes, string? title = null);
        [MethodImpl(MethodImplOptions.NoInlining)] Task<bool> IsCachedAsync(int resourceVersionId);
        [MethodImpl(MethodImplOptions.NoInlining)] Task ClearCacheAsync();
        /// <summary>
        /// Reports a size in bytes, while EvictOldEntriesAsync takes its limit in megabytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] Task<long> GetCacheSizeAsync();
        /// <summary>
        /// With the default, 500 MB is 524,288,000 bytes if a megabyte means 1,048,576 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] Task EvictOldEntriesAsync(int maxSizeMB = 500);
        [MethodImpl(MethodImplOptions.NoInlining)] Task<List<PdfCacheMetadata>> GetAllCachedPdfsAsync();
        [MethodImpl(MethodImplOptions.NoInlining)] Task RemoveCachedPdfAsync(int resourceVersionId);
    }
}
