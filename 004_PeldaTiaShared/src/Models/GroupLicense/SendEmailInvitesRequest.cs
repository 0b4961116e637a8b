/*
 * Request listing email addresses to invite; EmailAddresses starts null and LanguageCode defaults
 * to "en".
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class SendEmailInvitesRequest
    {
        public List<string> EmailAddresses { get; set; } = null!;
        public string LanguageCode { get; set; } = "en";
    }
}
