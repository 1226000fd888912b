/*
 * Keeps a school's timetable periods in timeslots and the weekdays each period runs on in
 * timeslotdays. Periods are soft-deleted through DeletedAt, and every write to a period raises its
 * RowVersion by one. SetDaysAsync reads a period's day rows through GetDaysForSlotAsync, then
 * updates or inserts one row per weekday. After its first call a period therefore has rows for
 * days 1 to 7. Each write is followed by a sync log entry, and a failure there is ignored.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class TimeSlotRepository : ITimeSlotRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    /// <summary>
    /// Table and DayTable name the tables for the id generator and the sync log. The SQL text
    /// spells the table names out itself.
    /// </summary>
    private const string Table = "timeslots";
    private const string DayTable = "timeslotdays";

    public TimeSlotRepository(IDataAccess dataAccess, IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IEnumerable<TimeSlot>> GetAllAsync(long schoolId,
        long? appliesToTypeId = null)
    {
        // (AppliesToTypeId IS NULL OR = @TypeId) returns the type-specific slots AND
        // the shared ones.
        var sql = appliesToTypeId is null
            ? @"SELECT Id, SchoolId, Name, StartTime, EndTime, SlotOrder, IsBreak, AppliesToTypeId,
                       CreatedAt, UpdatedAt, DeletedAt, RowVersion
                FROM timeslots
                WHERE SchoolId = @SchoolId AND DeletedAt IS NULL
                ORDER BY SlotOrder, StartTime;"
            : @"SELECT Id, SchoolId, Name, StartTime, EndTime, SlotOrder, IsBreak, AppliesToTypeId,
                       CreatedAt, UpdatedAt, DeletedAt, RowVersion
                FROM timeslots
                WHERE SchoolId = @SchoolId AND DeletedAt IS NULL
                  AND (AppliesToTypeId IS NULL OR AppliesToTypeId = @TypeId)
                ORDER BY SlotOrder, StartTime;";

        // TypeId is bound to 0 when no type is given, and only the filtered query reads it. Both
        // variants skip soft-deleted slots and sort by SlotOrder, then by StartTime.
        return await _dataAccess.LoadDataAsync<TimeSlot, object>(
            sql, new { SchoolId = schoolId, TypeId = appliesToTypeId ?? 0L},
            ConnName);
    }

    public async Task<TimeSlot?> GetByIdAsync(long schoolId, long id)
    {
        // There is no DeletedAt filter here, so a soft-deleted slot is still returned by its id.
        var rows = await _dataAccess.LoadDataAsync<TimeSlot, object>(
            @"SELECT Id, SchoolId, Name, StartTime, EndTime, SlotOrder, IsBreak, AppliesToTypeId,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM timeslots WHERE Id = @Id AND SchoolId = @SchoolId;",
            new { Id = id, SchoolId = schoolId}, ConnName);
        return rows.FirstOrDefault();
    }

    public async Task<long> InsertAsync(long schoolId, TimeSlot entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        if (string.IsNullOrWhiteSpace(entity.Name))
            throw new ArgumentException("Name is required.", nameof(entity));

        // The schoolId argument overrides any SchoolId the entity carried. The entity is filled in
        // place, so the caller sees its new Id, its timestamps and RowVersion 1.
        entity.SchoolId = schoolId;
        entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
        entity.CreatedAt = DateTime.UtcNow;
        entity.UpdatedAt = entity.CreatedAt;
        entity.RowVersion = 1;

        await _dataAccess.SaveDataAsync(
            @"INSERT INTO timeslots (Id, SchoolId, Name, StartTime, EndTime, SlotOrder, IsBreak,
                                   AppliesToTypeId, CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @Name, @StartTime, @EndTime, @SlotOrder, @IsBreak,
                    @AppliesToTypeId, @CreatedAt, @UpdatedAt, @RowVersion);",
            entity, ConnName);

        try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); }
        catch { }
        return entity.Id;
    }

    public async Task<bool> UpdateAsync(long schoolId, TimeSlot entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        if (entity.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(entity));
        entity.SchoolId = schoolId;
        entity.UpdatedAt = DateTime.UtcNow;
        // RowVersion is raised from the value the caller holds, for example 3 becomes 4, and is
        // written as is. The WHERE clause matches only on Id and school, not on the previous
        // version.
        entity.RowVersion += 1;

        await _dataAccess.SaveDataAsync(
            @"UPDATE timeslots
            SET Name = @Name, StartTime = @StartTime, EndTime = @EndTime, SlotOrder = @SlotOrder,
                IsBreak = @IsBreak, AppliesToTypeId = @AppliesToTypeId,
                UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId;",
            entity, ConnName);

        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); }
        catch { }
        // Returns true whether or not a row matched, because the affected-row count is not read.
        return true;
    }

    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        // The row stays in place with DeletedAt set, which GetAllAsync filters out. Its
        // timeslotdays rows are left untouched, and the sync entry carries no payload.
        await _dataAccess.SaveDataAsync(
            @"UPDATE timeslots SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;",
            new { Id = id, SchoolId = schoolId, Now = DateTime.UtcNow },
            ConnName);

        try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null); }
        catch { }
        return true;
    }

    public async Task<IEnumerable<TimeSlotDay>> GetDaysForSlotAsync(long schoolId,
        long timeSlotId)
    {
        return await _dataAccess.LoadDataAsync<TimeSlotDay, object>(
            @"SELECT Id, SchoolId, TimeSlotId, DayOfWeek, IsEnabled
                             FROM timeslotdays
                             WHERE SchoolId = @SchoolId AND TimeSlotId = @SlotId
                             ORDER BY DayOfWeek;",
            new { SchoolId = schoolId, SlotId = timeSlotId}, ConnName);
    }

    public async Task<IEnumerable<TimeSlotDay>> GetDaysForSchoolAsync(long schoolId)
    {
        return await _dataAccess.LoadDataAsync<TimeSlotDay, object>(
            @"SELECT Id, SchoolId, TimeSlotId, DayOfWeek, IsEnabled
                             FROM timeslotdays WHERE SchoolId = @SchoolId;",
            new { SchoolId = schoolId}, ConnName);
    }

    public async Task SetDaysAsync(long schoolId, long timeSlotId,
        IEnumerable<int> enabledDays)
    {
        if (enabledDays == null) throw new ArgumentNullException(nameof(enabledDays));

        // Days outside 1 to 7 are dropped and repeated days collapse into one.
        var target = enabledDays.Where(d => d >= 1 && d <= 7).Distinct().ToHashSet();
        var existing = (await GetDaysForSlotAsync(schoolId, timeSlotId)).ToList();
        // ToDictionary throws if two stored rows for the slot share a DayOfWeek.
        var existingByDay = existing.ToDictionary(e => e.DayOfWeek);

        // Every day 1..7 ends up with a row: changed rows are updated, missing ones inserted.
        for (int day = 1; day <= 7; day++)
        {
            // Example: enabledDays {1, 3, 3, 9} with stored rows for day 1 enabled and day 2
            // enabled gives target {1, 3}. Day 1 is skipped, day 2 is updated to disabled, day 3
            // is inserted as enabled and days 4 to 7 are inserted as disabled.
            bool enabled = target.Contains(day);

            if (existingByDay.TryGetValue(day, out var row))
            {
                // A row already in the wanted state gets no write and no sync entry.
                if (row.IsEnabled == enabled) continue;
                 await _dataAccess.SaveDataAsync(
                    @"UPDATE timeslotdays SET IsEnabled = @IsEnabled
                                         WHERE Id = @Id AND SchoolId = @SchoolId;",
                    new { Id = row.Id, SchoolId = schoolId, IsEnabled = enabled},
                    ConnName);

                try { await _syncTracker.LogChangeAsync(DayTable, "UPDATE", schoolId, row.Id,
                        new { Id = row.Id, IsEnabled = enabled}); }
                catch { }
            }
            else
            {
                // A missing day gets a fresh id from the generator and a row that records whether
                // it is enabled. Each write commits on its own, so an exception partway through
                // leaves the earlier days already changed.
                long id = await _idGenerator.NextIdAsync(DayTable, schoolId);
                await _dataAccess.SaveDataAsync(
                    @"INSERT INTO timeslotdays (Id, SchoolId, TimeSlotId, DayOfWeek, IsEnabled)
                                     VALUES (@Id, @SchoolId, @TimeSlotId, @DayOfWeek, @IsEnabled);",
                    new { Id = id, SchoolId = schoolId, TimeSlotId = timeSlotId,
                          DayOfWeek = day, IsEnabled = enabled},
                    ConnName);

                try { await _syncTracker.LogChangeAsync(DayTable, "INSERT", schoolId, id,
                        new { Id = id, SchoolId = schoolId, TimeSlotId = timeSlotId,
                              DayOfWeek = day, IsEnabled = enabled}); }
                catch { }
            }
        }
    }
}
