/*
 * Request naming, by its string id, the one user to remove.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class RemoveUserRequest
    {
        public string UserId { get; set; } = null!;
    }
}
