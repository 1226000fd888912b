/*
 * Stores string settings per user and school as key and value rows, with SetAsync acting as an
 * upsert. SetAsync uses FindAsync to choose between an UPDATE on the existing row's Id and an
 * INSERT with a generated id, and reports each write to the sync tracker. Unlike the timetable
 * repositories, a sync tracker failure is not caught here, so it reaches the caller after the row
 * is already saved.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Preferences;

namespace ZalsaRen.Library.Repositories
{
    /// <summary>
    /// MySQL-backed <see cref="IUserPreferenceRepository"/> using the existing
    /// <c>IDataAccess</c> abstraction (same pattern as the timetable repos).
    /// </summary>
    public class UserPreferenceRepository : IUserPreferenceRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly IIdGenerator _idGenerator;
        private readonly ISyncTracker _syncTracker;
        private const string ConnName = "Default";
        private const string Table = "userpreferences";
        /// <summary>
        /// Column list shared by the three SELECT statements.
        /// </summary>
        private const string Columns =
            @"Id, SchoolId, UserId, PreferenceKey, PreferenceValue, UpdatedAt";

        public UserPreferenceRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        }

        /// <summary>
        /// Builds a case-insensitive dictionary. If two rows have keys that differ only in case,
        /// the row read later overwrites the earlier one. With no rows the result is an empty
        /// dictionary, never null.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(long schoolId, long userId)
        {
            string sql = $"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId AND UserId = @UserId;";
            var rows = await _dataAccess.LoadDataAsync<UserPreference, object>(
                sql, new { SchoolId = schoolId, UserId = userId }, ConnName);

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                dict[r.PreferenceKey] = r.PreferenceValue;
            }
            return dict;
        }

        /// <summary>
        /// A blank key returns null without querying, the same result as a key that has no row.
        /// </summary>
        public async Task<string?> GetAsync(long schoolId, long userId, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            const string sql = "SELECT " + Columns + " FROM userpreferences WHERE SchoolId = @SchoolId AND UserId = @UserId AND PreferenceKey = @Key LIMIT 1;";
            var rows = await _dataAccess.LoadDataAsync<UserPreference, object>(
                sql, new { SchoolId = schoolId, UserId = userId, Key = key }, ConnName);
            return rows.FirstOrDefault()?.PreferenceValue;
        }

        public async Task SetAsync(long schoolId, long userId, string key, string? value)
        {
            // A blank key is ignored silently. A null value is stored as given rather than
            // removing the row.
            if (string.IsNullOrWhiteSpace(key)) return;
            var existing = await FindAsync(schoolId, userId, key);
            var now = DateTime.UtcNow;
            if (existing != null)
            {
                var updated = new UserPreference
                {
                    Id = existing.Id,
                    SchoolId = schoolId,
                    UserId = userId,
                    PreferenceKey = key,
                    PreferenceValue = value,
                    UpdatedAt = now
                };
                // Only the value and timestamp change; the row is matched by Id alone, taken from
                // FindAsync.
                await _dataAccess.SaveDataAsync(@"
                UPDATE userpreferences
                   SET PreferenceValue = @PreferenceValue, UpdatedAt = @UpdatedAt
                 WHERE Id = @Id;", updated, ConnName);
                await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, existing.Id, updated);
            }
            else
            {
                // A new row takes an id from the generator keyed by this table and school.
                var inserted = new UserPreference
                {
                    Id = await _idGenerator.NextIdAsync(Table, schoolId),
                    SchoolId = schoolId,
                    UserId = userId,
                    PreferenceKey = key,
                    PreferenceValue = value,
                    UpdatedAt = now
                };
                await _dataAccess.SaveDataAsync(@"
            INSERT INTO userpreferences (Id, SchoolId, UserId, PreferenceKey, PreferenceValue, UpdatedAt)
            VALUES (@Id, @SchoolId, @UserId, @PreferenceKey, @PreferenceValue, @UpdatedAt);", inserted, ConnName);
                await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, inserted.Id, inserted);
            }
        }

        /// <summary>
        /// Same query as GetAsync, but it returns the whole row so SetAsync can reuse its Id.
        /// </summary>
        private async Task<UserPreference?> FindAsync(long schoolId, long userId, string key)
        {
            const string sql = "SELECT " + Columns + " FROM userpreferences WHERE SchoolId = @SchoolId AND UserId = @UserId AND PreferenceKey = @Key LIMIT 1;";
            var rows = await _dataAccess.LoadDataAsync<UserPreference, object>(
                sql, new { SchoolId = schoolId, UserId = userId, Key = key }, ConnName);
            return rows.FirstOrDefault();
        }
    }
}
