using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for school_schedule_settings: a school's timetable placement
    /// rules. One row per school.
    /// </summary>
    public interface ISchoolScheduleSettingsRepository
    {
        /// <summary>The school's settings row, or null if none was saved.</summary>
        Task<SchoolScheduleSettings?> GetAsync(long schoolId);

        /// <summary>The school's settings row, creating the defaults if absent.</summary>
        Task<SchoolScheduleSettings> GetOrCreateAsync(long schoolId);

        /// <summary>Upsert by school_id.</summary>
        Task<bool> UpdateAsync(long schoolId, SchoolScheduleSettings entity);
    }
}
