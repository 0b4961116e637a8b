namespace PeldaTia.Shared.Models.GroupLicense
{
    /// <summary>
    /// New display name for the organisation.
    /// </summary>
    public class UpdateOrganizationNameRequest
    {
        public string OrganizationName { get; set; } = null!;
    }
}
