/*
 * Holds the English and French lines of the government heading and supplies the default heading
 * for a school level. For picks the ministry from the level, fills in the fixed country and motto,
 * and leaves both delegations null. Every field is optional. IsEmpty reports whether the block
 * lacks both its country and its ministry in either language.
 */
using System.ComponentModel;

namespace ZalsaRen.Windows.Reporting.Documents.Common;

/// <summary>
/// The government heading printed on a school's documents, in English and French:
/// the country, the national motto, the ministry and its delegations.
/// </summary>
public sealed class GovernmentBlock
{
    public string? CountryEn { get; set; }

    public string? CountryFr { get; set; }

    [DisplayName("National motto")]
    public string? NationalMottoEn { get; set; }

    public string? NationalMottoFr { get; set; }

    public string? MinistryEn { get; set; }

    public string? MinistryFr { get; set; }

    [DisplayName("Regional delegation")]
    public string? RegionalDelegationEn { get; set; }

    public string? RegionalDelegationFr { get; set; }

    [DisplayName("Divisional delegation")]
    public string? DivisionalDelegationEn { get; set; }

    public string? DivisionalDelegationFr { get; set; }

    /// <summary>
    /// Only the country and ministry are checked, so a block holding just a motto or delegations
    /// still counts as empty. A block made by For is never empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(CountryEn) && string.IsNullOrWhiteSpace(CountryFr) &&
        string.IsNullOrWhiteSpace(MinistryEn) && string.IsNullOrWhiteSpace(MinistryFr);
}

/// <summary>
/// The default government heading for schools in the Republic of Cameroon.
/// </summary>
public static class GovernmentBlockDefaults
{
    /// <summary>
    /// These values are the same for every level; only the ministry varies.
    /// </summary>
    public const string CountryEn = "REPUBLIC OF CAMEROON";
    public const string CountryFr = "RÉPUBLIQUE DU CAMEROUN";
    public const string MottoEn = "Peace – Work – Fatherland";
    public const string MottoFr = "Paix – Travail – Patrie";

    /// <summary>The defaults for a level of education – a primary and a secondary school
    /// answer to different ministries, so one set cannot serve both.</summary>
    public static GovernmentBlock For(string schoolLevel)
    {
        // Any level other than primary or university falls back to the secondary ministry.
        var (ministryEn, ministryFr) = (schoolLevel ?? "Secondary").Trim().ToLowerInvariant() switch
        {
            "primary" => ("MINISTRY OF BASIC EDUCATION", "MINISTÈRE DE L'ÉDUCATION DE BASE"),
            "university" => ("MINISTRY OF HIGHER EDUCATION", "MINISTÈRE DE L'ENSEIGNEMENT SUPÉRIEUR"),
            _ => ("MINISTRY OF SECONDARY EDUCATION", "MINISTÈRE DES ENSEIGNEMENTS SECONDAIRES"),
        };

        // Example: " Primary " is trimmed and lower-cased to primary and gets the basic-education
        // ministry, while a null level is treated as Secondary.
        return new GovernmentBlock
        {
            CountryEn = CountryEn, CountryFr = CountryFr,
            NationalMottoEn = MottoEn, NationalMottoFr = MottoFr,
            MinistryEn = ministryEn, MinistryFr = ministryFr,
        };
    }
}
