namespace PeldaTia.Shared.Models.Agreement;

/// <summary>
/// An agreement the user must accept; DateAgreed is null until accepted. HtmlContent is HTML.
/// </summary>
public class AgreementDTO
{
    public int? AgreementId { get; set; }
    public string? Title { get; set; }
    public DateTime? EffectiveDate { get; set; }
    public DateTime? DateAgreed { get; set; }
    public string? HtmlContent { get; set; }
}
