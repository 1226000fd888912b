/*
 * Stores Settings-page choices per report type code: the design list and the selected design, the
 * signing choice, and the letterhead. Each getter has a setter keyed by the same code. Repository
 * calls must run on the UI thread.
 */
using ZalsaRen.Windows.Models.Reports;
using ZalsaRen.Windows.Reporting.Hosting;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Orchestrates the report-designer UI: which report types and designs exist,
/// which design is effective for the current school, and the per-school
/// design preference.
/// Reads and writes what the user saved on the Settings page. Repository
/// access needs the UI thread.
/// </summary>
public interface IReportDesignService
{
    /// <summary>All report types.</summary>
    /// <summary>Every printable report, in the page's own order.</summary>
    Task<IReadOnlyList<ReportTypeInfo>> GetReportTypesAsync();

    /// <summary>All designs for a report type (by catalog Code); empty when none.</summary>
    Task<IReadOnlyList<ReportDesignInfo>> GetDesignsAsync(string reportTypeCode);

    /// <summary>
    /// Effective design: the current school's preference if one is stored,
    /// else the type's default design, else its first; throws if no designs exist.
    /// </summary>
    /// <summary>The selected design.</summary>
    Task<ReportDesignInfo> GetSelectedDesignAsync(string reportTypeCode);

    /// <summary>Persist the current school's preferred design for a report type.</summary>
    /// <remarks>
    /// Selects a design by its numeric id, whereas reads go by report type code.
    /// </remarks>
    Task SetSelectedDesignAsync(string reportTypeCode, long designId);

    /// <summary>
    /// The current school's signing choice for a report type: the chosen
    /// signatory (teacher id) or null for the school's report principal, and
    /// whether the electronic stamp is shown. An absent preference yields
    /// (null, false) — default signer, no stamp.
    /// </summary>
    /// <summary>The persisted signing choice, defaults for no row.</summary>
    Task<ReportSigningChoice> GetSigningAsync(string reportTypeCode);

    /// <summary>
    /// Persist the signing choice for a report type. Preserves the
    /// currently effective design; signatoryId null means the school's
    /// report principal.
    /// The signatory is optional, and showStamp is stored with it as one choice.
    /// </summary>
    Task SetSigningAsync(string reportTypeCode, long? signatoryId, bool showStamp);

    /// <summary>
    /// The current school's letterhead for a report type: its stored
    /// choice, or the catalogued default when none is stored.
    /// The letterhead chosen for this report.
    /// </summary>
    Task<LetterheadDesign> GetLetterheadAsync(string reportTypeCode);

    /// <summary>
    /// Persist the letterhead choice for a report type. Preserves the
    /// currently effective design; the code stored is the one the catalogue
    /// resolves the given code to.
    /// Stores the letterhead by its code for this report type.
    /// </summary>
    Task SetLetterheadAsync(string reportTypeCode, string letterheadCode);
}

/// <summary>A report's printing choice: who signs and whether the electronic stamp shows.</summary>
/// <param name="SignatoryId">Teacher id of the chosen signer, or null for the school's report principal.</param>
/// <param name="ShowStamp">Whether the school's electronic stamp is printed next to the signature.</param>
public sealed record ReportSigningChoice(long? SignatoryId, bool ShowStamp);
