using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Read-only repository for report_types — the global taxonomy of reports
    /// the school can generate/print (mark sheets, transcripts, certificates…).
    /// </summary>
    public interface IReportTypeRepository
    {
        /// <summary>All report types.</summary>
        Task<IReadOnlyList<ReportType>> GetAllAsync();

        /// <summary>One report type by id, or null.</summary>
        Task<ReportType?> GetByIdAsync(long id);

        /// <summary>One report type by its stable lookup code, or null.</summary>
        Task<ReportType?> GetByCodeAsync(string code);
    }
}
