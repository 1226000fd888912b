/*
 * The school details that reports print: names, bank, government heading, theme and
 * letterhead choices, and the emblem as Base64.
 */
namespace ZalsaRen.Library.Models
{
    /// <summary>
    /// Every text field is nullable, so a report must handle a blank value in each one.
    /// </summary>
    public class SchoolReportProfile
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public string? SchoolNameFr { get; set; }

        public string? ShortName { get; set; }

        public string? PostalBox { get; set; }

        public string? Website { get; set; }

        /// <summary>
        /// BankDetails is a single free-text field beside the split bank fields below; the class
        /// does not keep them in step.
        /// </summary>
        public string? BankDetails { get; set; }

        public string? BankName { get; set; }

        public string? BankBranch { get; set; }

        public string? BankAddress { get; set; }

        public string? BankAccountName { get; set; }

        public string? BankAccountNumber { get; set; }

        public string? BankSwift { get; set; }

        /// <summary>
        /// Country, motto, ministry and delegation texts come in En and Fr pairs, one of each pair
        /// per heading language.
        /// </summary>
        public string? CountryEn { get; set; }

        public string? CountryFr { get; set; }

        public string? NationalMottoEn { get; set; }

        public string? NationalMottoFr { get; set; }

        public string? MinistryEn { get; set; }

        public string? MinistryFr { get; set; }

        public string? RegionalDelegationEn { get; set; }

        public string? RegionalDelegationFr { get; set; }

        public string? DivisionalDelegationEn { get; set; }

        public string? DivisionalDelegationFr { get; set; }

        /// <summary>
        /// Theme colours and fonts are plain strings, with no format check here.
        /// </summary>
        public string? ThemePrimary { get; set; }

        public string? ThemeAccent { get; set; }

        public string? HeadingFont { get; set; }

        public string? BodyFont { get; set; }

        /// <summary>
        /// The four letterhead flags default to false, so a new profile shows none of these parts
        /// until they are set.
        /// </summary>
        public bool LetterheadShowMotto { get; set; }

        public bool LetterheadShowContacts { get; set; }

        public bool LetterheadShowRegistration { get; set; }

        public bool LetterheadShowDelegations { get; set; }

        /// <summary>
        /// Holds the emblem as Base64 text, not a path or address; a reader must decode it to bytes
        /// before drawing it.
        /// </summary>
        public string? EmblemImage { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public DateTime? DeletedAt { get; set; }

        public int RowVersion { get; set; }
    }
}
