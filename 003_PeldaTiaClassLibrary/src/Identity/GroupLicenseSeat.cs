using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// An instance of a user claiming a seat on a <see cref="GroupLicense"/>.
    /// </summary>
    public class GroupLicenseSeat
    {
        [Key]
        public int GroupLicenseSeatId { get; set; }

        public int GroupLicenseId { get; set; }

        [Required]
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// Set from the C# clock when the seat object is built.
        /// </summary>
        public DateTime DateClaimed { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Link to the code used to claim this seat, if any.
        /// </summary>
        public int? ClaimedViaCodeId { get; set; }

        // Navigation properties
        [ForeignKey(nameof(GroupLicenseId))]
        public GroupLicense? GroupLicense { get; set; }

        [ForeignKey(nameof(UserId))]
        public ApplicationUser? User { get; set; }

        /// <summary>
        /// No delete rule is configured for this link in the context, so EF's default for an
        /// optional key applies.
        /// </summary>
        [ForeignKey(nameof(ClaimedViaCodeId))]
        public GroupLicenseCode? ClaimedViaCode { get; set; }
    }
}
