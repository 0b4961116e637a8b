using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// Represents a group subscription license that can be claimed by multiple users
    /// via shared claim codes. Each license has a set number of seats.
    /// </summary>
    public class GroupLicense
    {
        /// <summary>
        /// Seats hold no capacity check here; TotalSeats is only a number that claim logic has to
        /// compare with Seats.Count.
        /// </summary>
        [Key]
        public int GroupLicenseId { get; set; }

        [Required]
        public string AdminUserId { get; set; } = string.Empty;

        [MaxLength(200)]
        public string? OrganizationName { get; set; }

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Not tied to the Seats collection; zero is allowed by the model.
        /// </summary>
        public int TotalSeats { get; set; }

        /// <summary>
        /// Whether the license is managed manually.
        /// </summary>
        public bool IsManuallyManaged { get; set; }

        /// <summary>
        /// Optional expiration date for the license. Null means no expiration.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Set from the C# clock when the object is created, not by a database default.
        /// </summary>
        public DateTime DateCreated { get; set; } = DateTime.UtcNow;

        // Navigation properties
        [ForeignKey(nameof(AdminUserId))]
        public ApplicationUser? AdminUser { get; set; }

        /// <summary>
        /// Initialised to empty lists so code can add codes or seats without a null check.
        /// </summary>
        public ICollection<GroupLicenseCode> Codes { get; set; } = new List<GroupLicenseCode>();

        public ICollection<GroupLicenseSeat> Seats { get; set; } = new List<GroupLicenseSeat>();
    }
}
