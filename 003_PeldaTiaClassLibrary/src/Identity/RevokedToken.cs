using System;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// Persistent record of a revoked refresh token.
    /// </summary>
    public class RevokedToken
    {
        /// <summary>
        /// No index is configured on Token, so lookups scan the table.
        /// </summary>
        public int Id { get; set; }
        public required string Token { get; set; }
        public DateTime RevokedAt { get; set; }
    }
}
