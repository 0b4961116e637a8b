/*
 * Counts of sent and failed invites, with the failed addresses listed.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class SendEmailInvitesResponse
    {
        public int TotalSent { get; set; }
        public int TotalFailed { get; set; }
        /// <summary>
        /// FailedEmails starts null, not empty.
        /// </summary>
        public List<string> FailedEmails { get; set; } = null!;
    }
}
