using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Read-only repository for report_designs — the reusable layout templates
    /// (mark sheets, transcripts, results, envelopes, labels).
    /// </summary>
    public interface IReportDesignRepository
    {
        /// <summary>Every design available for a report type (the picker's list).</summary>
        Task<IReadOnlyList<ReportDesign>> GetByTypeAsync(long reportTypeId);

        /// <summary>One design by id.</summary>
        Task<ReportDesign?> GetByIdAsync(long designId);

        /// <summary>The single fallback design for a report type (is_default = 1),
        /// or null if none is marked.</summary>
        Task<ReportDesign?> GetDefaultForTypeAsync(long reportTypeId);
    }
}
