/*
 * Stores rooms per school in the rooms table, and scopes every query by SchoolId. Inserts take an
 * id from the id generator and stamp the caller's entity with timestamps and RowVersion 1 before
 * writing. Updates refresh UpdatedAt and add one to RowVersion, while deletes set DeletedAt. Each
 * write is followed by a sync log call whose exceptions are discarded, so a logging failure never
 * changes the method's result; an update whose RowVersion is stale writes and logs nothing.
 * Listing hides soft-deleted rows, but fetching by id does not.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>Schema-aligned access for rooms.</summary>
public class RoomRepository : IRoomRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    /// <summary>
    /// One name is used both for the id generator and for the sync log entries.
    /// </summary>
    private const string Table = "rooms";

    public RoomRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IEnumerable<Room>> GetAllAsync(long schoolId)
        => await _dataAccess.LoadDataAsync<Room, dynamic>(
            @"SELECT Id, SchoolId, Name, Capacity, RoomType, IsActive,
                   CreatedAt, UpdatedAt, DeletedAt, RowVersion
            FROM rooms WHERE SchoolId = @SchoolId AND DeletedAt IS NULL
            ORDER BY Name;", new { SchoolId = schoolId }, ConnName);

    /// <summary>
    /// No DeletedAt filter, so a soft-deleted room is still returned by id.
    /// </summary>
    public async Task<Room?> GetByIdAsync(long schoolId, long id)
        => (await _dataAccess.LoadDataAsync<Room, dynamic>(
            @"SELECT Id, SchoolId, Name, Capacity, RoomType, IsActive,
                   CreatedAt, UpdatedAt, DeletedAt, RowVersion
            FROM rooms WHERE Id = @Id AND SchoolId = @SchoolId;",
            new { Id = id, SchoolId = schoolId }, ConnName)).FirstOrDefault();

    public async Task<long> InsertAsync(long schoolId, Room entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        if (string.IsNullOrWhiteSpace(entity.Name))
            throw new ArgumentException("Name is required.", nameof(entity));

        // The passed entity is modified in place, so the caller sees the new Id, SchoolId and
        // timestamps afterwards.
        entity.SchoolId = schoolId;
        entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
        entity.CreatedAt = DateTime.UtcNow;
        // UpdatedAt copies CreatedAt, so both hold the same instant on a new row.
        entity.UpdatedAt = entity.CreatedAt;
        entity.RowVersion = 1;

        await _dataAccess.SaveDataAsync(
            @"INSERT INTO rooms (Id, SchoolId, Name, Capacity, RoomType, IsActive,
                CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @Name, @Capacity, @RoomType, @IsActive,
                @CreatedAt, @UpdatedAt, @RowVersion);",
            entity, ConnName);
        // The entity itself is logged, with its generated id and stamps.
        try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); } catch { }
        return entity.Id;
    }

    public async Task<bool> UpdateAsync(long schoolId, Room entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        if (entity.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(entity));

        entity.SchoolId = schoolId;
        entity.UpdatedAt = DateTime.UtcNow;
        // RowVersion is raised from the caller's copy, so an entity loaded at 3 is written as 4.
        // The WHERE also requires the stored RowVersion to still equal the caller's loaded value.
        entity.RowVersion += 1;

        // The SchoolId condition stops an Id from another school from being changed. When no row
        // matches, the caller's RowVersion is put back and false is returned without a sync entry.
        var rows = await _dataAccess.SaveDataAsync(
            @"UPDATE rooms
            SET Name = @Name, Capacity = @Capacity, RoomType = @RoomType, IsActive = @IsActive,
                UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId AND RowVersion = @RowVersion - 1;", entity, ConnName);
        if (rows == 0)
        {
            entity.RowVersion -= 1;
            return false;
        }
        try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); } catch { }
        return true;
    }

    // Soft-delete: sets DeletedAt instead of removing the row.
    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        // RowVersion is raised in SQL because there is no entity at hand. A repeated delete raises
        // it again and moves DeletedAt forward.
        await _dataAccess.SaveDataAsync(
            @"UPDATE rooms SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
            WHERE Id = @Id AND SchoolId = @SchoolId;",
            new
            {
                Id = id,
                SchoolId = schoolId,
                Now = DateTime.UtcNow
            }, ConnName);
        // The DELETE entry carries no payload, only table, school and id.
        try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id , null); } catch { }
        return true;
    }
}
