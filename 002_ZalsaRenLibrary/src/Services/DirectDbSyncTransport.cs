/*
 * Moves sync data straight between databases over the "Remote" connection. A push replays each
 * local log inside one central transaction and stamps it with a reserved server sequence. A pull
 * pages through other devices' logs by that sequence, and enrolment claims device ordinals one row
 * at a time. The snapshot methods give a bootstrapping device per-table row counts and a sequence
 * watermark, then keyset-paged rows and row states, always filtered to one school. Each method
 * opens its own connection or goes through the data-access helper, so calls share nothing but the
 * two injected dependencies.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// <see cref="ISyncTransport"/> implemented as a straight database-to-database
/// copy, used when the central server is LAN-only and thus cannot expose an
/// HTTP sync endpoint (<see cref="HttpSyncTransport"/>).
///
/// Logs are replayed through <see cref="SyncReplayEngine"/> — the same code
/// the server uses — so a record is written identically whichever path moved it.
/// </summary>
public sealed class DirectDbSyncTransport : ISyncTransport
{
    private readonly IDataAccess _remote;
    private readonly SyncReplayEngine _replay;

    private const string RemoteConn = "Remote";

    public DirectDbSyncTransport(IDataAccess remoteDataAccess, SyncReplayEngine replayEngine)
    {
        _remote = remoteDataAccess ?? throw new ArgumentNullException(nameof(remoteDataAccess));
        _replay = replayEngine ?? throw new ArgumentNullException(nameof(replayEngine));
    }

    // ---------------------------------------------------------------
    // Availability
    // ---------------------------------------------------------------

    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            return await _remote.TestConnectionAsync(RemoteConn);
        }
        catch
        {
            return false;
        }
    }

    // ---------------------------------------------------------------
    // Push (local -> remote)
    // ---------------------------------------------------------------

    public async Task<SyncPushResponse> PushLogsAsync(SyncPushRequest request)
    {
        // Logs are replayed in creation order, with Id breaking ties between logs stamped at the
        // same instant, so a later change to a row lands after an earlier one and the sequence
        // numbers follow that order.
        var ordered = request.Logs
            .OrderBy(l => l.CreatedAt)
            .ThenBy(l => l.Id)
            .ToList();

        var results = new List<SyncLogPushResult>(ordered.Count);

        // An empty batch returns before any connection is opened, so no sequence numbers are
        // reserved.
        if (ordered.Count == 0)
            return new SyncPushResponse { Results = results };

        using var connection = await _remote.OpenConnectionAsync(RemoteConn);
        using var transaction = connection.BeginTransaction();

        // The returned value is used as the first of ordered.Count consecutive sequence numbers,
        // reserved inside the same transaction; each successful log takes the next one.
        var nextSeq = await SyncSequenceAllocator.ReserveAsync(
            connection, transaction, request.SchoolId, ordered.Count);

        foreach (var log in ordered)
        {
            // Each log gets its own savepoint, reusing one name, so a failing log can be undone on
            // its own while the logs before it stay in the open transaction.
            await connection.ExecuteAsync(
                new CommandDefinition("SAVEPOINT sp_log;", transaction: transaction));
            try
            {
                await _replay.ReplayAsync(connection, transaction, log, DbDialect.MySQL);
                // The nextSeq++ argument is evaluated only after ReplayAsync succeeds, so a log
                // whose replay throws takes no number; with 5 reserved and the second log failing,
                // the other four take the first four numbers and the fifth stays unassigned.
                await InsertCentralLogAsync(connection, transaction, log, request.DeviceId, nextSeq++);

                // Mirror the HTTP path: let the catch-up pull skip this log's rows.
                await SyncIdWatermark.RecordAsync(
                    connection, transaction, request.SchoolId, SyncIdWatermark.From(log));

                results.Add(new SyncLogPushResult { LogId = log.Id, Success = true });
            }
            catch (Exception ex)
            {
                // Rolling back to the savepoint undoes this log's replay, insert and watermark
                // writes, and the loop goes on; if this statement itself throws, the method leaves
                // before Commit and nothing from the batch is committed.
                await connection.ExecuteAsync(
                    new CommandDefinition("ROLLBACK TO SAVEPOINT sp_log;", transaction: transaction));
                results.Add(new SyncLogPushResult
                {
                    LogId = log.Id,
                    Success = false,
                    Error = Truncate(ex.Message),
                    Retryable = SyncFailureClassifier.IsRetryable(ex),
                });
            }
        }

        transaction.Commit();
        return new SyncPushResponse { Results = results };
    }

    // ---------------------------------------------------------------
    // Pull (remote -> local)
    // ---------------------------------------------------------------

    public async Task<SyncPullResponse> FetchLogsAsync(
        long schoolId, string deviceId, long sinceSeq, DateTime since, long sinceId, int maxBatch)
    {
        try
        {
            // Keyset paging on ServerSeq: the caller passes the highest sequence it has applied,
            // and rows whose SourceDeviceId is the requesting device are left out because they
            // came from it.
            const string sql = """
SELECT Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL,
       RetryCount, CreatedAt, ServerSeq
FROM synchronizationlogs
WHERE SchoolId       = @SchoolId
  AND SourceDeviceId != @DeviceId
  AND ServerSeq      > @SinceSeq
ORDER BY ServerSeq ASC
LIMIT @Batch;
""";
            var logs = await _remote.LoadDataAsync<SyncLogDto, object>(sql,
                new { SchoolId = schoolId, DeviceId = deviceId, SinceSeq = sinceSeq, Batch = maxBatch },
                connectionStringName: RemoteConn);

            // HasMore is true whenever a full batch came back, so with maxBatch 200 and exactly
            // 200 rows left the next pull returns none. ServerTimestamp comes from this process's
            // UTC clock, not the database's.
            return new SyncPullResponse
            {
                Logs = logs,
                ServerTimestamp = DateTime.UtcNow,
                HasMore = logs.Count == maxBatch,
            };
        }
        catch (Exception)
        {
            // Keep the cursor where it is and let the next cycle try again.
            throw;
        }
    }

    // ---------------------------------------------------------------
    // Enrolment
    // ---------------------------------------------------------------

    public async Task<DeviceEnrollResponse> EnrollDeviceAsync(DeviceEnrollRequest request)
    {
        // Ordinals are claimed one by one with no enclosing transaction, so ordinals inserted
        // before a conflict stay registered; an empty Ordinals list gives no conflicts.
        var conflicts = new List<OrdinalConflict>();

        foreach (var ordinal in request.Ordinals)
        {
            var held = (await _remote.LoadDataAsync<string, object>(
                "SELECT DeviceId FROM deviceregistry WHERE SchoolId = @SchoolId AND Ordinal = @Ordinal;",
                new { SchoolId = request.SchoolId, Ordinal = ordinal },
                connectionStringName: RemoteConn)).FirstOrDefault();

            // An ordinal already held by this same device counts as enrolled and is skipped, which
            // makes re-enrolling harmless; only a different holder is a conflict.
            if (held is not null)
            {
                if (!string.Equals(held, request.DeviceId, StringComparison.Ordinal))
                    conflicts.Add(new OrdinalConflict { Ordinal = ordinal, HeldByDeviceId = held });
                continue;
            }

            try
            {
                await _remote.SaveDataAsync(
                    """
INSERT INTO deviceregistry (SchoolId, DeviceId, Ordinal, EnrolledAt)
VALUES (@SchoolId, @DeviceId, @Ordinal, CURRENT_TIMESTAMP(6));
""",
                    new { SchoolId = request.SchoolId,
                          DeviceId = request.DeviceId,
                          Ordinal = ordinal },
                    connectionStringName: RemoteConn);
            }
            catch (Exception ex) when (IsDuplicateKey(ex))
            {
                // A duplicate key means another device inserted this ordinal between the lookup
                // and the insert, so the holder is read again, or reported as "unknown" if the row
                // is gone. Other exceptions propagate out of the method.
                var heldNow = (await _remote.LoadDataAsync<string, object>(
                    "SELECT DeviceId FROM deviceregistry WHERE SchoolId = @SchoolId AND Ordinal = @Ordinal;",
                    new { SchoolId = request.SchoolId, Ordinal = ordinal },
                    connectionStringName: RemoteConn)).FirstOrDefault() ?? "unknown";

                if (!string.Equals(heldNow, request.DeviceId, StringComparison.Ordinal))
                    conflicts.Add(new OrdinalConflict { Ordinal = ordinal, HeldByDeviceId = heldNow });
            }
        }

        return new DeviceEnrollResponse { Conflicts = conflicts };
    }

    // ---------------------------------------------------------------
    // Bootstrap snapshot
    // ---------------------------------------------------------------

    public async Task<SnapshotManifest?> FetchSnapshotManifestAsync(long schoolId)
    {
        using var connection = await _remote.OpenConnectionAsync(RemoteConn);

        // NextSeq is read before any counting and becomes the manifest's watermark; a school with
        // no syncsequence row gets 0.
        var watermark = await connection.ExecuteScalarAsync<long?>(
            "SELECT NextSeq FROM syncsequence WHERE SchoolId = @SchoolId;",
            new { SchoolId = schoolId }) ?? 0L;

        var tables = new List<SnapshotTableCount>();
        long total = 0;

        foreach (var table in SyncSnapshotTables.All)
        {
            long count;
            try
            {
                // Table and column names cannot be passed as parameters, so they
                // are spliced in — but only ever from SyncSnapshotTables, a fixed
                // allow-list. Nothing caller-supplied reaches this SQL.
                count = await connection.ExecuteScalarAsync<long>(
                    $"SELECT COUNT(*) FROM `{table}` WHERE {SyncSnapshotTables.OwnershipPredicate(table)};",
                    new { SchoolId = schoolId });
            }
            catch (MySqlConnector.MySqlException ex) when (ex.ErrorCode == MySqlConnector.MySqlErrorCode.NoSuchTable)
            {
                // A table that does not exist yet (pending migration) is no rows.
                continue;
            }

            if (count == 0) continue;

            tables.Add(new SnapshotTableCount { TableName = table, Rows = count });
            total += count;
        }

        if (total == 0) return null;

        return new SnapshotManifest
        {
            SchoolId = schoolId,
            WatermarkSeq = watermark,
            TotalRows = total,
            Tables = tables,
        };
    }

    public async Task<SnapshotPage> FetchSnapshotPageAsync(long schoolId, string tableName, long afterId, int maxRows)
    {
        // The name must pass both the snapshot list and the identifier check before it is spliced
        // into the SQL below.
        if (!SyncSnapshotTables.IsSnapshotable(tableName) || !SyncReplayEngine.IsSafeIdentifier(tableName))
            throw new InvalidOperationException($"Table '{tableName}' cannot be snapshotted.");

        using var connection = await _remote.OpenConnectionAsync(RemoteConn);

        // The ownership filter is what stops one school's snapshot from carrying
        // another school's rows on a shared central database.
        var sql =
$"""
SELECT * FROM `{tableName}`
WHERE {SyncSnapshotTables.OwnershipPredicate(tableName)} AND Id > @AfterId
ORDER BY Id ASC
LIMIT @MaxRows;
""";

        // Dapper's dynamic rows are cast to dictionaries and copied into plain Dictionary
        // instances keyed by column name, so the page holds ordinary values rather than Dapper row
        // objects.
        var rows = (await connection.QueryAsync(sql, new { SchoolId = schoolId, AfterId = afterId, MaxRows = maxRows }))
            .Cast<IDictionary<string, object?>>()
            .Select(r => new Dictionary<string, object?>(r))
            .ToList();

        // LastId is the last row's Id, or afterId on an empty page, so passing it back resumes
        // correctly; afterId 0 with rows 3, 7, 9 gives LastId 9.
        return new SnapshotPage
        {
            TableName = tableName,
            Rows = rows,
            HasMore = rows.Count == maxRows,
            LastId = rows.Count == 0 ? afterId : Convert.ToInt64(rows[^1]["Id"]),
        };
    }

    public async Task<IReadOnlyList<SnapshotRowState>> FetchSnapshotRowStateAsync(
        long schoolId, string? afterTable, long afterEntityId, int maxRows)
    {
        const string sql = """
SELECT EntityName, EntityId, LastChangeAt, LastLogId, IsDeleted
FROM syncrowstate
WHERE SchoolId = @SchoolId
  AND (EntityName > @AfterTable
       OR (EntityName = @AfterTable AND EntityId > @AfterEntityId))
ORDER BY EntityName ASC, EntityId ASC
LIMIT @MaxRows;
""";
        // A null afterTable becomes an empty string, so the first call matches every non-empty
        // EntityName and starts from the beginning of the (EntityName, EntityId) order.
        return await _remote.LoadDataAsync<SnapshotRowState, object>(sql,
            new { SchoolId = schoolId, AfterTable = afterTable ?? "", AfterEntityId = afterEntityId, MaxRows = maxRows },
            connectionStringName: RemoteConn);
    }

    // ---------------------------------------------------------------
    // Id watermarks
    // ---------------------------------------------------------------

    public async Task<IdWatermarkResponse> FetchIdWatermarksAsync(long schoolId)
    {
        // NextValue is aliased to MaxId so rows map onto IdWatermark; the value is the
        // per-(ordinal, table) counter that IdGenerator advances.
        var watermarks = await _remote.LoadDataAsync<IdWatermark, object>(
            """
SELECT Ordinal, TableName, NextValue AS MaxId
FROM idsequence
WHERE SchoolId = @SchoolId;
""",
            new { SchoolId = schoolId },
            connectionStringName: RemoteConn);

        return new IdWatermarkResponse { Watermarks = watermarks };
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    /// <summary>MySQL error 1062 (ER_DUP_ENTRY).</summary>
    private static bool IsDuplicateKey(Exception ex)
        => ex is MySqlConnector.MySqlException mySql && (int)mySql.ErrorCode == 1062;

    /// <summary>
    /// SourceDeviceId is taken from the request's DeviceId, which FetchLogsAsync filters on. On a
    /// duplicate key only Status is set to 'Synced', so a log pushed again keeps its first
    /// ServerSeq and fields.
    /// </summary>
    private static async Task InsertCentralLogAsync(
        IDbConnection connection, IDbTransaction transaction,
        SyncLogDto log, string deviceId, long serverSeq)
    {
        await connection.ExecuteAsync(
            """
INSERT INTO synchronizationlogs
    (Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL,
     SourceDeviceId, RetryCount, CreatedAt, UpdatedAt, Status, ServerSeq)
VALUES
    (@Id, @SchoolId, @EntityId, @EntityName, @OperationType, @PayloadSQL,
     @DeviceId, 0, @CreatedAt, CURRENT_TIMESTAMP, 'Synced', @ServerSeq)
ON DUPLICATE KEY UPDATE Status = 'Synced';
""",
            new
            {
                log.Id, log.SchoolId, log.EntityId, log.EntityName,
                log.OperationType, log.PayloadSQL,
                DeviceId = deviceId, log.CreatedAt, ServerSeq = serverSeq,
            },
            transaction: transaction);
    }

    private static string Truncate(string s) => s.Length <= 500 ? s : s[..500];

    // ---------------------------------------------------------------
    // Pre-registration username reservation
    // ---------------------------------------------------------------

    /// <summary>
    /// A direct query of the central users table, used when no HTTP sync
    /// server is available.
    /// </summary>
    public async Task<UserNameReservationResponse> ReserveUserNameAsync(UserNameReservationRequest request)
    {
        // The name is trimmed and lower-cased before any check; a null request or null name
        // becomes empty and is rejected as Invalid, as are names over 100 characters or with inner
        // whitespace.
        var name = request?.UserName?.Trim().ToLowerInvariant() ?? string.Empty;

        if (name.Length == 0 || name.Length > 100 || name.Any(char.IsWhiteSpace))
            return new UserNameReservationResponse { Reserved = false, Reason = "Invalid" };

        try
        {
            const string sql = "SELECT COUNT(1) FROM users WHERE UserName = @UserName;";
            // Only a count is read and no row is written, so Reserved means the name was free at
            // query time, not that it is held. An empty result gives 0 and counts as free.
            var count = (await _remote.LoadDataAsync<long, object>(sql,
                new { UserName = name },
                connectionStringName: RemoteConn)).FirstOrDefault();

            return count <= 0
                ? new UserNameReservationResponse { Reserved = true,  Reason = "Free" }
                : new UserNameReservationResponse { Reserved = false, Reason = "InUse" };
        }
        catch (Exception)
        {
            // Fail closed: the name is reported as not available right now.
            return new UserNameReservationResponse { Reserved = false, Reason = "Offline" };
        }
    }
}
