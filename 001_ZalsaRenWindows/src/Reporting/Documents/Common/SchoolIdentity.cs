/*
 * Holds everything about the school that documents print: text fields for names, contacts and
 * registration, images for the logo, emblem, signature and stamp, and nested objects for the bank
 * account, the government heading and the letterhead options. The nested objects start as fresh
 * instances and Level starts as "Secondary", so a newly built identity has no null sub-objects to
 * guard against. WithSigning is the only behaviour: it makes a variant with a different signatory
 * and shares the rest of the identity.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Common;

using System.ComponentModel;
using System.Linq;

using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.IdCards;

/// <summary>The school's identity as printed: name, emblem, address and contacts.</summary>
/// <remarks>A record of scalars and images.</remarks>
public sealed class SchoolIdentity
{
    /// <summary>The school's name.</summary>
    [DisplayName("School name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>The name in French, where the letterhead is bilingual.</summary>
    /// <remarks>Empty on a monolingual school, which uses <see cref="Name"/> in both columns.</remarks>
    [DisplayName("School name in French")]
    [Description("Used on bilingual documents; blank means the main name is used for both languages.")]
    public string? NameFr { get; set; }

    /// <summary>A shorter form for tight spaces.</summary>
    [DisplayName("Short name")]
    public string? ShortName { get; set; }

    /// <summary>The motto, printed under the name.</summary>
    public string? Motto { get; set; }

    /// <summary>The street address.</summary>
    public string? Address { get; set; }

    /// <summary>The postal box.</summary>
    [DisplayName("PO box")]
    public string? PostalBox { get; set; }

    /// <summary>Telephone numbers.</summary>
    public string? Phone { get; set; }

    /// <summary>The public contact email.</summary>
    public string? Email { get; set; }

    /// <summary>The website.</summary>
    public string? Website { get; set; }

    /// <summary>The bank details as free text.</summary>
    [DisplayName("Bank details")]
    public string? BankDetails { get; set; }

    /// <summary>The registration or authorisation number from the ministry.</summary>
    [DisplayName("Registration number")]
    public string? RegistrationNumber { get; set; }

    /// <summary>The fiscal taxpayer number.</summary>
    [DisplayName("Tax code")]
    public string? TaxCode { get; set; }

    /// <summary>The logo, or unset.</summary>
    public ReportImage? Logo { get; set; }

    /// <summary>The right-hand emblem: used where a national emblem must flank the school's badge.</summary>
    [DisplayName("Second emblem")]
    public ReportImage? Emblem { get; set; }

    /// <summary>The signatory's signature.</summary>
    [DisplayName("Signature")]
    public ReportImage? Signature { get; set; }

    /// <summary>The signatory's name, printed with the signature.</summary>
    [DisplayName("Signatory name")]
    public string? SignatoryName { get; set; }

    /// <summary>The signatory's title.</summary>
    [DisplayName("Signatory title")]
    public string? SignatoryTitle { get; set; }

    /// <summary>The school's stamp.</summary>
    [DisplayName("School stamp")]
    public ReportImage? Stamp { get; set; }

    /// <summary>The bank account the school is paid into.</summary>
    [DisplayName("Bank account")]
    public SchoolBankAccount Bank { get; set; } = new();

    /// <summary>The government heading, which differs from level to level.</summary>
    [DisplayName("Government heading")]
    public GovernmentBlock Government { get; set; } = new();

    /// <summary>"Primary" or "Secondary", which fixes the heading's wording.</summary>
    public string Level { get; set; } = "Secondary";

    /// <summary>How the letterhead is printed.</summary>
    [DisplayName("Letterhead options")]
    public LetterheadOptions Letterhead { get; set; } = new();

    /// <summary>A copy carrying this signatory, leaving this identity untouched.</summary>
    public SchoolIdentity WithSigning(ReportImage? signature, string? signatoryName, string? signatoryTitle, ReportImage? stamp)
    {
        // MemberwiseClone makes a shallow copy. The copy and this identity share the same Bank,
        // Government and Letterhead objects and the same images, so changing
        // copy.Government.RegionalDelegationEn also changes it here. Only the fields reassigned
        // below become independent.
        SchoolIdentity copy = (SchoolIdentity)MemberwiseClone();
        // The four signing fields are reassigned, not edited, so this identity keeps its own
        // values. Passing null clears that field on the copy only: a stamp of null gives a copy
        // with no stamp while this identity keeps its stamp.
        copy.Signature = signature;
        copy.SignatoryName = signatoryName;
        copy.SignatoryTitle = signatoryTitle;
        copy.Stamp = stamp;
        return copy;
    }
}
