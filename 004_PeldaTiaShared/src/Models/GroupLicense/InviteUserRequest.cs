/*
 * Request naming one email address to invite, with optional first and last names.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class InviteUserRequest
    {
        public string Email { get; set; } = null!;
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
    }
}
