/*
 * Result of redeeming a code: a success flag, plus an optional organization name and error
 * message.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class RedeemCodeResponse
    {
        public bool Success { get; set; }
        public string? OrganizationName { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
