/*
 * Keeps a per-school catalogue of photo files in the photoassets table, one row per (school,
 * category, file name) holding the latest hash, size, deleted flag, change time, author and change
 * number. RecordSavedAsync and RecordDeletedAsync both go through WriteAsync, which checks the
 * names, locks the existing row, answers an exact repeat with Unchanged and an older or equal
 * timestamp with SkippedStale, and otherwise upserts the row with a fresh Seq. Deletions are
 * stored as rows flagged IsDeleted, so they show up in the change feed like saves.
 * ChangesSinceAsync pages through rows in ascending Seq, and FindAsync reads one row without
 * locking.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.Photos;

namespace ZalsaRen.Library.Services.Photos;

/// <summary>
/// The photo file catalogue.
///
/// <para>Every mutation goes through a single transaction that takes the row
/// with SELECT ... FOR UPDATE, compares it to the incoming write, and only then
/// allocates a sequence value, so a refused write never spends one.</para>
/// </summary>
public sealed class PhotoAssetCatalog : IPhotoAssetCatalog
{
    private readonly IDataAccess _db;
    private readonly string _connectionName;

    /// <summary>
    /// Only db is null-checked; connectionName is passed as given to every OpenConnectionAsync
    /// call.
    /// </summary>
    public PhotoAssetCatalog(IDataAccess db, string connectionName = "Default")
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _connectionName = connectionName;
    }

    // ------------------------------------------------------------------
    // Writes
    // ------------------------------------------------------------------
    public Task<PhotoWriteResult> RecordSavedAsync(long schoolId, string category, string fileName,
        string sha256, int byteSize, DateTime changedAtUtc, string changedBy, CancellationToken ct = default)
        => WriteAsync(schoolId, category, fileName, sha256, byteSize, isDeleted: false, changedAtUtc, changedBy, ct);

    /// <summary>
    /// A deletion carries an empty hash and zero size, so deleting an already-deleted file matches
    /// the stored row in the repeat check and returns Unchanged.
    /// </summary>
    public Task<PhotoWriteResult> RecordDeletedAsync(long schoolId, string category, string fileName,
        DateTime changedAtUtc, string changedBy, CancellationToken ct = default)
        => WriteAsync(schoolId, category, fileName,
            sha256: "", byteSize: 0, isDeleted: true, changedAtUtc, changedBy, ct);

    private async Task<PhotoWriteResult> WriteAsync(long schoolId, string category, string fileName,
        string sha256, int byteSize, bool isDeleted, DateTime changedAtUtc, string changedBy, CancellationToken ct)
    {
        // Names are checked before any connection is opened, so a bad category or file name throws
        // ArgumentException without touching the database.
        Require(category, fileName);

        using var connection = await _db.OpenConnectionAsync(_connectionName);
        // The cast requires the opened connection to be a DbConnection; the same transaction is
        // then passed to every command so the lock, the sequence reservation and the upsert share
        // one unit of work.
        using var transaction = ((DbConnection)connection).BeginTransaction();

        // Reading the row first means refusals are visible - and a client that
        // resends the same bytes is already answered, before any allocation.
        var current = await SelectForUpdateAsync(
            connection, transaction, schoolId, category, fileName, ct);

        // Another client already applied exactly this write, and applying it
        // again would only advance the sequence for nothing.
        if (current is not null
            && current.IsDeleted == isDeleted
            && string.Equals(current.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The repeat check runs before the timestamp check and ignores ChangedAt: with a
            // stored row hashed H at 10:00, a save of H stamped 09:00 returns Unchanged, not
            // SkippedStale.
            transaction.Rollback();
            return new PhotoWriteResult { Outcome = PhotoWriteOutcome.Unchanged, Current = current };
        }

        // An equal timestamp is refused as well as an older one.
        if (current is not null && changedAtUtc <= current.ChangedAt)
        {
            // Example: stored ChangedAt 10:00, incoming save with a different hash at 10:00 or
            // 09:59 is refused; at 10:01 it goes on to get a new Seq.
            transaction.Rollback();
            return new PhotoWriteResult { Outcome = PhotoWriteOutcome.SkippedStale, Current = current };
        }

        // Only now do we spend a sequence value.
        var seq = await SyncSequenceAllocator.ReserveAsync(connection, transaction, schoolId, 1, ct);

        // This entry is returned as Current on success, so the caller sees the Seq the row now
        // carries without reading it back.
        var entry = new PhotoAssetEntry
        {
            SchoolId = schoolId,
            Category = category,
            FileName = fileName,
            Sha256 = sha256,
            ByteSize = byteSize,
            IsDeleted = isDeleted,
            ChangedAt = changedAtUtc,
            ChangedBy = changedBy,
            Seq = seq,
        };

        // The first write for a key inserts; later writes overwrite every non-key column,
        // including Seq, so the row moves to the newest position in the change feed instead of
        // adding a second row.
        await connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO photoassets
                (SchoolId, Category, FileName, Sha256, ByteSize, IsDeleted, ChangedAt, ChangedBy, Seq)
            VALUES
                (@SchoolId, @Category, @FileName, @Sha256, @ByteSize, @IsDeleted, @ChangedAt, @ChangedBy, @Seq)
            ON DUPLICATE KEY UPDATE
                Sha256    = VALUES(Sha256),
                ByteSize  = VALUES(ByteSize),
                IsDeleted = VALUES(IsDeleted),
                ChangedAt = VALUES(ChangedAt),
                ChangedBy = VALUES(ChangedBy),
                Seq       = VALUES(Seq);
            """,
            new
            {
                entry.SchoolId,
                entry.Category,
                entry.FileName,
                entry.Sha256,
                entry.ByteSize,
                entry.IsDeleted,
                entry.ChangedAt,
                entry.ChangedBy,
                entry.Seq,
            },
            transaction: transaction,
            cancellationToken: ct));

        // Nothing is visible to other readers until this commit; if the upsert throws, the
        // transaction is disposed uncommitted.
        transaction.Commit();
        return new PhotoWriteResult { Outcome = PhotoWriteOutcome.Applied, Current = entry };
    }

    // ------------------------------------------------------------------
    // Reads
    // ------------------------------------------------------------------
    public async Task<PhotoChangesResponse> ChangesSinceAsync(long schoolId, long sinceSeq, int max,
        CancellationToken ct = default)
    {
        // Zero or a negative max falls back to the default page of 100.
        if (max <= 0) max = DefaultChangesPageSize;

        using var connection = await _db.OpenConnectionAsync(_connectionName);

        // Rows with Seq strictly greater than sinceSeq are returned, so passing the last Seq of
        // one page as sinceSeq yields the next page with no overlap.
        var rows = (await connection.QueryAsync<PhotoAssetEntry>(new CommandDefinition("""
            SELECT SchoolId, Category, FileName, Sha256, ByteSize, IsDeleted, ChangedAt, ChangedBy, Seq
              FROM photoassets
             WHERE SchoolId = @SchoolId AND Seq > @SinceSeq
             ORDER BY Seq
             LIMIT @Take;
            """,
            new { SchoolId = schoolId, SinceSeq = sinceSeq, Take = max + 1 },
            cancellationToken: ct))).ToList();

        // One extra row is fetched only to detect more data: with max 100, getting 101 rows sets
        // HasMore and drops the 101st, which the next call returns first.
        bool hasMore = rows.Count > max;
        if (hasMore) rows.RemoveAt(rows.Count - 1);

        return new PhotoChangesResponse { Entries = rows, HasMore = hasMore };
    }

    /// <summary>
    /// Returns null when no row exists; a deleted file still returns its row with IsDeleted set.
    /// </summary>
    public async Task<PhotoAssetEntry?> FindAsync(long schoolId, string category, string fileName,
        CancellationToken ct = default)
    {
        // The same checks as writes apply, so an unknown category or unusable name throws instead
        // of returning null.
        Require(category, fileName);

        using var connection = await _db.OpenConnectionAsync(_connectionName);

        return await connection.QuerySingleOrDefaultAsync<PhotoAssetEntry>(new CommandDefinition("""
            SELECT SchoolId, Category, FileName, Sha256, ByteSize, IsDeleted, ChangedAt, ChangedBy, Seq
              FROM photoassets
             WHERE SchoolId = @SchoolId AND Category = @Category AND FileName = @FileName;
            """,
            new { SchoolId = schoolId, Category = category, FileName = fileName },
            cancellationToken: ct));
    }

    /// <summary>
    /// SELECT ... FOR UPDATE inside the given transaction, on the same composite
    /// key the INSERT ... ON DUPLICATE KEY UPDATE conflicts on. Two writers for
    /// one (school, category, file) therefore serialise.
    /// </summary>
    private static Task<PhotoAssetEntry?> SelectForUpdateAsync(IDbConnection connection,
        IDbTransaction transaction, long schoolId, string category, string fileName, CancellationToken ct)
        => connection.QuerySingleOrDefaultAsync<PhotoAssetEntry>(new CommandDefinition("""
            SELECT SchoolId, Category, FileName, Sha256, ByteSize, IsDeleted, ChangedAt, ChangedBy, Seq
              FROM photoassets
             WHERE SchoolId = @SchoolId AND Category = @Category AND FileName = @FileName
             FOR UPDATE;
            """,
            new { SchoolId = schoolId, Category = category, FileName = fileName },
            transaction: transaction,
            cancellationToken: ct));

    /// <summary>
    /// Uses the same category list and file-name rule as PhotoFolder, so every catalogue row names
    /// a path the folder can resolve.
    /// </summary>
    private static void Require(string category, string fileName)
    {
        if (!PhotoCategories.IsKnown(category))
            throw new ArgumentException($"'{category}' is not a photo category.", nameof(category));

        if (!PhotoFolder.IsSafeFileName(fileName))
            throw new ArgumentException($"'{fileName}' is not a usable file name.", nameof(fileName));
    }

    /// <summary>
    /// Page size used by ChangesSinceAsync when the caller passes zero or less.
    /// </summary>
    private const int DefaultChangesPageSize = 100;
}
