using System;
using System.ComponentModel.DataAnnotations;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// Durable refresh token record for rotation, expiry, and revocation.
    /// </summary>
    public class RefreshToken
    {
        /// <summary>
        /// Rotation links an old token to its successor through ReplacedByRefreshTokenId, which has
        /// no configured relationship.
        /// </summary>
        public int Id { get; set; }
        public required string Token { get; set; }
        public required string UserId { get; set; }
        public required string AppType { get; set; }
        public DateTime ExpiryDate { get; set; }
        public bool IsRevoked { get; set; }
        public int? ReplacedByRefreshTokenId { get; set; }
        public DateTime? RevokedAt { get; set; }

        /// <summary>
        /// Concurrency token.
        /// </summary>
        [Timestamp]
        public byte[]? RowVersion { get; set; }
    }
}
