/*
 * Reads and writes a school's report-card signatories, rows of Kind 'Signature' or 'Stamp' in the
 * schoolsignatories table. Every query is scoped by SchoolId, and every read hides soft-deleted
 * rows, meaning those with DeletedAt set. SaveAsync chooses insert or update from the Id and sets
 * the timestamps and RowVersion on the caller's object. After a default signature is written, it
 * calls ClearOtherDefaultsAsync to demote the others. Each write is followed by a sync log call
 * whose failure is swallowed, so the database write stands even when logging throws.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// CRUD for the school's report-card signatures and the single official
/// stamp, each optionally carrying an encrypted image. Every change is
/// logged through <see cref="ISyncTracker"/> on a best-effort basis.
/// </summary>
public class SchoolSignatoryRepository : ISchoolSignatoryRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;

    private const string ConnName = "Default";
    private const string Table = "schoolsignatories";
    /// <summary>
    /// Shared column list for every SELECT, so each query returns the full row that maps onto
    /// SchoolSignatory.
    /// </summary>
    private const string Columns = @"Id, SchoolId, Kind, Name, TitleEn, TitleFr, IsDefault, SortOrder,
        ImageCipher, ImageIv, ImageTag, ImageSalt, ImageSha256, ImageWidth, ImageHeight, ImageBytes,
        CreatedAt, UpdatedAt, DeletedAt, RowVersion";
    /// <summary>
    /// Signatures map to 0 and stamps to 1, so signatures come first, then each group sorts by
    /// SortOrder and Name; e.g. a stamp with SortOrder 0 still follows a signature with SortOrder
    /// 5.
    /// </summary>
    private const string Order = "ORDER BY CASE WHEN Kind = 'Stamp' THEN 1 ELSE 0 END, SortOrder, Name";

    public SchoolSignatoryRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>Lists all non-deleted signatories and the stamp (signatures first by SortOrder, then stamps).</summary>
    public async Task<IReadOnlyList<SchoolSignatory>> GetAllAsync(long schoolId)
    {
        const string sql = $@"SELECT {Columns} FROM {Table} WHERE SchoolId = @SchoolId AND DeletedAt IS NULL {Order};";
        var rows = await _dataAccess.LoadDataAsync<SchoolSignatory, object>(
            sql, new { SchoolId = schoolId }, ConnName);

        return rows.ToList();
    }

    /// <summary>Signatures only (Kind = 'Signature'), ordered by SortOrder, then Name.</summary>
    public async Task<IReadOnlyList<SchoolSignatory>> GetSignaturesAsync(long schoolId)
    {
        const string sql = $@"SELECT {Columns} FROM {Table}
                     WHERE SchoolId = @SchoolId AND DeletedAt IS NULL AND Kind = @Kind {Order};";
        var rows = await _dataAccess.LoadDataAsync<SchoolSignatory, object>(
            sql, new { SchoolId = schoolId, Kind = "Signature" }, ConnName);

        return rows.ToList();
    }

    /// <summary>The school's single stamp, or null when none uploaded.</summary>
    public async Task<SchoolSignatory?> GetStampAsync(long schoolId)
    {
        const string sql = $@"SELECT {Columns} FROM {Table}
                     WHERE SchoolId = @SchoolId AND DeletedAt IS NULL AND Kind = @Kind {Order};";
        var rows = await _dataAccess.LoadDataAsync<SchoolSignatory, object>(
            sql, new { SchoolId = schoolId, Kind = "Stamp" }, ConnName);

        // If more than one live stamp row exists, the first in Order (lowest SortOrder, then Name)
        // is returned; null when there are none.
        return rows.FirstOrDefault();
    }

    public async Task<SchoolSignatory?> GetAsync(long schoolId, long id)
    {
        // Filtering on SchoolId as well as Id means an Id from another school yields null, as does
        // a soft-deleted row.
        const string sql = $@"SELECT {Columns} FROM {Table} WHERE Id = @Id AND SchoolId = @SchoolId AND DeletedAt IS NULL;";
        var rows = await _dataAccess.LoadDataAsync<SchoolSignatory, object>(
            sql, new { Id = id, SchoolId = schoolId }, ConnName);

        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Insert (Id &lt;= 0) or update (Id &gt; 0). Enforces the single-IsDefault-signature rule
    /// by demoting other signatures, and the 0-or-1-stamp rule by refusing a second stamp.
    /// </summary>
    public async Task<long> SaveAsync(
        long schoolId,
        SchoolSignatory signatory)
    {
        ArgumentNullException.ThrowIfNull(signatory);
        // The comparison is exact and case-sensitive, so 'stamp' or 'Signature ' is rejected
        // before anything is written.
        if (signatory.Kind != "Signature" && signatory.Kind != "Stamp")
            throw new ArgumentException($"Unknown signatory kind '{signatory.Kind}'.", nameof(signatory));

        // The caller's object is changed in place: SchoolId and UpdatedAt are always set, and on
        // insert also Id, CreatedAt and RowVersion.
        signatory.SchoolId = schoolId;
        signatory.UpdatedAt = DateTime.UtcNow;
        // A stamp can never be the default, which also keeps it out of the demotion step at the
        // end.
        if (signatory.Kind == "Stamp") signatory.IsDefault = false;

        if (signatory.Id <= 0)
        {
            // The one-stamp rule is checked only on insert, through GetStampAsync, which ignores
            // soft-deleted stamps, so a deleted stamp does not block a new one.
            if (signatory.Kind == "Stamp" && await GetStampAsync(schoolId) is not null)
                throw new InvalidOperationException("This school already has a stamp; edit or delete it first.");

            signatory.Id = await _idGenerator.NextIdAsync(Table, schoolId);
            // CreatedAt copies UpdatedAt so a new row has identical creation and update times.
            signatory.CreatedAt = signatory.UpdatedAt;
            signatory.RowVersion = 1;

            const string insertSql = @"
                INSERT INTO schoolsignatories (Id, SchoolId, Kind, Name, TitleEn, TitleFr, IsDefault, SortOrder,
        ImageCipher, ImageIv, ImageTag, ImageSalt, ImageSha256, ImageWidth, ImageHeight, ImageBytes,
        CreatedAt, UpdatedAt, DeletedAt, RowVersion)
                VALUES (@Id, @SchoolId, @Kind, @Name, @TitleEn, @TitleFr, @IsDefault, @SortOrder,
                        @ImageCipher, @ImageIv, @ImageTag, @ImageSalt, @ImageSha256,
                        @ImageWidth, @ImageHeight, @ImageBytes,
                        @CreatedAt, @UpdatedAt, @DeletedAt, @RowVersion);";

            await _dataAccess.SaveDataAsync(insertSql, signatory, ConnName);

            try
            {
                await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, signatory.Id, signatory);
            }
            catch { /* best-effort, never fails a successful save */ }
        }
        else
        {
            // The new version is the caller's value plus one; e.g. a row loaded with RowVersion 3
            // is written back as 4. The WHERE clause matches on Id and SchoolId only, and
            // CreatedAt and DeletedAt are left as stored.
            signatory.RowVersion += 1;

            const string updateSql = @"
                UPDATE schoolsignatories
                SET Kind = @Kind, Name = @Name, TitleEn = @TitleEn, TitleFr = @TitleFr,
                    IsDefault = @IsDefault, SortOrder = @SortOrder,
                    ImageCipher = @ImageCipher, ImageIv = @ImageIv, ImageTag = @ImageTag,
                    ImageSalt = @ImageSalt, ImageSha256 = @ImageSha256,
                    ImageWidth = @ImageWidth, ImageHeight = @ImageHeight, ImageBytes = @ImageBytes,
                    UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
                WHERE Id = @Id AND SchoolId = @SchoolId;";

            await _dataAccess.SaveDataAsync(updateSql, signatory, ConnName);

            try
            {
                await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, signatory.Id, signatory);
            }
            catch { }
        }

        // Enforce the single-default rule after the row is saved.
        if (signatory.Kind == "Signature" && signatory.IsDefault)
            await ClearOtherDefaultsAsync(schoolId, signatory.Id);

        return signatory.Id;
    }

    /// <summary>Soft-deletes a signatory; always returns true.</summary>
    public async Task<bool> DeleteAsync(
        long schoolId,
        long id)
    {
        // Soft delete: the row stays, DeletedAt and UpdatedAt get the same UTC instant, RowVersion
        // is bumped in SQL, and every read above then skips it.
        const string sql = @"UPDATE schoolsignatories SET DeletedAt = @Now, UpdatedAt = @Now, RowVersion = RowVersion + 1
                     WHERE Id = @Id AND SchoolId = @SchoolId;";

        var now = DateTime.UtcNow;
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId, Now = now }, ConnName);

        try
        {
            // The DELETE log carries no payload, only the table, school and Id.
            await _syncTracker.LogChangeAsync(Table, "DELETE", schoolId, id, null);
        }
        catch { }

        return true;
    }

    /// <summary>
    /// Demotes every other live signature of the school that is still marked default, leaving
    /// keepId untouched; stamps are never matched since the query filters on Kind.
    /// </summary>
    private async Task ClearOtherDefaultsAsync(
        long schoolId,
        long keepId)
    {
        const string sql = $@"SELECT {Columns} FROM {Table}
                     WHERE SchoolId = @SchoolId AND DeletedAt IS NULL AND Kind = @Kind
                       AND IsDefault = 1 AND Id <> @KeepId;";

        var others = await _dataAccess.LoadDataAsync<SchoolSignatory, object>(
            sql, new { SchoolId = schoolId, Kind = "Signature", KeepId = keepId }, ConnName);

        // Only IsDefault, UpdatedAt and RowVersion change; the other bound properties of the row
        // are ignored by this statement.
        const string demoteSql = @"UPDATE schoolsignatories SET IsDefault = 0, UpdatedAt = @UpdatedAt, RowVersion = @RowVersion
                                   WHERE Id = @Id AND SchoolId = @SchoolId;";

        foreach (var other in others)
        {
            other.IsDefault = false;
            other.UpdatedAt = DateTime.UtcNow;
            // Each demoted row gets its own UpdatedAt and a RowVersion one above the value just
            // read, and is logged as a separate UPDATE with the full row.
            other.RowVersion += 1;
            await _dataAccess.SaveDataAsync(demoteSql, other, ConnName);

            try
            {
                await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, other.Id, other);
            }
            catch { }
        }
    }
}
