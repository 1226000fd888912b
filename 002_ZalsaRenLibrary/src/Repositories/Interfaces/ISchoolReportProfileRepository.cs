using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for school_report_profile: per-school report identity + attestation
    /// switches. One row per school — GetOrCreateAsync lazily surfaces a defaults row.
    /// </summary>
    public interface ISchoolReportProfileRepository
    {
        /// <summary>The school's profile row (null if it has never saved one). Read-only.</summary>
        Task<SchoolReportProfile?> GetAsync(long schoolId);

        /// <summary>
        /// The school's profile row, creating it with the schema defaults on first read
        /// so the settings page always binds a real row.
        /// </summary>
        Task<SchoolReportProfile> GetOrCreateAsync(long schoolId);

        /// <summary>Upsert the profile (create-or-update). Returns true when saved.</summary>
        Task<bool> UpdateAsync(long schoolId, SchoolReportProfile profile);
    }
}
