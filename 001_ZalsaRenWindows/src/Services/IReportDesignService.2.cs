/*
 * Stores Settings-page choices per report type code: the design list and the selected design, the
 * signing choice, and the letterhead. Each getter has a setter keyed by the same code. Repository
 * calls must run on the UI thread.
 */
using ZalsaRen.Windows.Reporting.Hosting;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Reads and writes what the user saved on the Settings page. Repository
/// access needs the UI thread.
/// </summary>
public interface IReportDesignService
{
    /// <summary>Every printable report, in the page's own order.</summary>
    Task<IReadOnlyList<ReportTypeInfo>> GetReportTypesAsync();

    Task<IReadOnlyList<ReportDesignInfo>> GetDesignsAsync(string reportTypeCode);

    /// <summary>The selected design.</summary>
    Task<ReportDesignInfo> GetSelectedDesignAsync(string reportTypeCode);

    /// <summary>
    /// Selects a design by its numeric id, whereas reads go by report type code.
    /// </summary>
    Task SetSelectedDesignAsync(string reportTypeCode, long designId);

    /// <summary>The persisted signing choice, defaults for no row.</summary>
    Task<ReportSigningChoice> GetSigningAsync(string reportTypeCode);

    /// <summary>
    /// The signatory is optional, and showStamp is stored with it as one choice.
    /// </summary>
    Task SetSigningAsync(string reportTypeCode, long? signatoryId, bool showStamp);

    /// <summary>
    /// The letterhead chosen for this report.
    /// </summary>
    Task<LetterheadDesign> GetLetterheadAsync(string reportTypeCode);

    /// <summary>
    /// Stores the letterhead by its code for this report type.
    /// </summary>
    Task SetLetterheadAsync(string reportTypeCode, string letterheadCode);
}
