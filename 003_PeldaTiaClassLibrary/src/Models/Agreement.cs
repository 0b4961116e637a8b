/*
 * Holds one agreement record with an optional title and content, its effective date and a required
 * flag, plus empty-starting collections of its translations and the per-user agreement rows that
 * reference it.
 */
using System;
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class Agreement
{
    public int AgreementId { get; set; }

    public string? Title { get; set; }

    public DateTime EffectiveDate { get; set; }

    public bool IsRequired { get; set; }

    public string? Content { get; set; }

    public int AgreementTypeId { get; set; }

    public virtual ICollection<AgreementTranslation> AgreementTranslations { get; set; } = new List<AgreementTranslation>();

    public virtual ICollection<UserAgreement> UserAgreements { get; set; } = new List<UserAgreement>();
}
