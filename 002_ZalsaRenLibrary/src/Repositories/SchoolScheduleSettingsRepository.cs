/*
 * Keeps one row of timetable defaults per school in schoolschedulesettings and ignores rows whose
 * DeletedAt is set. GetOrCreateAsync reads through GetAsync. When nothing is found, it inserts a
 * row with default workdays, first day and a 45-minute period, so callers always get settings
 * back. Ids come from IIdGenerator scoped by table and school, and every write sets UpdatedAt.
 * Each insert or update is then passed to ISyncTracker, whose exceptions are caught and discarded,
 * so a logging failure never fails the write.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class SchoolScheduleSettingsRepository : ISchoolScheduleSettingsRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    private const string Table = "schoolschedulesettings";

    public SchoolScheduleSettingsRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<SchoolScheduleSettings?> GetAsync(long schoolId)
    {
        const string sql = @"SELECT Id, SchoolId, WorkdaysMask, FirstDayOfWeek, DefaultPeriodMinutes,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM schoolschedulesettings
                             WHERE SchoolId = @SchoolId AND DeletedAt IS NULL;";
        return (await _dataAccess.LoadDataAsync<SchoolScheduleSettings, object>(sql, new { SchoolId = schoolId }, ConnName, false)).FirstOrDefault();
    }

    public async Task<SchoolScheduleSettings> GetOrCreateAsync(long schoolId)
    {
        var existing = await GetAsync(schoolId);
        if (existing != null) return existing;

        var entity = new SchoolScheduleSettings
        {
            SchoolId = schoolId,
            WorkdaysMask = 31,      // Mon–Fri default
            FirstDayOfWeek = 1,     // Monday
            DefaultPeriodMinutes = 45,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            RowVersion = 1
        };

        // The Id is generated per table and school before the INSERT, so the same value is stored
        // and logged.
        entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO schoolschedulesettings (Id, SchoolId, WorkdaysMask, FirstDayOfWeek,
                DefaultPeriodMinutes, CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @WorkdaysMask, @FirstDayOfWeek,
                @DefaultPeriodMinutes, @CreatedAt, @UpdatedAt, @RowVersion);",
            entity, ConnName, false);

        // Any exception from the sync log is swallowed; the row is already inserted and the entity
        // is returned regardless.
        try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); } catch { }
        return entity;
    }

    public async Task<bool> UpdateAsync(long schoolId, SchoolScheduleSettings entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        if (entity.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(entity));

        // SchoolId is taken from the argument and used in the WHERE clause, so the row changes
        // only if that Id belongs to that school; otherwise no row matches.
        entity.SchoolId = schoolId;
        entity.UpdatedAt = DateTime.UtcNow;
        // The caller's entity is changed in place. For example, RowVersion 3 becomes 4, and 4 is
        // both written and logged.
        entity.RowVersion += 1;

        await _dataAccess.SaveDataAsync(@"
            UPDATE schoolschedulesettings
            SET WorkdaysMask = @WorkdaysMask, FirstDayOfWeek = @FirstDayOfWeek,
                DefaultPeriodMinutes = @DefaultPeriodMinutes,
                UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId;",
            entity, ConnName, false);

        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); } catch { }
        return true;
    }
}
