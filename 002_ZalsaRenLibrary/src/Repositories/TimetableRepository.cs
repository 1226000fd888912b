/*
 * Reads and writes rows of the timetables table for one school, and after each successful write
 * reports the change to the sync tracker. Every query filters by SchoolId, so a row from another
 * school is never read or changed. RowVersion keeps moving on every write: InsertAsync starts it
 * at 1, UpdateAsync writes only when the stored value still equals the caller's copy, and
 * DeleteAsync, SetPublishedAsync and SetLockedAsync add 1 without checking it. After any of those
 * three, an entity read earlier fails its next UpdateAsync. Sync logging runs after the database
 * write, and any exception it throws is discarded.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories
{
    public class TimetableRepository : ITimetableRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly IIdGenerator _idGenerator;
        private readonly ISyncTracker _syncTracker;
        private const string ConnName = "Default";
        /// <summary>
        /// Connection name and table name shared by every call; Table is also the key passed to the
        /// id generator and the sync tracker.
        /// </summary>
        private const string Table = "timetables";

        public TimetableRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        }

        /// <summary>
        /// Soft-deleted rows are left out, and each optional filter adds its clause only when it
        /// has a value; results come newest update first. For example, academicYearId 7 with the
        /// others null adds only the AcademicYearId clause.
        /// </summary>
        public async Task<IEnumerable<Timetable>> GetAllAsync(
            long schoolId, long? academicYearId = null, long? sessionId = null, long? typeId = null)
        {
            string sql = @"SELECT Id, SchoolId, AcademicYearId, SessionId, TimetableTypeId, ClassId, Name,
                           IsPublished, IsLocked, GeneratedByAI, CreatedBy,
                           CreatedAt, UpdatedAt, DeletedAt, RowVersion
                    FROM timetables
                    WHERE SchoolId = @SchoolId AND DeletedAt IS NULL"
                    + (academicYearId.HasValue ? " AND AcademicYearId = @YearId" : string.Empty)
                    + (sessionId.HasValue ? " AND SessionId = @SessionId" : string.Empty)
                    + (typeId.HasValue ? " AND TimetableTypeId = @TypeId" : string.Empty)
                    + " ORDER BY UpdatedAt DESC;";
            // Null filters are still bound as 0, but their parameters are never referenced because
            // the matching clause was left out of the SQL.
            return await _dataAccess.LoadDataAsync<Timetable, object>(
                sql, new { SchoolId = schoolId, YearId = academicYearId ?? 0L, SessionId = sessionId ?? 0L, TypeId = typeId ?? 0L }, ConnName);
        }

        public async Task<IEnumerable<Timetable>> GetByClassIdsAsync(
            long schoolId,
            IEnumerable<long> classIds,
            long timetableTypeId,
            long academicYearId,
            long? sessionId = null)
        {
            // Duplicates and non-positive ids are dropped, so { 4, 4, 0, 9 } becomes { 4, 9 }. A
            // null or emptied list returns an empty result without querying the database.
            List<long> classIdList = classIds?.Distinct().Where(c => c > 0).ToList() ?? new List<long>();
            if (classIdList.Count == 0)
            {
                return Array.Empty<Timetable>();
            }
            // Dapper expands @ClassIds into one parameter per id. When a session is given, rows
            // with no session also match; with no session given, rows of any session are returned.
            string sql = @"SELECT Id, SchoolId, AcademicYearId, SessionId, TimetableTypeId, ClassId, Name,
                           IsPublished, IsLocked, GeneratedByAI, CreatedBy,
                           CreatedAt, UpdatedAt, DeletedAt, RowVersion
                    FROM timetables
                    WHERE SchoolId = @SchoolId
                      AND ClassId IN @ClassIds
                      AND TimetableTypeId = @TypeId
                      AND AcademicYearId = @YearId
                      AND DeletedAt IS NULL"
                      + (sessionId.HasValue ? " AND (SessionId = @SessionId OR SessionId IS NULL)" : string.Empty)
                      + " ORDER BY Name;";
            return await _dataAccess.LoadDataAsync<Timetable, object>(sql, new
            {
                SchoolId = schoolId,
                ClassIds = classIdList,
                TypeId = timetableTypeId,
                YearId = academicYearId,
                SessionId = sessionId ?? 0L
            }, ConnName);
        }

        /// <summary>
        /// Unlike the list queries, this does not filter on DeletedAt, so a soft-deleted timetable
        /// is still returned. The result is null only when the id does not exist for this school.
        /// </summary>
        public async Task<Timetable?> GetByIdAsync(long schoolId, long id)
        {
            var rows = await _dataAccess.LoadDataAsync<Timetable, object>(
                @"SELECT Id, SchoolId, AcademicYearId, SessionId, TimetableTypeId, ClassId, Name,
                                    IsPublished, IsLocked, GeneratedByAI, CreatedBy,
                                    CreatedAt, UpdatedAt, DeletedAt, RowVersion
                             FROM timetables WHERE Id = @Id AND SchoolId = @SchoolId;",
                new { Id = id, SchoolId = schoolId }, ConnName);
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Mutates the passed entity: it receives the school, a new id from the generator for this
        /// table and school, equal CreatedAt and UpdatedAt, and RowVersion 1. The whole object is
        /// then bound as the insert parameters. A blank Name throws before any id is taken.
        /// </summary>
        public async Task<long> InsertAsync(long schoolId, Timetable entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (string.IsNullOrWhiteSpace(entity.Name)) throw new ArgumentException("Name is required.", nameof(entity));
            entity.SchoolId = schoolId;
            entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
            entity.CreatedAt = DateTime.UtcNow;
            entity.UpdatedAt = entity.CreatedAt;
            entity.RowVersion = 1;

            await _dataAccess.SaveDataAsync(@"
            INSERT INTO timetables (Id, SchoolId, AcademicYearId, SessionId, TimetableTypeId, ClassId, Name,
                IsPublished, IsLocked, GeneratedByAI, CreatedBy, CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @AcademicYearId, @SessionId, @TimetableTypeId, @ClassId, @Name,
                @IsPublished, @IsLocked, @GeneratedByAI, @CreatedBy, @CreatedAt, @UpdatedAt, @RowVersion);",
                entity, ConnName);
            // Logging happens only after the insert succeeded; an exception from the tracker is
            // swallowed, so the saved row and the returned id are unaffected.
            try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); } catch { }
            return entity.Id;
        }

        /// <summary>
        /// Optimistic concurrency: the caller's RowVersion is the value the row is expected to
        /// hold. With RowVersion 3, the row is written with 4 only if it still holds 3; if another
        /// write got there first, the update matches nothing. CreatedBy and CreatedAt are not in
        /// the SET list, so they keep their inserted values.
        /// </summary>
        public async Task<bool> UpdateAsync(long schoolId, Timetable entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (entity.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(entity));
            entity.SchoolId = schoolId;
            entity.UpdatedAt = DateTime.UtcNow;
            var expectedRowVersion = entity.RowVersion;
            entity.RowVersion = expectedRowVersion + 1;

            var rows = await _dataAccess.SaveDataAsync(@"
            UPDATE timetables
            SET AcademicYearId = @AcademicYearId, SessionId = @SessionId, TimetableTypeId = @TimetableTypeId,
                ClassId = @ClassId, Name = @Name, IsPublished = @IsPublished, IsLocked = @IsLocked,
                GeneratedByAI = @GeneratedByAI, UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId AND RowVersion = @ExpectedRowVersion;",
                new
                {
                    entity.Id,
                    entity.SchoolId,
                    entity.AcademicYearId,
                    entity.SessionId,
                    entity.TimetableTypeId,
                    entity.ClassId,
                    entity.Name,
                    entity.IsPublished,
                    entity.IsLocked,
                    entity.GeneratedByAI,
                    entity.UpdatedAt,
                    entity.RowVersion,
                    ExpectedRowVersion = expectedRowVersion
                }, ConnName);

            // Zero rows means the RowVersion changed or the id is not present for this school, and
            // both are reported as a conflict. The entity's RowVersion is put back so the caller
            // can reload or retry, though SchoolId and UpdatedAt keep their new values.
            if (rows == 0)
            {
                entity.RowVersion = expectedRowVersion;
                throw new ConcurrencyConflictException("timetable", entity.Id);
            }
            try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); } catch { }
            return true;
        }

        /// <summary>
        /// Soft delete: sets DeletedAt and bumps RowVersion without checking it, so a copy read
        /// earlier will then fail UpdateAsync. It returns true and logs a DELETE with a null
        /// payload whether or not a row matched.
        /// </summary>
        public async Task<bool> DeleteAsync(long schoolId, long id)
        {
            await _dataAccess.SaveDataAsync(@"UPDATE timetables SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;",
                new { Id = id, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName);
            try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null); } catch { }
            return true;
        }

        /// <summary>
        /// Changes only IsPublished and increments RowVersion in SQL. The sync payload carries just
        /// the id and the new flag rather than the full entity.
        /// </summary>
        public async Task<bool> SetPublishedAsync(long schoolId, long id, bool isPublished)
        {
            await _dataAccess.SaveDataAsync(@"UPDATE timetables SET IsPublished = @V, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;",
                new { Id = id, SchoolId = schoolId, V = isPublished, Now = DateTime.UtcNow }, ConnName);
            try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, id, new { Id = id, IsPublished = isPublished }); } catch { }
            return true;
        }

        /// <summary>
        /// Same steps as SetPublishedAsync, applied to IsLocked; afterwards an entity read earlier
        /// fails UpdateAsync because its RowVersion is now behind.
        /// </summary>
        public async Task<bool> SetLockedAsync(long schoolId, long id, bool isLocked)
        {
            await _dataAccess.SaveDataAsync(@"UPDATE timetables SET IsLocked = @V, UpdatedAt = @Now, RowVersion = RowVersion + 1
                             WHERE Id = @Id AND SchoolId = @SchoolId;",
                new { Id = id, SchoolId = schoolId, V = isLocked, Now = DateTime.UtcNow }, ConnName);
            try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, id, new { Id = id, IsLocked = isLocked }); } catch { }
            return true;
        }
    }
}
