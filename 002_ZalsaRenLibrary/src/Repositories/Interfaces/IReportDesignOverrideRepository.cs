/*
 * Declares storage for per-school design patches, keyed by school, report type and design code. A
 * patch can be read singly or all at once for a school, upserted, or deleted so the school falls
 * back to the global template.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for report_design_overrides: the per-SCHOOL patch that
    /// restyles ONE system design for this school only.
    /// </summary>
    public interface IReportDesignOverrideRepository
    {
        /// <summary>
        /// Null when the school has no patch for this design, in which case the system design
        /// applies unchanged.
        /// </summary>
        Task<ReportDesignOverride?> GetAsync(long schoolId, long reportTypeId, string designCode);

        /// <summary>Every override row for one school (all report types).</summary>
        Task<IReadOnlyList<ReportDesignOverride>> GetAllAsync(long schoolId);

        /// <summary>Insert or update one school's patch for a design.</summary>
        Task UpsertAsync(long schoolId, long reportTypeId, string designCode, string? patch, long? updatedBy);

        /// <summary>Restore one school's styling to the global template.</summary>
        Task<bool> DeleteAsync(long schoolId, long reportTypeId, string designCode);
    }
}
