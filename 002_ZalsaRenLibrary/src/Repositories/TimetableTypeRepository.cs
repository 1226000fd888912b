/*
 * Keeps the per-school list of timetable types and seeds the four standard ones.
 * EnsureSystemTypesAsync reads the current active types through GetAllAsync and calls InsertAsync
 * for each missing default. Seeded rows therefore get ids and sync entries the same way as types
 * created by users. Types with IsSystem set are never soft-deleted through DeleteAsync.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories
{
    public class TimetableTypeRepository : ITimetableTypeRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly IIdGenerator _idGenerator;
        private readonly ISyncTracker _syncTracker;
        private const string ConnName = "Default";
        private const string Table = "timetabletypes";

        public TimetableTypeRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        }

        /// <summary>
        /// Returns active types only, system types first and then in alphabetical order by name.
        /// </summary>
        public async Task<IEnumerable<TimetableType>> GetAllAsync(long schoolId)
        {
            return await _dataAccess.LoadDataAsync<TimetableType, object>(@"
            SELECT Id, SchoolId, Name, Description, IsSystem, CreatedAt, UpdatedAt, DeletedAt, RowVersion
            FROM timetabletypes
            WHERE SchoolId = @SchoolId AND DeletedAt IS NULL
            ORDER BY IsSystem DESC, Name;",
                new { SchoolId = schoolId }, ConnName);
        }

        /// <summary>
        /// Does not filter on DeletedAt, so soft-deleted types are returned too.
        /// </summary>
        public async Task<TimetableType?> GetByIdAsync(long schoolId, long id)
        {
            var rows = await _dataAccess.LoadDataAsync<TimetableType, object>(@"
            SELECT Id, SchoolId, Name, Description, IsSystem, CreatedAt, UpdatedAt, DeletedAt, RowVersion
            FROM timetabletypes WHERE Id = @Id AND SchoolId = @SchoolId;",
                new { Id = id, SchoolId = schoolId }, ConnName);
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Same steps as TimetableRepository.InsertAsync: the entity is given the school, a
        /// generated id, timestamps and RowVersion 1 before being bound as the parameters.
        /// </summary>
        public async Task<long> InsertAsync(long schoolId, TimetableType entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (string.IsNullOrWhiteSpace(entity.Name)) throw new ArgumentException("Name is required.", nameof(entity));
            entity.SchoolId = schoolId;
            entity.Id = await _idGenerator.NextIdAsync(Table, schoolId);
            entity.CreatedAt = DateTime.UtcNow;
            entity.UpdatedAt = entity.CreatedAt;
            entity.RowVersion = 1;

            await _dataAccess.SaveDataAsync(@"
            INSERT INTO timetabletypes (Id, SchoolId, Name, Description, IsSystem, CreatedAt, UpdatedAt, RowVersion)
            VALUES (@Id, @SchoolId, @Name, @Description, @IsSystem, @CreatedAt, @UpdatedAt, @RowVersion);",
                entity, ConnName);
            try { await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, entity.Id, entity); } catch { }
            return entity.Id;
        }

        /// <summary>
        /// RowVersion is incremented in memory and written, but the WHERE clause does not compare
        /// it. The write goes ahead whatever the stored version is, and the method returns true
        /// even if no row matched.
        /// </summary>
        public async Task<bool> UpdateAsync(long schoolId, TimetableType entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (entity.Id <= 0) throw new ArgumentException("Invalid Id.", nameof(entity));
            entity.SchoolId = schoolId;
            entity.UpdatedAt = DateTime.UtcNow;
            entity.RowVersion += 1;

            await _dataAccess.SaveDataAsync(@"
            UPDATE timetabletypes
            SET Name = @Name, Description = @Description, IsSystem = @IsSystem,
                UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
            WHERE Id = @Id AND SchoolId = @SchoolId;",
                entity, ConnName);
            try { await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, entity.Id, entity); } catch { }
            return true;
        }

        /// <summary>
        /// The IsSystem = 0 filter makes a call on a system type match nothing; the DELETE is still
        /// logged and true returned in that case.
        /// </summary>
        public async Task<bool> DeleteAsync(long schoolId, long id)
        {
            // Don't allow deleting system types.
            await _dataAccess.SaveDataAsync(@"
            UPDATE timetabletypes SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
            WHERE Id = @Id AND SchoolId = @SchoolId AND IsSystem = 0;",
                new { Id = id, SchoolId = schoolId, Now = DateTime.UtcNow }, ConnName);
            try { await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null); } catch { }
            return true;
        }

        /// <summary>
        /// Names are compared ignoring case, so an existing active type named regular counts as
        /// Regular and is not duplicated. Once all four exist, another call inserts nothing. Only
        /// active rows are read, so a soft-deleted type with a default's name does not block the
        /// insert.
        /// </summary>
        public async Task EnsureSystemTypesAsync(long schoolId)
        {
            var existing = (await GetAllAsync(schoolId)).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            (string Name, string Desc)[] defaults =
            {
                ("Regular", "Regular weekly teaching timetable."),
                ("Examination", "Examination period timetable."),
                ("Prep", "Evening / supervised preparation timetable."),
                ("Extra", "Extra classes / remedial sessions."),
            };
            foreach (var d in defaults)
            {
                if (existing.Contains(d.Name)) continue;
                // Inserts run one at a time. If one fails, the defaults before it stay inserted,
                // and a later call adds only the rest.
                await InsertAsync(schoolId, new TimetableType { Name = d.Name, Description = d.Desc, IsSystem = true });
            }
        }
    }
}
