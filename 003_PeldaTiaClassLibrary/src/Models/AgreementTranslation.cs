/*
 * Holds one language's title and content for an agreement, joined by AgreementId and navigating
 * back to the parent Agreement.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class AgreementTranslation
{
    public int AgreementTranslationId { get; set; }

    public int AgreementId { get; set; }

    public string LanguageCode { get; set; } = null!;

    public string Title { get; set; } = null!;

    public string Content { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    public virtual Agreement Agreement { get; set; } = null!;
}
