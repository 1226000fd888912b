/*
 * Declares activity-log access: inserts take only the entry, and reads return up to 30 rows per
 * user or 50 per school by default.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for ActivityLog data access.
/// </summary>
public interface IActivityLogRepository
{
    Task<long> InsertAsync(Models.ActivityLog entry);
    Task<IEnumerable<Models.DTOs.ActivityLogDto>> GetForUserAsync(long schoolId, long userId, int limit = 30);
    Task<IEnumerable<Models.DTOs.ActivityLogDto>> GetForSchoolAsync(long schoolId, int limit = 50);
}
