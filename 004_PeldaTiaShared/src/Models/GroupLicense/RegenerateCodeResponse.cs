/*
 * Result of regenerating a code: a success flag, plus an optional new code and error message.
 */
namespace PeldaTia.Shared.Models.GroupLicense
{
    public class RegenerateCodeResponse
    {
        public bool Success { get; set; }
        public string? NewCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
