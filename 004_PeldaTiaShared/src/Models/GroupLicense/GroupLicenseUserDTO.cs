/*
 * Holds one user's row in a group license listing, with activity and grant data.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class GroupLicenseUserDTO
    {
        public string UserId { get; set; } = null!;
        public string Email { get; set; } = null!;
        public string? FullName { get; set; }
        /// <summary>
        /// LastActivityDate is nullable, unlike DateGranted, so a user may have no activity.
        /// </summary>
        public DateTime? LastActivityDate { get; set; }
        public int QuestionCount { get; set; }
        public DateTime DateGranted { get; set; }
    }
}
