/*
 * Holds summary counts and names for one group license, as plain settable properties.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class GroupLicenseStatsDTO
    {
        public int TotalUsers { get; set; }
        public int TotalSeats { get; set; }
        public int ActiveUsersLast30Days { get; set; }
        public int TotalQuestionsAsked { get; set; }
        /// <summary>
        /// ActiveCode is nullable, so a license may have no active code.
        /// </summary>
        public string? ActiveCode { get; set; }
        public string OrganizationName { get; set; } = null!;
    }
}
