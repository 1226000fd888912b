/*
 * Stores free-form key/value settings per school in schoolsettings. SetAsync is an upsert. It
 * looks the key up with FindAsync, then either updates that row's value, time and editor, or
 * inserts a new row with an Id from IIdGenerator. It then logs the matching UPDATE or INSERT to
 * ISyncTracker after the write. Blank keys are ignored for both reading and writing.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Preferences;

namespace ZalsaRen.Library.Repositories;

public class SchoolSettingRepository : ISchoolSettingRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    private const string Table = "schoolsettings";
    private const string Columns = "Id, SchoolId, SettingKey, SettingValue, UpdatedAt, UpdatedBy";

    public SchoolSettingRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(long schoolId)
    {
        const string sql = $"SELECT {Columns} FROM schoolsettings WHERE SchoolId = @SchoolId;";
        var rows = await _dataAccess.LoadDataAsync<SchoolSetting, object>(sql, new { SchoolId = schoolId }, ConnName, false);
        // Keys are compared ignoring case, so if rows hold both Color and color, whichever row is
        // read last overwrites the other in the dictionary.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
            dict[r.SettingKey] = r.SettingValue;
        return dict;
    }

    public async Task<string?> GetAsync(long schoolId, string key)
    {
        // A blank key returns null, the same result as a key that has no row.
        if (string.IsNullOrWhiteSpace(key)) return null;
        var row = await FindAsync(schoolId, key);
        return row?.SettingValue;
    }

    public async Task SetAsync(long schoolId, string key, string value, long? updatedBy = null)
    {
        // A blank key is dropped silently rather than throwing.
        if (string.IsNullOrWhiteSpace(key)) return;
        var existing = await FindAsync(schoolId, key);
        var now = DateTime.UtcNow;

        if (existing != null)
        {
            // The existing Id is kept. SettingKey is set on this object, but the UPDATE does not
            // write it, so the stored key text stays as it was.
            var updated = new SchoolSetting
            {
                Id = existing.Id,
                SchoolId = schoolId,
                SettingKey = key,
                SettingValue = value,
                UpdatedAt = now,
                UpdatedBy = updatedBy
            };
            await _dataAccess.SaveDataAsync(@"
                UPDATE schoolsettings
                   SET SettingValue = @SettingValue, UpdatedAt = @UpdatedAt, UpdatedBy = @UpdatedBy
                 WHERE Id = @Id;",
                updated, ConnName, false);
            // The change is logged under the existing row's Id, which is the row just updated.
            await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, existing.Id, updated);
        }
        else
        {
            var inserted = new SchoolSetting
            {
                Id = await _idGenerator.NextIdAsync(Table, schoolId),
                SchoolId = schoolId,
                SettingKey = key,
                SettingValue = value,
                UpdatedAt = now,
                UpdatedBy = updatedBy
            };
            await _dataAccess.SaveDataAsync(@"
            INSERT INTO schoolsettings (Id, SchoolId, SettingKey, SettingValue, UpdatedAt, UpdatedBy)
            VALUES (@Id, @SchoolId, @SettingKey, @SettingValue, @UpdatedAt, @UpdatedBy);",
                inserted, ConnName, false);
            await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, inserted.Id, inserted);
        }
    }

    private async Task<SchoolSetting?> FindAsync(long schoolId, string key)
    {
        // LIMIT 1 with FirstOrDefault returns a single row even if a key appears more than once
        // for the school, and null if it is absent.
        const string sql = $"SELECT {Columns} FROM schoolsettings WHERE SchoolId = @SchoolId AND SettingKey = @Key LIMIT 1;";
        return (await _dataAccess.LoadDataAsync<SchoolSetting, object>(sql, new { SchoolId = schoolId, Key = key }, ConnName, false)).FirstOrDefault();
    }
}
