/*
 * Request holding a single code string to redeem, with no checks of its own.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class RedeemCodeRequest
    {
        public string Code { get; set; } = null!;
    }
}
