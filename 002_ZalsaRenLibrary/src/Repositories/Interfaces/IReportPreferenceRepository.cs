using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for report_preferences — which design each report type uses
    /// AT A GIVEN SCHOOL (a school inherits the global default until it picks one).
    /// </summary>
    public interface IReportPreferenceRepository
    {
        /// <summary>The school's preference for a report type, or null if it has
        /// none (inherit the global default).</summary>
        Task<ReportPreference?> GetAsync(long schoolId, long reportTypeId);

        /// <summary>Every preference a school has set (all report types it configured).</summary>
        Task<IReadOnlyList<ReportPreference>> GetAllAsync(long schoolId);

        /// <summary>Insert or update the school's preference for a report type.</summary>
        Task UpsertAsync(long schoolId, long reportTypeId, long designId);

        /// <summary>
        /// Set the signing block (signatory + stamp) for one report type's
        /// current design.
        /// </summary>
        Task SetSigningAsync(long schoolId, long reportTypeId, long currentDesignId,
            long? signatoryId, bool showStamp);

        /// <summary>
        /// Set the LETTERHEAD (header) of the current design, or null for the
        /// default header.
        /// </summary>
        Task SetLetterheadAsync(long schoolId, long reportTypeId, long currentDesignId,
            string? letterheadCode);
    }
}
