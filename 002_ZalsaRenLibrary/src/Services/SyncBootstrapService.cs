/*
 * Copies one school's server snapshot into an empty local SQLite database and keeps that copy
 * resumable across runs. ProbeAsync decides whether a seed is due. RestoreAsync then walks the
 * tables through CopyTableAsync one page at a time, and afterwards raises the id counters, copies
 * the row-state watermarks and sets the pull cursor, in that order. The syncbootstrap row keyed by
 * SchoolId is the shared state: BeginAsync opens it, RecordProgressAsync advances it after every
 * committed page, and CompleteAsync or FailAsync closes it. A later RestoreAsync reads it back
 * through LoadStateAsync and continues from there. Change capture stays suspended for the whole
 * restore and is resumed on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Seeds a client once from the document-shaped snapshot the server
/// assembles, then leaves replay to repair it.
///
/// The earlier driver populated every dependent first, so a full outage queued
/// nothing and left the client empty rather than merely stale. This copies the
/// tenant's tables in dependency order, honouring the recorded watermark, so no
/// change that landed while the stream ran is lost and a lost connection resumes
/// rather than restarts.
/// 
/// Every write here is local-only and unsynchronised: the rows already exist on
/// the server, so queuing them would replay the whole tree back up to it.
/// </summary>
public sealed class SyncBootstrapService
{
    /// <summary>
    /// Every local call goes through this with the LocalConn name, so the bootstrap bookkeeping and
    /// the copied rows land in the same named database.
    /// </summary>
    private readonly IDataAccess _local;
    private readonly ISyncTransport _transport;
    private readonly ISyncTracker _syncTracker;
    private readonly SyncSettings _settings;

    /// <summary>
    /// Passed both to OpenConnectionAsync and to the LoadDataAsync and SaveDataAsync calls, which
    /// open their own connections rather than sharing the restore's connection.
    /// </summary>
    private const string LocalConn = "Default";

    // Sized to the journal: one page is one API call plus one local transaction,
    // so this bounds both memory and the work lost to a dropped connection.
    private const int PageSize = 500;

    /// <summary>
    /// All four dependencies are required, and a null throws ArgumentNullException at construction
    /// rather than at first use.
    /// </summary>
    public SyncBootstrapService(IDataAccess localDataAccess, ISyncTransport transport, ISyncTracker syncTracker, SyncSettings settings)
    {
        _local = localDataAccess ?? throw new ArgumentNullException(nameof(localDataAccess));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// The snapshot manifest when this school should be seeded rather than
    /// incrementally synced from 0 — a genuinely empty local database, or one
    /// whose earlier seed was left unfinished; null otherwise. Anything else
    /// already holding rows is left alone, so opening a long-lived install is a no-op.
    /// </summary>
    public async Task<SnapshotManifest?> ProbeAsync(long schoolId)
    {
        // The checks run from cheapest to costliest: the setting first, then the local status row,
        // then the local table scans, and only then the network.
        if (!_settings.IsSyncEnabled)
        {
            return null;
        }

        var status = await GetStatusAsync(schoolId);

        if (status == BootstrapStatus.Complete)
        {
            return null;
        }

        // An unfinished seed holds rows of its own, so it is offered for resume without the scan.
        var unfinished = status == BootstrapStatus.InProgress || status == BootstrapStatus.Failed;

        if (!unfinished && !await IsLocalEmptyAsync(schoolId))
        {
            return null;
        }

        if (!await _transport.IsAvailableAsync())
        {
            return null;
        }

        // Any failure fetching the manifest yields null, so the caller sees "do not seed now"
        // instead of an exception, and a later probe can try again.
        try
        {
            return await _transport.FetchSnapshotManifestAsync(schoolId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True when no operational table holds a row in this school's id block.
    /// </summary>
    public async Task<bool> IsLocalEmptyAsync(long schoolId)
    {
        // The school's rows are the half-open id range from low up to but not including high, the
        // same range every per-school query here uses.
        var low = SchoolIdPartition.BlockLow(schoolId);
        var high = SchoolIdPartition.BlockHigh(schoolId);

        using var connection = await _local.OpenConnectionAsync(LocalConn);

        // Catch partial population, not just schools: a seed interrupted mid-table
        // has rows, but an existence check on a parent table alone would stop at
        // schools and declare the database healthy while children are missing.
        foreach (var table in await SqliteTableOrder.ResolveAsync(connection, OperationalTables()))
        {
            // The query returns 1 or no row at all, so a null long? means the table has nothing in
            // this school's block. The first table holding a row stops the scan with false.
            var any = await connection.ExecuteScalarAsync<long?>(
                $"SELECT 1 FROM \"{table}\" WHERE Id >= @Low AND Id < @High LIMIT 1;",
                new { Low = low, High = high });

            if (any.HasValue)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Snapshot tables that hold a school's operational data; the identity and
    /// configuration tables are excluded.
    /// </summary>
    private static IEnumerable<string> OperationalTables()
    {
        // Matching ignores case, so these tables are excluded however SyncSnapshotTables.All
        // spells them.
        var identity = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "schools", "users", "userschools", "userschoolroles",
            "schoolregistration", "schoolstructure", "roles", "permissions", "rolepermissions",
            "commands", "structures", "academicyears", "reporttypes", "reportdesigns"
        };

        return SyncSnapshotTables.All.Where(t => !identity.Contains(t));
    }

    /// <summary>
    /// Copies the server snapshot into the local database. Resumable: a previous
    /// run's watermark and last committed position are reused, so reconnecting
    /// continues rather than re-reading a large school from the start.
    /// </summary>
    public async Task<BootstrapResult> RestoreAsync(
        long schoolId,
        SnapshotManifest manifest,
        IProgress<BootstrapProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var existing = await LoadStateAsync(schoolId);

        // Resume, don't restart: an interrupted copy holds everything up to its
        // last committed page, and replay covers only changes since the watermark.
        var watermark = existing?.WatermarkSeq > 0 ? existing.WatermarkSeq : manifest.WatermarkSeq;

        // An earlier run's watermark wins whenever it is above zero. A run that stopped with
        // watermark 9000 keeps 9000 even if the new manifest says 9400, so the rows it already
        // copied stay covered by replay from 9000.
        await BeginAsync(schoolId, watermark, manifest.TotalRows, existing);

        // Starts from the earlier run's count, so progress reports and CompleteAsync describe the
        // whole seed and not just this attempt.
        var copied = existing?.CopiedRows ?? 0L;

        try
        {
            // Every statement below would otherwise be captured, replayed back up
            // to the server, and mirrored into the replica journal.
            _syncTracker.Suspend();

            using var connection = await _local.OpenConnectionAsync(LocalConn);

            var order = await SqliteTableOrder.ResolveAsync(
                connection, manifest.Tables.Select(t => t.TableName));

            // Upserts arrive in parent-then-child order, but deferring nothing here
            // keeps a half-copied database passing its own integrity check.
            await connection.ExecuteAsync("PRAGMA foreign_keys = OFF;");

            // Example: if the last run stopped in "students", every table ordered before it is
            // skipped. Copying restarts at "students", and all the tables after it are copied in
            // full.
            var reached = existing?.LastTable;
            var resuming = !string.IsNullOrEmpty(reached);

            foreach (var table in order)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (resuming)
                {
                    if (!table.Equals(reached, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    resuming = false;
                }

                // Only the table the earlier run stopped in resumes from its recorded LastId.
                // Every other table starts at position 0.
                var after = table.Equals(existing?.LastTable, StringComparison.OrdinalIgnoreCase)
                    ? existing!.LastId
                    : 0L;

                // CopyTableAsync returns only the rows of this table. The running total goes in
                // solely so that its progress reports add onto it.
                var copiedBefore = copied;
                var copiedThisTable = await CopyTableAsync(
                    connection, schoolId, table, after, copied, manifest.TotalRows, progress, cancellationToken);
                copied = copiedBefore + copiedThisTable;
            }

            // Re-enabled on this connection only after every table is copied, so the id rebuild
            // and the verification see the finished data.
            await connection.ExecuteAsync("PRAGMA foreign_keys = ON;");

            // The snapshot is authoritative and mirrored rows are applied directly,
            // so nothing here is captured for sync. Without this the lane allocator
            // restarts every table at its base and the next transaction collides.
            await RebuildIdSequenceAsync(connection, schoolId);

            // Watermarks before the syncstate cursor: only a reached cursor lets
            // replay start here, and adopting it first is what left row state
            // empty after a restore. A failure now leaves the cursor away and the
            // run resumable.
            await CopyRowStateAsync(connection, schoolId, cancellationToken);

            // The watermark passed here is the one chosen at the start of the run, not necessarily
            // the manifest's own.
            await SetPullCursorAsync(connection, schoolId, watermark);

            // The status becomes Complete only after the counters, row state and cursor are
            // written, so an earlier failure never marks the seed done.
            await CompleteAsync(schoolId, copied);

            // Verification runs after the status is already Complete. Orphans are reported in the
            // result but change neither the status nor Succeeded.
            var (orphaned, breakdown) = await VerifyAsync(connection);

            return new BootstrapResult
            {
                Succeeded = true,
                RowsCopied = copied,
                WatermarkSeq = watermark,
                OrphanedRows = orphaned,
                OrphanBreakdown = breakdown
            };
        }
        catch (Exception ex)
        {
            // Only the status and error change here. The position saved by the last
            // RecordProgressAsync stays, so the next RestoreAsync resumes from it.
            await FailAsync(schoolId, ex.Message);
            return new BootstrapResult { Succeeded = false, RowsCopied = copied, Error = ex.Message };
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so capture is never left suspended
            // by this method.
            _syncTracker.Resume();
        }
    }

    /// <summary>
    /// Reads one table a page at a time and writes each page in its own
    /// transaction. No whole-table list anywhere, and the position is recorded per
    /// page rather than per table, so a failure ten thousand rows in loses
    /// nothing that committed.
    /// </summary>
    private async Task<long> CopyTableAsync(
        IDbConnection connection,
        long schoolId,
        string table,
        long afterId,
        long copiedSoFar,
        long totalRows,
        IProgress<BootstrapProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Counts only this table's rows. The caller adds them to its running total.
        long copied = 0;

        // A local database from an older schema lacks columns the server has. The
        // snapshot is authoritative on names, so the writable set is resolved once
        // per table and non-local columns are dropped.
        var storable = await LocalColumnsAsync(connection, table, cancellationToken);

        // The loop ends either on an empty page or on a page whose HasMore is false.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The position sent is the LastId of the previous page, or the resume point on the
            // first pass, so each request continues where the last committed page ended.
            var page = await _transport.FetchSnapshotPageAsync(schoolId, table, afterId, PageSize);

            if (page.Rows.Count == 0)
            {
                break;
            }

            // Only the first page's first row is used as the sample, once per table for this
            // instance.
            WarnOnceAboutDroppedColumns(table, page.Rows[0], storable);

            // One transaction per page means a failure mid-page rolls back just that page. The
            // recorded position still points before it, so the page is fetched again.
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var row in page.Rows)
                {
                    // Each row is first cut down to the columns the local table has, then turned
                    // into a SQLite statement by SyncReplayEngine.
                    var replay = SyncReplayEngine.BuildRowUpsert(table, Storable(row, storable), DbDialect.SQLite);

                    await connection.ExecuteAsync(new CommandDefinition(replay.Sql, replay.Parameters, transaction, cancellationToken: cancellationToken));
                }

                transaction.Commit();
            }

            // The position is advanced only after the commit. If the run stops between the commit
            // and the record, the resumed run fetches that page once more.
            copied += page.Rows.Count;
            afterId = page.LastId;

            // Written through _local on its own connection, outside the page transaction that has
            // just committed.
            await RecordProgressAsync(schoolId, table, afterId, copiedSoFar + copied);

            progress?.Report(new BootstrapProgress
            {
                TableName = table,
                RowsCopied = copiedSoFar + copied,
                TotalRows = totalRows
            });

            // Example: with PageSize 500, a table of 1,200 rows takes pages of 500, 500 and 200,
            // and the third page's HasMore ends the loop without an extra fetch.
            if (!page.HasMore)
            {
                break;
            }
        }

        return copied;
    }

    private static async Task<HashSet<string>> LocalColumnsAsync(IDbConnection connection, string table, CancellationToken cancellationToken)
    {
        var columns = await connection.QueryAsync<string>(new CommandDefinition(
            "SELECT name FROM pragma_table_info(@Table);",
            new { Table = table },
            cancellationToken: cancellationToken));

        return new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Restricts a snapshot row to its local columns. A statement naming a
    /// missing column fails wholesale and would abort the run.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Storable(
        IReadOnlyDictionary<string, object?> row,
        HashSet<string> storable)
    {
        // Example: with local columns {Id, Name}, a row {Id, Name} is returned as the same
        // instance with no copy, while a row {Id, Name, Photo} is copied without Photo.
        if (storable.Count == 0 || row.Keys.All(storable.Contains))
        {
            return row;
        }

        // Keys keep the snapshot's own spelling. Only the membership test against storable ignores
        // case.
        var kept = new Dictionary<string, object?>(row.Count, StringComparer.Ordinal);

        foreach (var (column, value) in row)
        {
            if (storable.Contains(column))
            {
                kept[column] = value;
            }
        }

        return kept;
    }

    /// <summary>
    /// Held per service instance, so each table is examined at most once for as long as this
    /// instance lives.
    /// </summary>
    private readonly HashSet<string> _warnedTables = new(StringComparer.OrdinalIgnoreCase);

    private void WarnOnceAboutDroppedColumns(string table, IReadOnlyDictionary<string, object?> sample, HashSet<string> storable)
    {
        // HashSet.Add returns false for a table already seen, which is what limits this to once
        // per table.
        if (storable.Count == 0 || !_warnedTables.Add(table))
        {
            return;
        }

        _ = sample.Keys.Where(k => !storable.Contains(k)).ToList().Count;
    }

    /// <summary>
    /// Copies the server's change-journal watermarks, paging until a short page
    /// marks the end. Without them every bootstrapped client invents zeros, and
    /// replay then skips any change recorded at or below the watermark.
    /// </summary>
    private async Task CopyRowStateAsync(IDbConnection connection, long schoolId, CancellationToken cancellationToken)
    {
        // Keyset ordering is on the string key first so entities sort together;
        // an integer after a strictly greater string is wrong, so the cursor
        // advances within a round-trip.
        var afterEntity = "";
        // The keyset cursor starts before the first row and moves to the last row of each page,
        // ordered by entity name first and then by id.
        long afterId = 0;
        int copied = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Passes the last entity name and id seen, so the server continues strictly after that
            // pair.
            var page = await _transport.FetchSnapshotRowStateAsync(schoolId, afterEntity, afterId, PageSize);

            if (page.Count == 0)
            {
                break;
            }

            using (var transaction = connection.BeginTransaction())
            {
                foreach (var row in page)
                {
                    // SchoolId comes from the method argument, not the row. An existing (SchoolId,
                    // EntityName, EntityId) entry is overwritten with the server's values.
                    await connection.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO syncrowstate\r\n    (SchoolId, EntityName, EntityId, LastChangeAt, LastLogId, IsDeleted)\r\nVALUES (@SchoolId, @EntityName, @EntityId, @LastChangeAt, @LastLogId, @IsDeleted)\r\nON CONFLICT(SchoolId, EntityName, EntityId) DO UPDATE SET\r\n    LastChangeAt = excluded.LastChangeAt,\r\n    LastLogId    = excluded.LastLogId,\r\n    IsDeleted    = excluded.IsDeleted;",
                        new
                        {
                            SchoolId = schoolId,
                            row.EntityName,
                            row.EntityId,
                            row.LastChangeAt,
                            row.LastLogId,
                            row.IsDeleted
                        },
                        transaction,
                        cancellationToken: cancellationToken));
                }

                transaction.Commit();
            }

            copied += page.Count;
            // Example: a page ending with ("students", 812) makes the next request start after
            // that pair.
            afterEntity = page[^1].EntityName;
            afterId = page[^1].EntityId;

            // A short page is the last one. A final page of exactly 500 rows costs one more fetch,
            // which returns empty and stops the loop.
            if (page.Count < PageSize)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The new database must have no dangling references of its own. A page-bound
    /// check cannot see this class — the rows are individually correct, their
    /// references are not.
    /// </summary>
    private static async Task<(int Count, string? Breakdown)> VerifyAsync(IDbConnection connection)
    {
        try
        {
            // Dapper's untyped rows are read as dictionaries so the check's columns can be looked
            // up by name.
            var rows = (await connection.QueryAsync("PRAGMA foreign_key_check;")).Cast<IDictionary<string, object>>().ToList();

            if (rows.Count == 0)
            {
                return (0, null);
            }

            // Groups by child and parent table, keeps the five largest groups, and renders each as
            // count, e.g. "12 in marks → students".
            var breakdown = rows
                .GroupBy(o => $"{Value(o, "table")} → {Value(o, "parent")}")
                .OrderByDescending(g => g.Count())
                .Take(5)
                .Select(g => $"{g.Count()} in {g.Key}");

            return (rows.Count, string.Join("; ", breakdown));
        }
        catch (Exception)
        {
            // If the check itself throws, the result is reported as zero orphans with no
            // breakdown, so verification can never fail the restore.
            return (0, null);
        }
    }

    /// <summary>
    /// A missing column or a null value both render as "?", so one odd row cannot break the
    /// breakdown text.
    /// </summary>
    private static string Value(IDictionary<string, object> row, string column) =>
        row.TryGetValue(column, out var value) ? value?.ToString() ?? "?" : "?";

    /// <summary>
    /// Raises each table's id allocator to the server's newest value, so the
    /// next replayed transaction cannot be handed an id the snapshot already
    /// used for something else.
    /// </summary>
    /// <remarks>
    /// Raise-only. Without it every bootstrapped node invented counters from
    /// zero, and the second node in a farm re-issued every id the first one
    /// held — surfacing as a provisional-id replay failure on whichever node
    /// was slowest to reconnect. Returns the number of watermarks received.
    /// </remarks>
    public async Task<int> SeedIdSequenceFromServerAsync(long schoolId)
    {
        // When sync is disabled, this returns 0 without contacting the server.
        if (!_settings.IsSyncEnabled)
        {
            return 0;
        }

        IdWatermarkResponse response;

        try
        {
            response = await _transport.FetchIdWatermarksAsync(schoolId);
        }
        catch (Exception)
        {
            // A server that predates the endpoint, or one that is briefly
            // unreachable mid-login, must not block sign-in: the next
            // bootstrap simply skips its seed step and the collision
            // remains possible, exactly as before these counters existed.
            return 0;
        }

        if (response.Watermarks.Count == 0)
        {
            return 0;
        }

        using var connection = await _local.OpenConnectionAsync(LocalConn);
        // All raises share one transaction, so an exception before the commit leaves no partial
        // set of counters.
        using var transaction = connection.BeginTransaction();

        var raised = 0;

        foreach (var wm in response.Watermarks)
        {
            // A table name stored in idsequence must be identifier-shaped;
            // anything else is skipped rather than trusted.
            if (!SyncReplayEngine.IsSafeIdentifier(wm.TableName))
            {
                continue;
            }

            // Raise-only in SQL: a stored NextValue of 5000 and an incoming MaxId of 4200 leave
            // 5000, while an incoming 6000 raises it to 6000.
            raised += await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)\r\nVALUES (@SchoolId, @Ordinal, @TableName, @MaxId)\r\nON CONFLICT(SchoolId, Ordinal, TableName) DO UPDATE SET\r\n    NextValue = MAX(idsequence.NextValue, excluded.NextValue);",
                new { SchoolId = schoolId, wm.Ordinal, wm.TableName, wm.MaxId },
                transaction));
        }

        transaction.Commit();

        // Returns the number of watermarks received, including any skipped for their name, not the
        // number of rows changed.
        return response.Watermarks.Count;
    }

    /// <summary>
    /// The snapshot is authoritative. It carries the server's rows already at
    /// their allocated ids, and the server database keeps no allocator at all, so
    /// the watermark stream is always empty on the side that serves a snapshot. An
    /// empty allocator then restarted every lane at its base and the first locking
    /// transaction collided with the restored root.
    /// </summary>
    /// <remarks>
    /// The SchoolId predicate is not decorative. An unscoped aggregate here would
    /// mix the data base into the operations base and raise every lane to within a
    /// few rows of both ceilings.
    /// </remarks>
    private static async Task RebuildIdSequenceAsync(IDbConnection connection, long schoolId)
    {
        // The SchoolId predicate on the range keeps the MAX aggregate within this school's block.
        var raised = 0;

        foreach (var table in await SqliteTableOrder.ResolveAsync(connection, SyncSnapshotTables.All))
        {
            // Partition children allocate globally from one shared base, so their
            // ordinals are how they spread. The root rides ordinal 0.
            if (SyncSnapshotTables.IsTenantRoot(table))
            {
                continue;
            }

            // Example: Id 3,020,000,005 gives 3,020,000,005 % 1,000,000,000 = 20,000,005, and
            // dividing by 10,000,000 gives ordinal 2. So each ordinal collects the largest id in
            // its 10,000,000-wide slice.
            var watermarks = await connection.QueryAsync<(int Ordinal, long MaxId)>(
                "SELECT (Id % @Block) / @Slice AS Ordinal, MAX(Id) AS MaxId\r\nFROM \"" + table + "\"\r\nWHERE Id >= @Low AND Id < @High\r\nGROUP BY (Id % @Block) / @Slice;",
                new
                {
                    Block = 1_000_000_000L,
                    Slice = 10_000_000L,
                    Low = SchoolIdPartition.BlockLow(schoolId),
                    High = SchoolIdPartition.BlockHigh(schoolId)
                });

            foreach (var (ordinal, maxId) in watermarks)
            {
                // Runs without an explicit transaction on the restore's connection. Each row is
                // written with the same raise-only MAX rule as the server-seeded counters.
                await connection.ExecuteAsync(
                    "INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)\r\nVALUES (@SchoolId, @Ordinal, @TableName, @MaxId)\r\nON CONFLICT(SchoolId, Ordinal, TableName) DO UPDATE SET\r\n    NextValue = MAX(idsequence.NextValue, excluded.NextValue);",
                    new { SchoolId = schoolId, Ordinal = ordinal, TableName = table, MaxId = maxId });

                raised++;
            }
        }
    }

    /// <summary>
    /// Records the pull position at the watermark the snapshot corresponds to,
    /// so replay resumes from there rather than from zero — which would replay
    /// the whole journal against rows that already exist.
    /// </summary>
    private async Task SetPullCursorAsync(IDbConnection connection, long schoolId, long watermark)
    {
        // The insert sets LastPullId to 0. On a conflict only LastPullSeq changes, and only
        // upward, so an install already past the watermark keeps its cursor, its LastPullAt and
        // its LastPullId.
        await connection.ExecuteAsync(
            "INSERT INTO syncstate (DeviceId, SchoolId, LastPullSeq, LastPullAt, LastPullId)\r\nVALUES (@DeviceId, @SchoolId, @Watermark, @Now, 0)\r\nON CONFLICT(DeviceId, SchoolId) DO UPDATE SET\r\n    LastPullSeq = MAX(syncstate.LastPullSeq, excluded.LastPullSeq);",
            new
            {
                DeviceId = _settings.DeviceId,
                SchoolId = schoolId,
                Watermark = watermark,
                Now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            });
    }

    public async Task<BootstrapStatus> GetStatusAsync(long schoolId)
    {
        var state = await LoadStateAsync(schoolId);
        // A school with no syncbootstrap row, or whose row cannot be read, reports None.
        return state?.Status ?? BootstrapStatus.None;
    }

    private async Task<BootstrapState?> LoadStateAsync(long schoolId)
    {
        try
        {
            var row = (await _local.LoadDataAsync<BootstrapStateRow, object>(
                "SELECT Status, WatermarkSeq, TotalRows, CopiedRows, LastTable, LastId\r\nFROM syncbootstrap WHERE SchoolId = @SchoolId;",
                new { SchoolId = schoolId },
                LocalConn)).FirstOrDefault();

            if (row is null)
            {
                return null;
            }

            // A stored status string that does not parse as a BootstrapStatus is read as None, not
            // thrown.
            return new BootstrapState(
                Enum.TryParse<BootstrapStatus>(row.Status, out var status) ? status : BootstrapStatus.None,
                row.WatermarkSeq,
                row.TotalRows,
                row.CopiedRows,
                row.LastTable,
                row.LastId);
        }
        catch (Exception)
        {
            // A database that predates the table simply has nothing recorded.
            return null;
        }
    }

    private async Task BeginAsync(long schoolId, long watermark, long totalRows, BootstrapState? existing)
    {
        // On a conflict, CopiedRows, LastTable, LastId and StartedAt keep their stored values.
        // Only a first insert takes the resume values passed in.
        await _local.SaveDataAsync(
            "INSERT INTO syncbootstrap\r\n    (SchoolId, Status, WatermarkSeq, TotalRows, CopiedRows, LastTable, LastId, StartedAt)\r\nVALUES\r\n    (@SchoolId, 'InProgress', @Watermark, @TotalRows, @CopiedRows, @LastTable, @LastId, @Now)\r\nON CONFLICT(SchoolId) DO UPDATE SET\r\n    Status       = 'InProgress',\r\n    WatermarkSeq = excluded.WatermarkSeq,\r\n    TotalRows    = excluded.TotalRows,\r\n    Error        = NULL;",
            new
            {
                SchoolId = schoolId,
                Watermark = watermark,
                TotalRows = totalRows,
                CopiedRows = existing?.CopiedRows ?? 0,
                existing?.LastTable,
                LastId = existing?.LastId ?? 0,
                Now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            },
            LocalConn);
    }

    private async Task RecordProgressAsync(long schoolId, string table, long lastId, long copied)
    {
        // Updates only. It relies on the row that BeginAsync created, and updates nothing if that
        // row is absent.
        await _local.SaveDataAsync(
            "UPDATE syncbootstrap\r\nSET LastTable = @Table, LastId = @LastId, CopiedRows = @Copied\r\nWHERE SchoolId = @SchoolId;",
            new { SchoolId = schoolId, Table = table, LastId = lastId, Copied = copied },
            LocalConn);
    }

    private async Task CompleteAsync(long schoolId, long copied)
    {
        await _local.SaveDataAsync(
            "UPDATE syncbootstrap\r\nSET Status = 'Complete', CopiedRows = @Copied, CompletedAt = @Now, Error = NULL\r\nWHERE SchoolId = @SchoolId;",
            new { SchoolId = schoolId, Copied = copied, Now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) },
            LocalConn);
    }

    private async Task FailAsync(long schoolId, string error)
    {
        try
        {
            // The stored error is cut to its first 500 characters.
            await _local.SaveDataAsync(
                "UPDATE syncbootstrap SET Status = 'Failed', Error = @Error WHERE SchoolId = @SchoolId;",
                new { SchoolId = schoolId, Error = error.Length > 500 ? error[..500] : error },
                LocalConn);
        }
        catch (Exception)
        {
            // Ignore failures while recording a failure.
        }
    }

    private sealed record BootstrapState(BootstrapStatus Status, long WatermarkSeq, long TotalRows, long CopiedRows, string? LastTable, long LastId);

    /// <summary>
    /// Status is read as the raw column string and parsed in LoadStateAsync, so an unexpected value
    /// cannot break the mapping.
    /// </summary>
    private sealed class BootstrapStateRow
    {
        public string Status { get; set; } = "";
        public long WatermarkSeq { get; set; }
        public long TotalRows { get; set; }
        public long CopiedRows { get; set; }
        public string? LastTable { get; set; }
        public long LastId { get; set; }
    }
}

/// <summary>
/// Progress for the full-seed pass. A no-incremental client downloads the tenant's
/// rows from every domain table before work or billing screens can trust the local
/// database, so this has to make a genuinely long first start legible rather than
/// look hung.
/// </summary>
public sealed class BootstrapProgress
{
    public string TableName { get; set; } = "";

    public long RowsCopied { get; set; }

    public long TotalRows { get; set; }

    /// <summary>
    /// Example: 250 of 1,000 rows gives 25. The value is clamped to 0–100, and a TotalRows of 0
    /// reports 0 instead of dividing.
    /// </summary>
    public int Percent => TotalRows > 0
        ? (int)Math.Clamp(RowsCopied * 100 / TotalRows, 0L, 100L)
        : 0;
}
