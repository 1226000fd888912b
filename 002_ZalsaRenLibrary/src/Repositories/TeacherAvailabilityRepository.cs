/*
 * Keeps per-teacher availability rules, with one live row per teacher, day of week and time slot
 * within a school, and answers whether a teacher is free in a given slot. Rows are never removed:
 * DeleteAsync stamps DeletedAt, and every read and the upsert lookup ignore stamped rows.
 * UpsertAsync looks up the live row for the slot and either updates it or inserts a new one with a
 * generated ID, raising RowVersion either way. Every write is then reported to ISyncTracker, with
 * failures swallowed. A slot without a live row counts as available.
 */
using Dapper;

using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class TeacherAvailabilityRepository : ITeacherAvailabilityRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;

    private const string ConnName = "Default";
    /// <summary>
    /// Name passed to the ID generator and the change log; the SQL texts spell the table out
    /// themselves.
    /// </summary>
    private const string Table = "teacheravailability";

    public TeacherAvailabilityRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IEnumerable<TeacherAvailability>> GetForTeacherAsync(long schoolId, long teacherId)
    {
        const string sql = @"SELECT Id, SchoolId, TeacherId, DayOfWeek, TimeSlotId, IsAvailable, Reason,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM teacheravailability
                             WHERE SchoolId = @SchoolId AND TeacherId = @TeacherId AND DeletedAt IS NULL
                             ORDER BY DayOfWeek, TimeSlotId;";
        return await _dataAccess.LoadDataAsync<TeacherAvailability, dynamic>(
            sql, new { SchoolId = schoolId, TeacherId = teacherId }, ConnName, false);
    }

    public async Task<IEnumerable<TeacherAvailability>> GetForSchoolAsync(long schoolId)
    {
        // Unordered, unlike GetForTeacherAsync.
        const string sql = @"SELECT Id, SchoolId, TeacherId, DayOfWeek, TimeSlotId, IsAvailable, Reason,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM teacheravailability
                             WHERE SchoolId = @SchoolId AND DeletedAt IS NULL;";
        return await _dataAccess.LoadDataAsync<TeacherAvailability, dynamic>(
            sql, new { SchoolId = schoolId }, ConnName, false);
    }

    public async Task<long> UpsertAsync(long schoolId, TeacherAvailability entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        if (entity.TeacherId <= 0) throw new ArgumentException("TeacherId required.", nameof(entity));
        if (entity.TimeSlotId <= 0) throw new ArgumentException("TimeSlotId required.", nameof(entity));
        // DayOfWeek is only range-checked to 1..7; which day 1 stands for is not set here.
        if (entity.DayOfWeek is < 1 or > 7) throw new ArgumentException("DayOfWeek must be 1..7.", nameof(entity));

        const string findSql = @"SELECT Id FROM teacheravailability
                                   WHERE SchoolId = @SchoolId AND TeacherId = @TeacherId
                                     AND DayOfWeek = @DayOfWeek AND TimeSlotId = @TimeSlotId
                                     AND DeletedAt IS NULL;";
        var existing = await _dataAccess.LoadDataAsync<long, dynamic>(
            findSql, new {
                SchoolId = schoolId,
                TeacherId = entity.TeacherId,
                DayOfWeek = entity.DayOfWeek,
                TimeSlotId = entity.TimeSlotId },
            ConnName, false);
        // FirstOrDefault on longs gives 0 when no live row matches, which selects the insert path
        // below.
        var existingId = existing.FirstOrDefault();

        // The caller's entity is mutated: SchoolId is overwritten with the argument before either
        // statement uses it.
        entity.SchoolId = schoolId;
        entity.UpdatedAt = DateTime.UtcNow;

        if (existingId > 0)
        {
            entity.Id = existingId;
            // RowVersion is raised from the stored value, not the one the caller sent. The update
            // changes only IsAvailable, Reason, UpdatedAt and RowVersion, leaving CreatedAt as stored.
            var stored = await _dataAccess.LoadDataAsync<TeacherAvailability, dynamic>(
                "SELECT RowVersion FROM teacheravailability WHERE Id = @Id AND SchoolId = @SchoolId;",
                new { Id = existingId, SchoolId = schoolId }, ConnName, false);
            entity.RowVersion = stored.First().RowVersion;
            entity.RowVersion += 1;
            const string updSql = @"
                UPDATE teacheravailability
                SET IsAvailable = @IsAvailable, Reason = @Reason,
                    UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
                WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(updSql, entity, ConnName, false);
            try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); } catch { }
            return entity.Id;
        }

        // On the insert path, a soft-deleted row for the same slot is invisible to the lookup, so
        // re-adding a deleted slot creates a new row with a new Id.
        entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
        entity.CreatedAt = DateTime.UtcNow;
        entity.RowVersion = 1;

        const string insSql = @"
            INSERT INTO teacheravailability (Id, SchoolId, TeacherId, DayOfWeek, TimeSlotId, IsAvailable, Reason,
                CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @TeacherId, @DayOfWeek, @TimeSlotId, @IsAvailable, @Reason,
                @CreatedAt, @UpdatedAt, @RowVersion);";
        await _dataAccess.SaveDataAsync(insSql, entity, ConnName, false);
        try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); } catch { }
        return entity.Id;
    }

    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        // Soft delete: DeletedAt and UpdatedAt get the same timestamp, and RowVersion is raised in
        // SQL. The method returns true and logs even when no row matched.
        const string sql = @"UPDATE teacheravailability SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName, false);
        try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null); } catch { }
        return true;
    }

    public async Task<bool> IsAvailableAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId)
    {
        const string sql = @"SELECT IsAvailable FROM teacheravailability
                             WHERE SchoolId = @SchoolId AND TeacherId = @TeacherId
                               AND DayOfWeek = @DayOfWeek AND TimeSlotId = @TimeSlotId
                               AND DeletedAt IS NULL;";
        var rows = await _dataAccess.LoadDataAsync<int, dynamic>(sql,
            new { SchoolId = schoolId, TeacherId = teacherId, DayOfWeek = dayOfWeek, TimeSlotId = timeSlotId },
            ConnName, false);
        // No live row means available; otherwise the stored flag must be 1, so a row with
        // IsAvailable 0 gives false. Only the first row is read.
        return !rows.Any() || rows.First() == 1;  // no rule => available by default
    }
}
