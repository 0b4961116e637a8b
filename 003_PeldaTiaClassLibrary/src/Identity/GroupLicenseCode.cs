using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// A shared claim code that belongs to a <see cref="GroupLicense"/>. Users
    /// enter this code to claim a seat on the parent license.
    /// </summary>
    public class GroupLicenseCode
    {
        [Key]
        public int GroupLicenseCodeId { get; set; }

        /// <summary>
        /// Uniqueness across all licences comes from the index in ApplicationDbContext.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Code { get; set; } = string.Empty;

        public int GroupLicenseId { get; set; }

        /// <summary>
        /// Deactivating a code keeps the row, so seats that were claimed through it still point to
        /// it.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public DateTime DateCreated { get; set; } = DateTime.UtcNow;

        public DateTime? DateDeactivated { get; set; }

        // Navigation properties
        [ForeignKey(nameof(GroupLicenseId))]
        public GroupLicense? GroupLicense { get; set; }
    }
}
