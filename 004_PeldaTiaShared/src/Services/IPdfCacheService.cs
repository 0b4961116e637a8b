/*
 * Declares an async cache of PDF bytes keyed by resource version id, with a nullable byte lookup,
 * size queries, bulk clearing, size-capped eviction and a metadata listing.
 */
using PeldaTia.Shared.Models.Cache;

namespace PeldaTia.Shared.Services
{
    public interface IPdfCacheService
    {
        Task<byte[]?> GetCachedPdfAsync(int resourceVersionId);
        Task CachePdfAsync(int resourceVersionId, int resourceId, int versionNumber, byte[] pdfBytes, string? title = null);
        Task<bool> IsCachedAsync(int resourceVersionId);
        Task ClearCacheAsync();
        Task<long> GetCacheSizeAsync();
        /// <summary>
        /// The cap is in megabytes and is 500 unless given.
        /// </summary>
        Task EvictOldEntriesAsync(int maxSizeMB = 500);
        Task<List<PdfCacheMetadata>> GetAllCachedPdfsAsync();
        Task RemoveCachedPdfAsync(int resourceVersionId);
    }
}
