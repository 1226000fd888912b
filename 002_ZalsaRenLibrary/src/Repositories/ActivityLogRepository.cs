/*
 * Stores and lists the activity history of each school. InsertAsync fills in the generated Id and
 * any missing timestamp before writing. The two reads return the newest entries first, one for a
 * single user and one for the whole school, each capped by a limit.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Reads and writes <c>activitylogs</c> — a tenant-scoped audit/history trail
/// (which user did what, and when).
/// </summary>
public class ActivityLogRepository : IActivityLogRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private const string ConnName = "Default";

    public ActivityLogRepository(IDataAccess dataAccess, IIdGenerator idGenerator)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
    }

    /// <summary>
    /// Changes the passed entry in place. Its Id comes from the generator keyed by school, with a
    /// null SchoolId passed as 0, and an unset CreatedAt becomes local time from DateTime.Now.
    /// </summary>
    public async Task<long> InsertAsync(ActivityLog entry)
    {
        entry.Id = await _idGenerator.NextIdAsync("activitylogs", entry.SchoolId ?? 0);
        if (entry.CreatedAt == default) entry.CreatedAt = DateTime.Now;

        const string sql = @"
            INSERT INTO activitylogs
                (Id, SchoolId, UserId, ActivityType, EntityName, EntityId,
                 Description, IpAddress, DeviceName, CreatedAt)
            VALUES
                (@Id, @SchoolId, @UserId, @ActivityType, @EntityName, @EntityId,
                 @Description, @IpAddress, @DeviceName, @CreatedAt);";

        await _dataAccess.SaveDataAsync(sql, entry, ConnName);
        return entry.Id;
    }

    public async Task<IEnumerable<ActivityLogDto>> GetForUserAsync(long schoolId, long userId, int limit = 30)
    {
        // The LEFT JOIN keeps entries whose user row is missing, with ActorName null. Id breaks
        // ties between entries that share a CreatedAt, so the order stays the same across calls.
        const string sql = @"
            SELECT a.Id, a.UserId, a.ActivityType, a.EntityName, a.EntityId,
                   a.Description, a.DeviceName, a.CreatedAt,
                   u.FirstName AS ActorName
              FROM activitylogs a
              LEFT JOIN users u ON u.Id = a.UserId
             WHERE a.SchoolId = @SchoolId
               AND a.UserId   = @UserId
             ORDER BY a.CreatedAt DESC, a.Id DESC
             LIMIT @Limit;";

        return await _dataAccess.LoadDataAsync<ActivityLogDto, dynamic>(
            sql, new { SchoolId = schoolId, UserId = userId, Limit = limit }, ConnName);
    }

    /// <summary>
    /// Has the same shape as the per-user read without the user filter, and returns at most limit
    /// rows, 50 by default.
    /// </summary>
    public async Task<IEnumerable<ActivityLogDto>> GetForSchoolAsync(long schoolId, int limit = 50)
    {
        const string sql = @"
            SELECT a.Id, a.UserId, a.ActivityType, a.EntityName, a.EntityId,
                   a.Description, a.DeviceName, a.CreatedAt,
                   u.FirstName AS ActorName
              FROM activitylogs a
              LEFT JOIN users u ON u.Id = a.UserId
             WHERE a.SchoolId = @SchoolId
             ORDER BY a.CreatedAt DESC, a.Id DESC
             LIMIT @Limit;";

        return await _dataAccess.LoadDataAsync<ActivityLogDto, dynamic>(
            sql, new { SchoolId = schoolId, Limit = limit }, ConnName);
    }
}
