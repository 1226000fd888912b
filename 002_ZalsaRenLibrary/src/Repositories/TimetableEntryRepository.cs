/*
 * Reads and writes timetable entry rows through IDataAccess on the "Default" connection, and every
 * query is scoped by school id. Reads skip soft-deleted entries, except the by-id lookup, and most
 * of them also drop entries whose timetable is soft-deleted. Each write changes the row first and
 * then calls LogChangeAsync under the same table name: insert takes its id from the id generator,
 * update checks RowVersion first, and deletes only stamp DeletedAt. The four clash queries share
 * one shape: one day and time slot, an optional entry to leave out, and an optional timetable type
 * to narrow to.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class TimetableEntryRepository : ITimetableEntryRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;

    /// <summary>
    /// Every query in the class passes this connection name to IDataAccess.
    /// </summary>
    private const string ConnName = "Default";
    /// <summary>
    /// The same name keys the id generator and labels every sync log entry, so the two stay in
    /// step.
    /// </summary>
    private const string Table = "timetableentries";

    public TimetableEntryRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// Returns stored fields only. The timetable row is not joined, so the timetable's own
    /// DeletedAt is not checked here.
    /// </summary>
    public async Task<IEnumerable<TimetableEntry>> GetByTimetableAsync(long schoolId, long timetableId)
    {
        const string sql = @"SELECT Id, SchoolId, TimetableId, DayOfWeek, TimeSlotId, TeachingGroupId,
                                    TeacherId, RoomId, Notes, IsLocked, EntryType, Origin, Color, JointKey,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM timetableentries
                             WHERE SchoolId = @SchoolId AND TimetableId = @TimetableId AND DeletedAt IS NULL;";
        return await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql, new { SchoolId = schoolId, TimetableId = timetableId }, ConnName);
    }

    public async Task<IEnumerable<TimetableEntry>> GetBySchoolAsync(long schoolId)
    {
        // Every live entry on any live timetable of the school. No DISTINCT, no
        // filtering, and none of the derivation GetGridAsync performs: the fields
        // are returned as they are stored.
        //
        // The inner join on timetables excludes entries under a soft-deleted
        // timetable, just as an entry's own DeletedAt does.
        const string sql = @"SELECT e.Id, e.SchoolId, e.TimetableId, e.DayOfWeek, e.TimeSlotId,
                                    e.TeachingGroupId, e.TeacherId, e.RoomId, e.Notes, e.IsLocked,
                                    e.EntryType, e.Origin, e.Color, e.JointKey,
                                    e.CreatedAt, e.UpdatedAt, e.DeletedAt, e.RowVersion
                             FROM timetableentries e
                             INNER JOIN timetables t ON t.Id = e.TimetableId AND t.DeletedAt IS NULL
                             WHERE e.SchoolId = @SchoolId AND e.DeletedAt IS NULL;";
        return await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    /// <summary>
    /// Unlike the other reads, this one returns joined display fields, and its TeacherId may be
    /// resolved rather than stored. A later write must not copy this resolved TeacherId back onto
    /// the entry, or the group fallback would become a stored value.
    /// </summary>
    public async Task<IEnumerable<TimetableEntryDetailDto>> GetGridAsync(long schoolId, long timetableId)
    {
        // ──────────────────────────────────────────────────────────────────
        //  When the entry's own TeacherId is NULL, fall back to the group's
        //  primary teacher from teachinggroupteachers: main teacher first,
        //  then the members' own SortOrder, then Id.
        // ──────────────────────────────────────────────────────────────────
        const string sql = @"
            WITH resolved AS (
                SELECT e.Id AS EntryId,
                       COALESCE(e.TeacherId, (
                           SELECT gt.TeacherId
                             FROM teachinggroupteachers gt
                            WHERE gt.SchoolId        = e.SchoolId
                              AND gt.TeachingGroupId = e.TeachingGroupId
                              AND gt.DeletedAt IS NULL
                            ORDER BY gt.IsMainTeacher DESC, gt.SortOrder, gt.Id
                            LIMIT 1)) AS TeacherId
                  FROM timetableentries e
                 WHERE e.SchoolId = @SchoolId
                   AND e.TimetableId = @TimetableId
                   AND e.DeletedAt IS NULL
            )
            SELECT  e.Id,
                    e.TimetableId,
                    e.DayOfWeek,
                    e.TimeSlotId,
                    ts.Name        AS TimeSlotName,
                    ts.StartTime,
                    ts.EndTime,
                    ts.SlotOrder,
                    ts.IsBreak,
                    e.TeachingGroupId,
                    tg.Name        AS TeachingGroupName,
                    tg.Code        AS TeachingGroupCode,
                    -- The class this timetable belongs to. Null for a school-wide
                    -- timetable (an exam sitting, a duty roster), which belongs to
                    -- no single class by design.
                    tt.ClassId,
                    cl.ClassCode,
                    cl.ClassName,
                    tg.SubjectId,
                    s.SubjectTitle AS SubjectName,
                    rt.TeacherId,
                    -- COALESCE each half, never the joined result: concatenation
                    -- propagates NULL, so one missing half wipes out the whole name.
                    TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, '')) AS TeacherName,
                    e.RoomId,
                    r.Name         AS RoomName,
                    e.Notes,
                    e.IsLocked,
                    e.EntryType,
                    e.Origin,
                    e.Color,
                    e.JointKey,
                    -- How many classes this joint lesson is taught to. Counted from the
                    -- live sibling rows rather than the group's membership so the badge
                    -- reflects what is actually on the timetables right now. The NULL
                    -- branch is not decoration: `j.JointKey = NULL` matches nothing, so
                    -- an ordinary entry would otherwise come back as 0 classes.
                    CASE WHEN e.JointKey IS NULL THEN 1
                         ELSE (SELECT COUNT(*) FROM timetableentries j
                               INNER JOIN timetables jt
                                       ON jt.Id = j.TimetableId AND jt.DeletedAt IS NULL
                               WHERE j.SchoolId = e.SchoolId
                                 AND j.JointKey = e.JointKey
                                 AND j.DeletedAt IS NULL)
                    END AS JointClassCount
            FROM timetableentries e
            INNER JOIN resolved       rt ON rt.EntryId = e.Id
            INNER JOIN timeslots      ts ON ts.Id = e.TimeSlotId
            INNER JOIN teachinggroups tg ON tg.Id = e.TeachingGroupId
            INNER JOIN timetables     tt ON tt.Id = e.TimetableId
            LEFT  JOIN classes        cl ON cl.Id = tt.ClassId
            LEFT  JOIN subjects        s ON s.Id  = tg.SubjectId
            LEFT  JOIN employees      em ON em.Id = rt.TeacherId
            LEFT  JOIN userschools    us ON us.Id = em.UserSchoolId
            LEFT  JOIN users           u ON u.Id  = us.UserId
            LEFT  JOIN rooms           r ON r.Id  = e.RoomId
            WHERE e.SchoolId = @SchoolId AND e.TimetableId = @TimetableId AND e.DeletedAt IS NULL
            ORDER BY e.DayOfWeek, ts.SlotOrder;";
        // Rows come back ordered by day and then by the slot's SlotOrder. The resolved CTE yields
        // exactly one row per entry, so the inner join on it neither drops nor duplicates entries.
        // For example, take a group with teacher A (not main, SortOrder 1) and teacher B (main,
        // SortOrder 5), and an entry with a NULL TeacherId. B is chosen because IsMainTeacher DESC
        // sorts first. JointClassCount is counted across the whole school, not just this
        // timetable: three live rows sharing JointKey 42 give 3, and if one of their timetables is
        // deleted they give 2.
        return await _dataAccess.LoadDataAsync<TimetableEntryDetailDto, object>(
            sql, new { SchoolId = schoolId, TimetableId = timetableId }, ConnName);
    }

    /// <summary>
    /// Unlike the list queries, this one has no DeletedAt filter, so a soft-deleted entry is still
    /// returned, with DeletedAt set. Callers must check that field themselves. An id from another
    /// school yields null.
    /// </summary>
    public async Task<TimetableEntry?> GetByIdAsync(long schoolId, long id)
    {
        const string sql = @"SELECT Id, SchoolId, TimetableId, DayOfWeek, TimeSlotId, TeachingGroupId,
                                    TeacherId, RoomId, Notes, IsLocked, EntryType, Origin, Color, JointKey,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM timetableentries WHERE Id = @Id AND SchoolId = @SchoolId;";
        return (await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql, new { Id = id, SchoolId = schoolId }, ConnName)).FirstOrDefault();
    }

    /// <summary>
    /// Passing an entry's own Id as excludeId returns only its siblings under the same JointKey.
    /// Siblings on soft-deleted timetables are left out.
    /// </summary>
    public async Task<IEnumerable<TimetableEntry>> GetByJointKeyAsync(long schoolId, long jointKey, long? excludeId = null)
    {
        string sql = @"SELECT e.Id, e.SchoolId, e.TimetableId, e.DayOfWeek, e.TimeSlotId,
                           e.TeachingGroupId, e.TeacherId, e.RoomId, e.Notes, e.IsLocked,
                           e.EntryType, e.Origin, e.Color, e.JointKey,
                           e.CreatedAt, e.UpdatedAt, e.DeletedAt, e.RowVersion
                    FROM timetableentries e
                    INNER JOIN timetables t ON t.Id = e.TimetableId AND t.DeletedAt IS NULL
                    WHERE e.SchoolId = @SchoolId AND e.JointKey = @JointKey AND e.DeletedAt IS NULL" +
            (excludeId.HasValue ? " AND e.Id <> @ExcludeId" : string.Empty) + ";";
        // ExcludeId is always bound. It defaults to 0 when absent but is referenced only when the
        // clause above was appended.
        return await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql,
            new { SchoolId = schoolId, JointKey = jointKey, ExcludeId = excludeId ?? 0 }, ConnName);
    }

    /// <summary>
    /// TeacherId, RoomId and the other optional fields are not validated here. A NULL TeacherId is
    /// allowed, and GetGridAsync fills it from the group's teachers.
    /// </summary>
    public async Task<long> InsertAsync(long schoolId, TimetableEntry entity)
    {
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));
        if (entity.TimetableId <= 0)
            throw new ArgumentException("TimetableId required.", nameof(entity));
        if (entity.TimeSlotId <= 0)
            throw new ArgumentException("TimeSlotId required.", nameof(entity));
        if (entity.TeachingGroupId <= 0)
            throw new ArgumentException("TeachingGroupId required.", nameof(entity));
        // Days run 1 to 7 inclusive, so 0 or 8 throws before anything is written.
        if (entity.DayOfWeek < 1 || entity.DayOfWeek > 7)
            throw new ArgumentException("DayOfWeek must be 1..7.", nameof(entity));

        // Any SchoolId or Id set by the caller is overwritten. The row always belongs to the
        // schoolId argument and takes a fresh id from the generator.
        entity.SchoolId = schoolId;
        entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
        entity.CreatedAt = DateTime.UtcNow;
        // UpdatedAt copies CreatedAt so both timestamps are equal on a new row.
        entity.UpdatedAt = entity.CreatedAt;
        // New rows start at version 1. UpdateAsync then needs the caller to hold that value to
        // match the row.
        entity.RowVersion = 1;

        const string sql = @"
            INSERT INTO timetableentries (Id, SchoolId, TimetableId, DayOfWeek, TimeSlotId, TeachingGroupId,
                TeacherId, RoomId, Notes, IsLocked, EntryType, Origin, Color, JointKey,
                CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @TimetableId, @DayOfWeek, @TimeSlotId, @TeachingGroupId,
                @TeacherId, @RoomId, @Notes, @IsLocked, @EntryType, @Origin, @Color, @JointKey,
                @CreatedAt, @UpdatedAt, @RowVersion);";

        await _dataAccess.SaveDataAsync(sql, entity, ConnName);

        // The row is already saved at this point. An exception from sync logging is caught, so the
        // method still returns the new id.
        try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); }
        catch (Exception ex) { _ = ex; }

        return entity.Id;
    }

    /// <summary>
    /// Every column in the SET list is overwritten from the entity, so the caller must send the
    /// full row, not just the changed fields.
    /// </summary>
    public async Task<bool> UpdateAsync(long schoolId, TimetableEntry entity)
    {
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));
        if (entity.Id <= 0)
            throw new ArgumentException("Invalid Id.", nameof(entity));

        entity.SchoolId = schoolId;
        entity.UpdatedAt = DateTime.UtcNow;
        // Optimistic check: an entity read at version 3 writes version 4, but only where the
        // stored row is still at 3.
        long expectedRowVersion = entity.RowVersion;
        entity.RowVersion++;

        const string sql = @"
            UPDATE timetableentries
            SET TimetableId = @TimetableId, DayOfWeek = @DayOfWeek, TimeSlotId = @TimeSlotId,
                TeachingGroupId = @TeachingGroupId, TeacherId = @TeacherId,
                RoomId = @RoomId, Notes = @Notes, IsLocked = @IsLocked, EntryType = @EntryType, Origin = @Origin,
                Color = @Color, JointKey = @JointKey, UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId AND RowVersion = @ExpectedRowVersion;";

        // The anonymous object binds ExpectedRowVersion separately, because the entity itself
        // already carries the incremented RowVersion.
        int affectedRows = await _dataAccess.SaveDataAsync(sql, new
        {
            entity.Id,
            entity.SchoolId,
            entity.TimetableId,
            entity.DayOfWeek,
            entity.TimeSlotId,
            entity.TeachingGroupId,
            entity.TeacherId,
            entity.RoomId,
            entity.Notes,
            entity.IsLocked,
            entity.EntryType,
            entity.Origin,
            entity.Color,
            entity.JointKey,
            entity.UpdatedAt,
            entity.RowVersion,
            ExpectedRowVersion = expectedRowVersion
        }, ConnName);

        // Zero rows means the id or school did not match, or another writer bumped the version
        // first. No sync entry is logged in that case.
        if (affectedRows == 0)
        {
            // The version is put back to what was read, so the caller can reload or retry with the
            // entity's version unchanged.
            entity.RowVersion = expectedRowVersion;
            throw new Infrastructure.ConcurrencyConflictException("timetable entry", entity.Id);
        }

        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); }
        catch (Exception ex) { _ = ex; }

        return true;
    }

    /// <summary>
    /// Only DeletedAt and UpdatedAt are stamped. The row stays in place, and the version bump lets
    /// other copies see the change.
    /// </summary>
    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        // Soft delete to allow sync
        const string sql = @"UPDATE timetableentries SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName);

        // A delete is logged with no payload; only the id is recorded.
        try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null); }
        catch (Exception ex) { _ = ex; }

        return true;
    }


    /// <summary>
    /// The ids are read first because the bulk UPDATE reports no ids. Each one then gets its own
    /// DELETE sync entry.
    /// </summary>
    public async Task<int> DeleteByTimetableAsync(long schoolId, long timetableId)
    {
        // Per-row sync rows for accurate replication.
        var ids = (await _dataAccess.LoadDataAsync<long, object>(
            @"SELECT Id FROM timetableentries
                               WHERE SchoolId = @SchoolId AND TimetableId = @TimetableId
                                 AND DeletedAt IS NULL;",
            new { SchoolId = schoolId, TimetableId = timetableId }, ConnName)).ToList();
        // If the timetable has no live entries, nothing is updated or logged, and the method
        // returns 0.
        if (ids.Count == 0) return 0;

        // Repeating the DeletedAt IS NULL filter means entries that were already deleted keep
        // their original timestamps and versions.
        const string sql = @"UPDATE timetableentries
                                SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                              WHERE SchoolId = @SchoolId AND TimetableId = @TimetableId
                                AND DeletedAt IS NULL;";
        await _dataAccess.SaveDataAsync(sql, new
        {
            SchoolId = schoolId,
            TimetableId = timetableId,
            Now = DateTime.UtcNow
        }, ConnName);

        foreach (var id in ids)
        {
            try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null); }
            catch (Exception ex) { _ = ex; }
        }
        // The count is the number of ids read before the update, which is the number of sync
        // entries attempted.
        return ids.Count;
    }

    /// <summary>
    /// Matches on the stored TeacherId only, not the group fallback used by GetGridAsync. Because
    /// NULL never equals a value in SQL, an entry with no teacher of its own never shows up here.
    /// </summary>
    public async Task<IEnumerable<TimetableEntry>> GetTeacherEntriesAsync(
        long schoolId, long teacherId, int dayOfWeek, long timeSlotId, long? excludeId = null,
        long? timetableTypeId = null)
    {
        // timetableTypeId narrows the scan to one timetable type; null scans every
        // live timetable in the school.
        string typeJoin = timetableTypeId.HasValue
            ? "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL AND tt.TimetableTypeId = @TypeId"
            : "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL";

        string sql = $@"SELECT e.Id, e.SchoolId, e.TimetableId, e.DayOfWeek, e.TimeSlotId, e.TeachingGroupId,
                            e.TeacherId, e.RoomId, e.Notes, e.IsLocked, e.EntryType, e.Origin, e.Color, e.JointKey,
                            e.CreatedAt, e.UpdatedAt, e.DeletedAt, e.RowVersion
                     FROM timetableentries e {typeJoin}
                     WHERE e.SchoolId = @SchoolId AND e.TeacherId = @TeacherId
                       AND e.DayOfWeek = @DayOfWeek AND e.TimeSlotId = @TimeSlotId AND e.DeletedAt IS NULL" +
            (excludeId.HasValue ? " AND e.Id <> @ExcludeId" : string.Empty) + ";";
        // TypeId is bound as 0 when no type is given, but @TypeId appears only in the narrowing
        // join.
        return await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql,
            new { SchoolId = schoolId, TeacherId = teacherId, DayOfWeek = dayOfWeek, TimeSlotId = timeSlotId, ExcludeId = excludeId ?? 0,
                  TypeId = timetableTypeId ?? 0 }, ConnName);
    }

    /// <summary>
    /// Only entries with a stored RoomId can clash; a NULL room never matches.
    /// </summary>
    public async Task<IEnumerable<TimetableEntry>> GetRoomEntriesAsync(
        long schoolId, long roomId, int dayOfWeek, long timeSlotId, long? excludeId = null,
        long? timetableTypeId = null)
    {
        // Like GetTeacherEntriesAsync: timetableTypeId narrows the scan.
        string typeJoin = timetableTypeId.HasValue
            ? "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL AND tt.TimetableTypeId = @TypeId"
            : "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL";

        string sql = $@"SELECT e.Id, e.SchoolId, e.TimetableId, e.DayOfWeek, e.TimeSlotId, e.TeachingGroupId,
                            e.TeacherId, e.RoomId, e.Notes, e.IsLocked, e.EntryType, e.Origin, e.Color, e.JointKey,
                            e.CreatedAt, e.UpdatedAt, e.DeletedAt, e.RowVersion
                     FROM timetableentries e {typeJoin}
                     WHERE e.SchoolId = @SchoolId AND e.RoomId = @RoomId
                       AND e.DayOfWeek = @DayOfWeek AND e.TimeSlotId = @TimeSlotId AND e.DeletedAt IS NULL" +
            (excludeId.HasValue ? " AND e.Id <> @ExcludeId" : string.Empty) + ";";
        return await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql,
            new { SchoolId = schoolId, RoomId = roomId, DayOfWeek = dayOfWeek, TimeSlotId = timeSlotId, ExcludeId = excludeId ?? 0,
                  TypeId = timetableTypeId ?? 0 }, ConnName);
    }

    /// <summary>
    /// Finds other lessons of the same teaching group in the same day and slot, across every live
    /// timetable unless narrowed by type.
    /// </summary>
    public async Task<IEnumerable<TimetableEntry>> GetGroupEntriesAsync(
        long schoolId, long teachingGroupId, int dayOfWeek, long timeSlotId, long? excludeId = null,
        long? timetableTypeId = null)
    {
        // timetableTypeId narrows the scan.
        string typeJoin = timetableTypeId.HasValue
            ? "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL AND tt.TimetableTypeId = @TypeId"
            : "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL";

        string sql = $@"SELECT e.Id, e.SchoolId, e.TimetableId, e.DayOfWeek, e.TimeSlotId, e.TeachingGroupId,
                            e.TeacherId, e.RoomId, e.Notes, e.IsLocked, e.EntryType, e.Origin, e.Color, e.JointKey,
                            e.CreatedAt, e.UpdatedAt, e.DeletedAt, e.RowVersion
                     FROM timetableentries e {typeJoin}
                     WHERE e.SchoolId = @SchoolId AND e.TeachingGroupId = @GroupId
                       AND e.DayOfWeek = @DayOfWeek AND e.TimeSlotId = @TimeSlotId AND e.DeletedAt IS NULL" +
            (excludeId.HasValue ? " AND e.Id <> @ExcludeId" : string.Empty) + ";";
        return await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql,
            new { SchoolId = schoolId, GroupId = teachingGroupId, DayOfWeek = dayOfWeek, TimeSlotId = timeSlotId, ExcludeId = excludeId ?? 0,
                  TypeId = timetableTypeId ?? 0 }, ConnName);
    }

    /// <summary>
    /// Finds lessons in the given slot whose teaching group has a live member row for any of the
    /// given classes. This catches a class that is taught inside another timetable's group.
    /// </summary>
    public async Task<IEnumerable<TimetableEntry>> GetEntriesByUnderlyingClassesAsync(
        long schoolId,
        IEnumerable<long> classIds,
        int dayOfWeek,
        long timeSlotId,
        long? excludeId = null,
        long? timetableTypeId = null)
    {
        // Short-circuit on the empty-list case so we don't generate `IN ()` SQL.
        var ids = (classIds ?? Enumerable.Empty<long>()).Distinct().ToList();
        // Null or empty input returns an empty result without touching the database. Duplicate
        // class ids are removed first.
        if (ids.Count == 0)
            return Array.Empty<TimetableEntry>();

        // timetableTypeId narrows the scan to one timetable type.
        string typeJoin = timetableTypeId.HasValue
            ? "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL AND tt.TimetableTypeId = @TypeId"
            : "INNER JOIN timetables tt ON tt.Id = e.TimetableId AND tt.DeletedAt IS NULL";

        // DISTINCT is needed because one entry can join several member rows. For example, a group
        // with classes 5 and 6, searched with ids [5, 6], yields the same entry twice before
        // DISTINCT collapses it.
        string sql = $@"SELECT DISTINCT e.Id, e.SchoolId, e.TimetableId, e.DayOfWeek, e.TimeSlotId, e.TeachingGroupId,
                            e.TeacherId, e.RoomId, e.Notes, e.IsLocked, e.EntryType, e.Origin, e.Color, e.JointKey,
                            e.CreatedAt, e.UpdatedAt, e.DeletedAt, e.RowVersion
                     FROM timetableentries e
                    {typeJoin}
                    INNER JOIN teachinggroupmembers m
                            ON m.TeachingGroupId = e.TeachingGroupId
                           AND m.SchoolId = e.SchoolId
                           AND m.DeletedAt IS NULL
                    WHERE e.SchoolId = @SchoolId
                      AND e.DayOfWeek = @DayOfWeek
                      AND e.TimeSlotId = @TimeSlotId
                      AND e.DeletedAt IS NULL
                      AND m.ClassId IN @ClassIds" +
                (excludeId.HasValue ? " AND e.Id <> @ExcludeId" : string.Empty) + ";";

        // Dapper expands the ClassIds list into the IN clause, one parameter per id.
        return await _dataAccess.LoadDataAsync<TimetableEntry, object>(sql, new
        {
            SchoolId = schoolId,
            DayOfWeek = dayOfWeek,
            TimeSlotId = timeSlotId,
            ClassIds = ids,
            ExcludeId = excludeId ?? 0,
            TypeId = timetableTypeId ?? 0
        }, ConnName);
    }
}
