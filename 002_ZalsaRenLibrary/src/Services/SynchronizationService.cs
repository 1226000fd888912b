/*
 * Runs one sync cycle for a school against a server reached through ISyncTransport. It first
 * registers this computer's writer ordinals, then sends Pending rows from the local
 * synchronizationlogs table in batches, then retries parked changes and fetches other computers'
 * changes from a saved cursor, applying each batch to the local SQLite database. After that it
 * prunes old synced rows and exchanges photos. Local edits reach the log through ISyncTracker,
 * which is suspended while remote changes are applied so they are not logged a second time. The
 * pull cursor lives in the syncstate table and is read again before every fetch, so each batch
 * must store its cursor before the next one is requested. The public query methods read the same
 * log to report backlog, problems and pending changes.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services.Photos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalsaRen.Library.Services
{
    /// <summary>
    /// One instance keeps the last prune time between cycles, so pruning is spaced out only across
    /// cycles run by the same instance.
    /// </summary>
    public class SynchronizationService : ISynchronizationService
    {
        private readonly IDataAccess _local;
        private readonly ISyncTransport _transport;
        private readonly ISyncTracker _syncTracker;
        /// <summary>
        /// Applies one change inside a connection and transaction supplied by the caller; its
        /// static IsTableAllowed decides which changes may be applied at all.
        /// </summary>
        private readonly SyncReplayEngine _replay;
        private readonly SyncQuarantine _quarantine;
        private readonly SyncSettings _settings;
        /// <summary>
        /// Optional; when null the photo step is skipped.
        /// </summary>
        private readonly PhotoSyncService? _photos;
        /// <summary>
        /// Optional; when null no progress is reported while pushing.
        /// </summary>
        private readonly ISyncStatusService? _status;
        /// <summary>
        /// Connection name passed to OpenConnectionAsync for every transaction that applies or
        /// parks pulled changes.
        /// </summary>
        private const string LocalConn = "Default";

        // Bounds how long one cycle can run. A backlog that keeps growing between
        // batches, or a server that keeps reporting HasMore, would otherwise loop
        // here indefinitely.
        private const int MaxBatchesPerCycle = 20;

        // How many quarantined changes are retried on each cycle.
        private const int QuarantineRetriesPerCycle = 25;

        // How long a change is kept after it has been applied, and therefore how
        // long another computer can still catch up change by change rather than
        // needing a restore from the server.
        private const int SyncedLogRetentionDays = 30;

        // Pruning is bookkeeping, not a sync step, and it is more expensive than
        // the steps around it; it does not need to run on every cycle.
        private DateTime _lastPruneUtc = DateTime.MinValue;
        /// <summary>
        /// _lastPruneUtc starts at DateTime.MinValue, so the first cycle of a new instance always
        /// prunes; after that, pruning runs again only once this interval has passed.
        /// </summary>
        private static readonly TimeSpan PruneInterval = TimeSpan.FromHours(24);

        // How long to wait before offering a change again after the server said
        // it is worth repeating. Each further attempt waits longer.
        private static readonly TimeSpan[] PushBackoff =
        {
            TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(2),   TimeSpan.FromHours(6),    TimeSpan.FromHours(24),
        };

        // Where the change log starts. Arbitrary but fixed: both computers must
        // agree on it for a first sync to find everything there is to find.
        private static readonly DateTime CursorEpoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The six required services throw ArgumentNullException when null. Photo sync and status
        /// are optional and default to null, which turns off the photo step and progress reporting.
        /// </summary>
        public SynchronizationService(
            IDataAccess localDataAccess,
            ISyncTracker syncTracker,
            SyncReplayEngine replayEngine,
            SyncQuarantine quarantine,
            SyncSettings settings,
            ISyncTransport transport,
            PhotoSyncService? photoSync = null,
            ISyncStatusService? status = null)
        {
            _local = localDataAccess ?? throw new ArgumentNullException(nameof(localDataAccess));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
            _replay = replayEngine ?? throw new ArgumentNullException(nameof(replayEngine));
            _quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _photos = photoSync;
            _status = status;
        }

        /// <summary>
        /// Returns Failure without changing anything when the server is unreachable or this
        /// computer's ordinals clash with another's. Otherwise it pushes and/or pulls according to
        /// direction, then prunes, syncs photos and adds details. Any exception from those steps
        /// becomes a Failure carrying its message, and the counts gathered so far are dropped.
        /// </summary>
        public async Task<SyncResult> SyncSchoolDataAsync(int schoolId, SyncDirection direction = SyncDirection.Both)
        {
            if (!await _transport.IsAvailableAsync())
                return SyncResult.Failure("Remote server is not reachable.");

            int pushed = 0, pulled = 0, failed = 0;

            try
            {
                // A non-null result means enrollment failed or found a clash, and the cycle stops
                // before anything is sent.
                var enrolled = await ClaimOrdinalsAsync(schoolId);
                if (enrolled != null)
                    return enrolled;

                // Push first, then pull. Pushing first means a cycle makes at least
                // some outbound progress even when it is cut short.
                if (direction == SyncDirection.Push || direction == SyncDirection.Both)
                {
                    var report = await PushAsync(schoolId);
                    pushed += report.Pushed;
                    failed += report.Failed;
                }

                PullReport? pull = null;
                if (direction == SyncDirection.Pull || direction == SyncDirection.Both)
                {
                    pull = await PullAsync(schoolId);
                    // Handled counts applied plus stale changes. Quarantined ones are not
                    // included, and released ones are already counted inside Applied or Stale.
                    pulled += pull.Handled;
                }

                // This is checked after the push, so local changes still go out; pruning, photos
                // and the other details are skipped on this path.
                if (pull?.SnapshotRequired == true)
                {
                    return SyncResult.Failure(
                        "This computer has been offline longer than the server keeps its change history, " +
                        "so it can no longer be brought up to date change by change. Its data must be " +
                        "restored from the server before syncing can continue.");
                }

                // Pruning only ever removes what has already been synced.
                await PruneSyncedLogsAsync(schoolId);

                // Conflicts starts at 0 and is set further down from the whole quarantine backlog.
                var result = SyncResult.Success(pushed, pulled, 0);
                if (pushed > 0 || pulled > 0 || failed > 0)
                    result.Details.Add($"Pushed {pushed}, pulled {pulled}, failed {failed}");

                // Photos last, and only on a full two-way cycle.
                //
                // The records that point at them have already been exchanged above,
                // so a run that stops here leaves no record pointing at a file that
                // never arrived.
                if (_photos is not null && direction == SyncDirection.Both)
                {
                    var photoReport = await _photos.SyncAsync(schoolId);

                    if (photoReport.Moved)
                        result.Details.Add(
                            $"Photos: sent {photoReport.Uploaded}, received {photoReport.Downloaded}, " +
                            $"removed {photoReport.DeletedHere} here and {photoReport.DeletedThere} on the server");

                    // A photo that did not arrive is not a failure of the sync as a
                    // whole — every record is across. It is tried again on the next cycle.
                    if (photoReport.Failed > 0)
                        result.Details.Add(
                            $"{photoReport.Failed} photo(s) could not be transferred; they are retried next cycle");
                }

                // On a push-only cycle pull is null, so these lifted comparisons are false and the
                // details are skipped.
                if (pull?.Released > 0)
                    result.Details.Add($"Recovered {pull.Released} previously blocked change(s)");

                if (pull?.Stale > 0)
                    result.Details.Add(
                        $"{pull.Stale} change(s) from another computer were older than what this " +
                        "computer already holds and were not applied. If that keeps happening, check that the " +
                        "clocks on the school's computers agree.");

                // Report the backlog count, not just this cycle's quarantines.
                var parked = await _quarantine.CountAsync(schoolId);
                if (parked > 0)
                {
                    // Example: if 5 changes are parked overall, Conflicts is 5 even when none of
                    // them were parked this cycle.
                    result.Conflicts = parked;
                    result.Details.Add(
                        $"{parked} change(s) waiting on records that have not arrived yet; " +
                        "they are retried automatically.");
                }

                return result;
            }
            catch (Exception ex)
            {
                return SyncResult.Failure(ex.Message);
            }
        }

        public async Task<SyncResult> SyncTableAsync(int schoolId, string tableName, SyncDirection direction = SyncDirection.Both)
        {
            // The change log is global; table selection no longer narrows it. The
            // tableName parameter is retained for source compatibility.
            return await SyncSchoolDataAsync(schoolId, direction);
        }

        /// <summary>
        /// Pruning never deletes the newest synced row, so this still finds a timestamp after old
        /// rows are removed. Returns null when no row has synced or the query fails.
        /// </summary>
        public async Task<DateTime?> GetLastSyncTimestampAsync(int schoolId)
        {
            try
            {
                var sql = @"SELECT SyncedAt FROM synchronizationlogs
WHERE SchoolId = @SchoolId AND Status = 'Synced'
ORDER BY SyncedAt DESC LIMIT 1;";
                var results = await _local.LoadDataAsync<DateTime?, object>(sql, new { SchoolId = schoolId });
                return results.FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        public Task<bool> IsRemoteAvailableAsync()
        {
            return _transport.IsAvailableAsync();
        }

        /// <summary>
        /// The quarantine count is read outside the try, so a failure there reaches the caller. The
        /// log counts stay 0 and LastError stays null when their queries fail.
        /// </summary>
        public async Task<SyncBacklog> GetBacklogAsync(int schoolId)
        {
            var backlog = new SyncBacklog
            {
                Quarantined = await _quarantine.CountAsync(schoolId)
            };

            try
            {
                // Counts Pending and Failed rows in one scan. Pending includes rows that are
                // waiting out a backoff.
                var sql = @"SELECT
    SUM(CASE WHEN Status = 'Pending' THEN 1 ELSE 0 END) AS PendingPush,
    SUM(CASE WHEN Status = 'Failed'  THEN 1 ELSE 0 END) AS FailedPush
FROM synchronizationlogs
WHERE SchoolId = @SchoolId;";
                var rows = await _local.LoadDataAsync<BacklogRow, object>(sql, new { SchoolId = schoolId });
                var row = rows.FirstOrDefault();
                if (row != null)
                {
                    backlog.PendingPush = row.PendingPush;
                    backlog.FailedPush = row.FailedPush;
                }

                // Picks the newest error by LastAttemptAt among all rows of the school that carry
                // an ErrorMessage.
                var last = await _local.LoadDataAsync<string, object>(
                    @"SELECT ErrorMessage FROM synchronizationlogs
WHERE SchoolId = @SchoolId AND ErrorMessage IS NOT NULL
ORDER BY LastAttemptAt DESC
LIMIT 1;", new { SchoolId = schoolId });
                backlog.LastError = last.FirstOrDefault();
            }
            catch (Exception)
            {
                // Best effort — the counts above are what the user needs to see.
            }

            return backlog;
        }

        /// <summary>
        /// Returns the number of log rows updated plus what RetryAllNowAsync reports. A failed log
        /// update counts as zero, and the quarantine retry still runs.
        /// </summary>
        public async Task<int> RetryStalledAsync(int schoolId)
        {
            var revived = 0;

            try
            {
                // Resets both Failed rows and rows waiting on a backoff. RetryCount goes back to
                // 0, so the next retryable failure waits the first step again, which is 2 minutes.
                revived += await _local.SaveDataAsync(
                    @"UPDATE synchronizationlogs
SET Status = 'Pending', RetryCount = 0, NextAttemptAt = NULL
WHERE SchoolId = @SchoolId AND (Status = 'Failed' OR (Status = 'Pending' AND NextAttemptAt IS NOT NULL));",
                    new { SchoolId = schoolId });
            }
            catch (Exception)
            {
            }

            revived += await _quarantine.RetryAllNowAsync(schoolId);
            return revived;
        }

        /// <summary>
        /// Returns null to let the cycle continue, either when this computer has no ordinals or
        /// when the server reports no conflicts. A transport error or any conflict returns a
        /// Failure, and the caller stops before pushing.
        /// </summary>
        private async Task<SyncResult?> ClaimOrdinalsAsync(long schoolId)
        {
            var local = await LoadLocalOrdinalsAsync(schoolId);
            // LoadLocalOrdinalsAsync also returns an empty list when its query fails, so
            // enrollment is skipped in that case too.
            if (local.Count == 0)
                return null;

            DeviceEnrollResponse response;
            try
            {
                response = await _transport.EnrollDeviceAsync(new DeviceEnrollRequest
                {
                    SchoolId = schoolId,
                    DeviceId = _settings.DeviceId,
                    Ordinals = local
                });
            }
            catch (Exception ex)
            {
                return SyncResult.Failure($"This computer could not be registered for sync: {ex.Message}");
            }

            if (response.Conflicts.Count > 0)
            {
                // Example: conflicts for ordinals 3 and 7 produce "Id ranges 3, 7"; with a single
                // conflict the plural s is dropped.
                var ranges = string.Join(", ", response.Conflicts.Select(c => c.Ordinal));

                return SyncResult.Failure(
                    "Sync stopped: one or more user accounts on this computer are already in use on another " +
                    $"computer (Id range{(response.Conflicts.Count > 1 ? "s" : "")} {ranges}). A user's licence may " +
                    "only be activated on one computer — records created here share Ids with records created there, so " +
                    "syncing would overwrite them. Nothing has been sent. Contact support to have this installation's " +
                    "records re-keyed, or use a fresh licence for this computer.");
            }

            return null;
        }

        /// <summary>
        /// Returns the distinct non-null WriterOrdinal values from userschools rows for this school
        /// in ascending order, or an empty list on any error.
        /// </summary>
        private async Task<List<int>> LoadLocalOrdinalsAsync(long schoolId)
        {
            try
            {
                var sql = @"SELECT DISTINCT WriterOrdinal FROM userschools
WHERE SchoolId = @SchoolId AND WriterOrdinal IS NOT NULL
ORDER BY WriterOrdinal;";
                return await _local.LoadDataAsync<int, object>(sql, new { SchoolId = schoolId });
            }
            catch (Exception)
            {
                return new List<int>();
            }
        }

        /// <summary>
        /// Sends Pending rows in batches of EffectiveBatchSize, at most MaxBatchesPerCycle batches,
        /// and marks each row from the server's result for that row. Returns the totals for the
        /// caller's summary line.
        /// </summary>
        private async Task<(int Pushed, int Failed)> PushAsync(int schoolId)
        {
            int pushed = 0, failed = 0;

            // How much there is to send, counted once. Counting again after each
            // batch would mean re-running a query that the rows already in this
            // cycle have already changed.
            var outstanding = await CountPendingAsync(schoolId);
            if (outstanding == 0)
                return (0, 0);

            int batch = 0;
            // The loop ends early when no rows are due or the server returns no results. Retryable
            // failures get a NextAttemptAt in the future, so the next query does not return them
            // again within this cycle.
            while (batch < MaxBatchesPerCycle)
            {
                var logs = await LoadPendingLogsAsync(schoolId);
                if (logs.Count == 0) break;

                var request = new SyncPushRequest
                {
                    SchoolId = schoolId,
                    DeviceId = _settings.DeviceId,
                    Logs = logs
                };

                var response = await _transport.PushLogsAsync(request);

                // With no results nothing is marked, so the whole batch stays Pending and is
                // offered again on a later cycle.
                if (response.Results.Count == 0) break;

                // Used to find each failed row's current RetryCount for the backoff step. A
                // failure whose LogId is not in this batch is still counted but is not marked.
                var logById = logs.ToDictionary(l => l.Id);
                var synced = new List<long>(logs.Count);

                // A row of this batch that gets no result at all is marked neither synced nor
                // failed, and stays Pending.
                foreach (var result in response.Results)
                {
                    if (result.Success)
                    {
                        synced.Add(result.LogId);
                        pushed++;
                    }
                    else
                    {
                        if (logById.TryGetValue(result.LogId, out var log))
                            await MarkFailedAsync(result.LogId, log.RetryCount, result.Error ?? "Remote rejected", result.Retryable);
                        failed++;
                    }
                }

                // A single round trip for the whole batch, not one per row.
                await MarkSyncedAsync(synced);

                // Progress by count rather than by rate: "142 of 512" says how near
                // the end this is.
                _status?.SetProgress(
                    Math.Min(pushed + failed, outstanding),
                    outstanding,
                    $"Sending changes — {Math.Max(0, outstanding - pushed - failed):N0} to go");

                // Counts batches, not rows; rows left after 20 batches wait for the next cycle.
                // The progress reported above is capped by Math.Min when more rows finish than
                // were counted at the start. Example: with 512 outstanding, 98 sent and 2 failed
                // in the first batch show 100 of 512 and "412 to go".
                batch++;
            }

            return (pushed, failed);
        }

        /// <summary>
        /// Removes synced changes older than the retention window.
        ///
        /// Only changes that have been recorded as synced are touched, and the most
        /// recently synced row is never deleted.
        /// </summary>
        private async Task PruneSyncedLogsAsync(int schoolId)
        {
            // This gate relies on the instance field. With a 24-hour interval, a service that runs
            // a cycle every few minutes deletes about once a day.
            if (DateTime.UtcNow - _lastPruneUtc < PruneInterval)
                return;
            // Stamped whether or not the delete succeeds — an attempt that failed
            // should not be repeated on the next cycle either.
            _lastPruneUtc = DateTime.UtcNow;

            // The format matches the text that SQLite's CURRENT_TIMESTAMP writes into SyncedAt in
            // MarkSyncedAsync, so the string comparison below orders correctly. Example: a row
            // synced 31 days ago is older than the cutoff and is deleted; one synced 29 days ago
            // is kept.
            var cutoff = DateTime.UtcNow
                .AddDays(-SyncedLogRetentionDays)
                .ToString("yyyy-MM-dd HH:mm:ss");

            try
            {
                // The subquery picks the newest synced row. COALESCE gives -1 when there is none,
                // so the <> comparison is never against NULL. Keeping that row is what lets
                // GetLastSyncTimestampAsync still answer after pruning.
                await _local.SaveDataAsync(
                    @"DELETE FROM synchronizationlogs
WHERE SchoolId   = @SchoolId
  AND Status     = 'Synced'
  AND SyncedAt IS NOT NULL
  AND SyncedAt   < @Cutoff
  AND Id        <> COALESCE((
        SELECT Id FROM synchronizationlogs
        WHERE SchoolId = @SchoolId AND Status = 'Synced' AND SyncedAt IS NOT NULL
        ORDER BY SyncedAt DESC LIMIT 1), -1);",
                    new { SchoolId = schoolId, Cutoff = cutoff });
            }
            catch (Exception)
            {
                // Pruning is bookkeeping, not a requirement of any transaction —
                // a table that fails to shrink this cycle gets its chance next time.
            }
        }

        /// <summary>
        /// Counts every Pending row, including those waiting on a backoff, so the total can exceed
        /// what is sent this cycle. It returns 0 on error, which makes PushAsync skip sending this
        /// cycle.
        /// </summary>
        private async Task<int> CountPendingAsync(int schoolId)
        {
            try
            {
                var sql = @"SELECT COUNT(*)
FROM synchronizationlogs
WHERE SchoolId = @SchoolId
  AND Status   = 'Pending';";
                var results = await _local.LoadDataAsync<int, object>(sql, new { SchoolId = schoolId });
                return results.FirstOrDefault();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Retries parked changes first, then fetches batches from the saved cursor.
        /// SnapshotRequired is set when the server says the cursor is too old; this stops the loop
        /// and makes the caller fail the cycle.
        /// </summary>
        private async Task<PullReport> PullAsync(int schoolId)
        {
            var report = new PullReport();

            // Changes parked on an earlier cycle are retried first: they have now
            // waited through at least one more round of everything else arriving,
            // which is exactly the hope they were parked on.
            await RetryQuarantinedAsync(schoolId, report);

            int batch = 0;
            while (batch < MaxBatchesPerCycle)
            {
                // Read again before every batch from syncstate, where ApplyBatchAsync stored the
                // last row of the previous batch; this is what moves the fetch forward.
                var cursor = await GetPullCursorAsync(schoolId, _settings.DeviceId);

                var response = await _transport.FetchLogsAsync(
                    schoolId, _settings.DeviceId, cursor.Seq, cursor.At, cursor.Id, _settings.EffectiveBatchSize);

                if (response.SnapshotRequired)
                {
                    report.SnapshotRequired = true;
                    break;
                }

                // An empty batch ends the loop whatever HasMore says.
                if (response.Logs.Count == 0)
                    break;

                await ApplyBatchAsync(schoolId, response.Logs, report);

                if (!response.HasMore)
                    break;

                // Capped like the push loop at MaxBatchesPerCycle; whatever is left is fetched on
                // the next cycle.
                batch++;
            }

            return report;
        }

        /// <summary>
        /// Applies one fetched batch and then saves the cursor. If the isolated pass throws, the
        /// exception propagates before the cursor is saved, so the same batch is fetched again next
        /// time.
        /// </summary>
        private async Task ApplyBatchAsync(int schoolId, IReadOnlyList<SyncLogDto> logs, PullReport report)
        {
            // Only changes to known tables are applied: a value that is not a
            // plain SQL identifier can never become part of one.
            var applicable = logs.Where(l => SyncReplayEngine.IsTableAllowed(l.EntityName)).ToList();

            // The tracker is suspended so that changes applied from another computer
            // are not recorded here as local edits and sent straight back.
            _syncTracker.Suspend();
            try
            {
                // The common case: one transaction with foreign keys deferred, so
                // the whole batch can apply in any order rather than parents first.
                if (applicable.Count > 0 && !await TryApplyDeferredAsync(applicable, report))
                {
                    // The deferred attempt failed mid-transaction, so nothing from it
                    // was kept. Start it again row-by-row, which is the only mode
                    // that can isolate a bad row.
                    await ApplyIsolatedAsync(applicable, report);
                }
            }
            finally
            {
                // Resumed in finally so that local edits are tracked again even when applying
                // throws.
                _syncTracker.Resume();
            }

            // The cursor is taken from the last fetched row, including rows filtered out as
            // unknown tables, so those rows are passed over and not fetched again. logs is never
            // empty here because PullAsync stops on an empty batch.
            await UpdatePullCursorAsync(schoolId, _settings.DeviceId,
                logs[^1]);
        }

        /// <summary>
        /// Applies the whole batch in one transaction with foreign-key checks
        /// deferred to commit. Returns false when anything fails — the caller then
        /// re-runs the batch in isolation.
        /// </summary>
        private async Task<bool> TryApplyDeferredAsync(IReadOnlyList<SyncLogDto> logs, PullReport report)
        {
            // These are counted locally and added to the report only after Commit. A rolled-back
            // attempt therefore leaves the report unchanged, and the isolated rerun does not count
            // any row twice.
            int applied = 0, stale = 0;

            try
            {
                using var connection = await _local.OpenConnectionAsync(LocalConn);
                using var transaction = connection.BeginTransaction();

                // defer_foreign_keys holds every relationship check until COMMIT,
                // so by the time anything is checked every row of the batch is present.
                await connection.ExecuteAsync(
                    new CommandDefinition("PRAGMA defer_foreign_keys = ON;", transaction: transaction));

                foreach (var log in logs)
                {
                    var outcome = await _replay.ReplayAsync(
                        connection, transaction, log, DbDialect.SQLite, CancellationToken.None);

                    // Every outcome other than SkippedStale counts as applied.
                    if (outcome == SyncReplayEngine.ReplayOutcome.SkippedStale) stale++;
                    else applied++;
                }

                // Deferred foreign-key violations surface here. The catch then returns false, and
                // disposing the uncommitted transaction discards every row of the batch.
                transaction.Commit();
                report.Applied += applied;
                report.Stale += stale;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Without deferred foreign keys, a change whose parent row is not present yet can fail; it
        /// is parked rather than failing the batch. Applied rows and parked entries commit
        /// together. An exception from a savepoint, a rollback, parking or the Commit itself
        /// propagates to the caller.
        /// </summary>
        private async Task ApplyIsolatedAsync(IReadOnlyList<SyncLogDto> logs, PullReport report)
        {
            using var connection = await _local.OpenConnectionAsync(LocalConn);
            using var transaction = connection.BeginTransaction();

            foreach (var log in logs)
            {
                // A savepoint per row: one change that cannot apply is parked for
                // later retries, it must not undo the ones that did.
                await connection.ExecuteAsync(
                    new CommandDefinition("SAVEPOINT sp_pull;", transaction: transaction));

                try
                {
                    var outcome = await _replay.ReplayAsync(
                        connection, transaction, log, DbDialect.SQLite, CancellationToken.None);

                    if (outcome == SyncReplayEngine.ReplayOutcome.SkippedStale)
                    {
                        report.Stale++;
                        // continue skips the Applied increment for a stale change.
                        continue;
                    }

                    report.Applied++;
                }
                catch (Exception ex)
                {
                    // ROLLBACK TO returns to the most recent savepoint named sp_pull, which is the
                    // one opened for this row. It undoes only this row's partial work.
                    await connection.ExecuteAsync(
                        new CommandDefinition("ROLLBACK TO SAVEPOINT sp_pull;", transaction: transaction));

                    // Parked on the same connection and transaction, so the entry is committed
                    // together with the rows that did apply.
                    await SyncQuarantine.ParkAsync(connection, transaction, log, ex.Message);
                    report.Quarantined++;
                }
            }

            transaction.Commit();
        }

        /// <summary>
        /// Gives changes that were blocked by a missing parent another chance now
        /// that the cycle has brought in whatever was missing.
        /// </summary>
        private async Task RetryQuarantinedAsync(int schoolId, PullReport report)
        {
            // At most QuarantineRetriesPerCycle entries are requested; an empty result returns at
            // once.
            var due = await _quarantine.TakeDueAsync(schoolId, QuarantineRetriesPerCycle);
            if (due.Count == 0)
                return;

            foreach (var log in due)
            {
                // A table this version does not allow is parked again with a message instead of
                // being replayed.
                if (!SyncReplayEngine.IsTableAllowed(log.EntityName))
                {
                    await ParkQuietlyAsync(log, $"Table '{log.EntityName}' is not known to this version.");
                    continue;
                }

                // Suspended so that a released change from another computer is not recorded here
                // as a local edit and sent straight back.
                _syncTracker.Suspend();
                try
                {
                    // Each entry gets its own connection and transaction, so an entry that still
                    // fails does not undo the others.
                    using var connection = await _local.OpenConnectionAsync(LocalConn);
                    using var transaction = connection.BeginTransaction();

                    var outcome = await _replay.ReplayAsync(
                        connection, transaction, log, DbDialect.SQLite, CancellationToken.None);

                    // Replay and release commit together. If the replay throws, the release never
                    // runs and the entry is parked again below.
                    await SyncQuarantine.ReleaseAsync(connection, transaction, log.Id);
                    transaction.Commit();

                    // Released is counted in addition to Applied or Stale, so one entry raises two
                    // counters.
                    report.Released++;

                    if (outcome == SyncReplayEngine.ReplayOutcome.SkippedStale)
                        report.Stale++;
                    else
                        report.Applied++;
                }
                catch (Exception ex)
                {
                    // Still blocked — leave it parked and try again on a later cycle.
                    await ParkQuietlyAsync(log, ex.Message);
                }
                finally
                {
                    _syncTracker.Resume();
                }
            }
        }

        /// <summary>
        /// Parks the change in its own transaction and swallows any error, so a failure to park
        /// cannot stop the retry loop.
        /// </summary>
        private async Task ParkQuietlyAsync(SyncLogDto log, string error)
        {
            try
            {
                using var connection = await _local.OpenConnectionAsync(LocalConn);
                using var transaction = connection.BeginTransaction();
                await SyncQuarantine.ParkAsync(connection, transaction, log, error);
                transaction.Commit();
            }
            catch (Exception)
            {
                // Best effort.
            }
        }

        /// <summary>
        /// True while a change is still waiting to be sent or is awaiting an
        /// acknowledgement. Reads the same log sync itself works from.
        /// </summary>
        public async Task<bool> IsChangePendingAsync(int schoolId, string entityName, long entityId)
        {
            try
            {
                // Any status other than Synced counts, so Failed rows also make this true.
                var sql = @"SELECT COUNT(1) FROM synchronizationlogs
WHERE SchoolId   = @SchoolId
  AND EntityName = @EntityName
  AND EntityId   = @EntityId
  AND Status     <> 'Synced';";

                var rows = await _local.LoadDataAsync<long, object>(
                    sql, new { SchoolId = schoolId, EntityName = entityName, EntityId = entityId });

                return rows.FirstOrDefault() > 0;
            }
            catch (Exception)
            {
                // When the local log cannot be read, assume the change is still pending.
                return true;
            }
        }

        /// <summary>
        /// Lists Failed rows first, then Pending rows that are waiting out a backoff, with each
        /// group newest first.
        /// </summary>
        public async Task<IReadOnlyList<SyncProblemRow>> GetProblemsAsync(int schoolId, int limit = 100)
        {
            try
            {
                var sql = @"SELECT Id AS LogId, EntityName, EntityId, OperationType, CreatedAt,
       RetryCount, NextAttemptAt, Status, ErrorMessage
FROM synchronizationlogs
WHERE SchoolId = @SchoolId
  AND (Status = 'Failed' OR (Status = 'Pending' AND NextAttemptAt IS NOT NULL))
ORDER BY CASE WHEN Status = 'Failed' THEN 0 ELSE 1 END, CreatedAt DESC
LIMIT @Limit;";

                // The limit is clamped to 1–500, so 0 becomes 1 and 1000 becomes 500. An error
                // returns an empty list.
                return await _local.LoadDataAsync<SyncProblemRow, object>(
                    sql, new { SchoolId = schoolId, Limit = Math.Clamp(limit, 1, 500) });
            }
            catch (Exception)
            {
                return Array.Empty<SyncProblemRow>();
            }
        }

        /// <summary>
        /// Sends one row at once, whatever its status or NextAttemptAt, and records the server's
        /// answer the same way a push batch does.
        /// </summary>
        public async Task<SyncResendOutcome> ResendAsync(int schoolId, long logId)
        {
            if (!await _transport.IsAvailableAsync())
                return new SyncResendOutcome(false, "The server cannot be reached from this computer.");

            try
            {
                var logs = await _local.LoadDataAsync<SyncLogDto, object>(
                    @"SELECT Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL, RetryCount, CreatedAt
FROM synchronizationlogs
WHERE Id = @Id AND SchoolId = @SchoolId;",
                    new { Id = logId, SchoolId = schoolId });

                var log = logs.FirstOrDefault();
                if (log is null)
                    return new SyncResendOutcome(false, "That change is no longer on this computer.");

                var response = await _transport.PushLogsAsync(new SyncPushRequest
                {
                    SchoolId = schoolId,
                    DeviceId = _settings.DeviceId,
                    Logs = new[] { log }
                });

                var result = response.Results.FirstOrDefault(r => r.LogId == logId);
                // When no result matches, the row is left as it was.
                if (result is null)
                    return new SyncResendOutcome(false, "The server did not say what happened to it.");

                if (result.Success)
                {
                    await MarkSyncedAsync(new[] { logId });
                    return new SyncResendOutcome(true, "Sent.");
                }

                // A rejection goes through the normal failure path. It raises RetryCount, and a
                // non-retryable rejection can move the row to Failed.
                await MarkFailedAsync(logId, log.RetryCount, result.Error ?? "Remote rejected", result.Retryable);
                return new SyncResendOutcome(false, SyncProblemExplainer.Describe(log.EntityName, result.Error));
            }
            catch (Exception ex)
            {
                return new SyncResendOutcome(false, "It could not be sent: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns up to EffectiveBatchSize Pending rows whose backoff has passed, oldest first.
        /// Any error yields an empty list, which ends the push loop.
        /// </summary>
        private async Task<List<SyncLogDto>> LoadPendingLogsAsync(int schoolId)
        {
            try
            {
                var sql = @"SELECT Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL, RetryCount, CreatedAt
FROM synchronizationlogs
-- Status alone decides eligibility. The retry count used to gate this
-- too, which quietly excluded a change the server had said was worth
-- repeating: it stayed Pending, passed three attempts, and was never
-- offered again. The count now only shapes the backoff.
WHERE SchoolId = @SchoolId
  AND Status   = 'Pending'
  AND (NextAttemptAt IS NULL OR NextAttemptAt <= @Now)
ORDER BY CreatedAt ASC
LIMIT @BatchSize;";
                // Now uses the same round-trip format that MarkFailedAsync writes into
                // NextAttemptAt, so the text comparison orders the two correctly.
                var results = await _local.LoadDataAsync<SyncLogDto, object>(
                    sql, new
                    {
                        SchoolId = schoolId,
                        BatchSize = _settings.EffectiveBatchSize,
                        Now = DateTime.UtcNow.ToString("O")
                    });
                return results.ToList();
            }
            catch (Exception)
            {
                return new List<SyncLogDto>();
            }
        }

        /// <summary>
        /// Returns early with nothing to mark, before any query is run.
        /// </summary>
        private async Task MarkSyncedAsync(IReadOnlyCollection<long> logIds)
        {
            if (logIds.Count == 0)
                return;

            // The id list is bound as an array, which Dapper expands into one
            // parameter per element. Nothing is interpolated into the SQL.
            var sql = @"UPDATE synchronizationlogs
SET Status = 'Synced', SyncedAt = CURRENT_TIMESTAMP, UpdatedAt = CURRENT_TIMESTAMP
WHERE Id IN @Ids;";
            await _local.SaveDataAsync(sql, new { Ids = logIds.ToArray() });
        }

        /// <summary>
        /// The error text is cut to its first 500 characters. Retryable failures stay Pending with
        /// a NextAttemptAt taken from PushBackoff. Other failures stay Pending until RetryCount
        /// reaches MaxRetries and then become Failed.
        /// </summary>
        private async Task MarkFailedAsync(long logId, int retryCount, string error, bool retryable)
        {
            var trimmed = error.Length > 500 ? error[..500] : error;

            if (retryable)
            {
                // retryCount is the value before this attempt, clamped into the table: 0 waits 2
                // minutes, 3 waits 2 hours, and 5 or more waits 24 hours.
                var backoff = PushBackoff[Math.Clamp(retryCount, 0, PushBackoff.Length - 1)];
                var sql = @"UPDATE synchronizationlogs
SET Status        = 'Pending',
    RetryCount    = RetryCount + 1,
    LastAttemptAt = CURRENT_TIMESTAMP,
    UpdatedAt     = CURRENT_TIMESTAMP,
    NextAttemptAt = @NextAttemptAt,
    ErrorMessage  = @ErrorMessage
WHERE Id = @Id;";
                await _local.SaveDataAsync(sql, new
                {
                    Id = logId,
                    NextAttemptAt = (DateTime.UtcNow + backoff).ToString("O"),
                    ErrorMessage = trimmed
                });
                return;
            }

            // A change the server rejected stops being offered once it has used up
            // its retries, rather than failing repeatedly.
            var give_up = @"UPDATE synchronizationlogs
SET Status        = CASE WHEN RetryCount + 1 >= @MaxRetries THEN 'Failed' ELSE 'Pending' END,
    RetryCount    = RetryCount + 1,
    LastAttemptAt = CURRENT_TIMESTAMP,
    UpdatedAt     = CURRENT_TIMESTAMP,
    ErrorMessage  = @ErrorMessage
WHERE Id = @Id;";
            // Example with MaxRetries 3: RetryCount 2 becomes 3 and the row turns Failed, while
            // RetryCount 0 becomes 1 and the row stays Pending. NextAttemptAt is not changed on
            // this path.
            await _local.SaveDataAsync(give_up, new
            {
                Id = logId,
                _settings.MaxRetries,
                ErrorMessage = trimmed
            });
        }

        /// <summary>
        /// Any failure, or a missing row, starts from the beginning: seq 0, CursorEpoch and id 0.
        /// An unreadable LastPullAt falls back to CursorEpoch but keeps the saved seq and id.
        /// </summary>
        private async Task<PullCursor> GetPullCursorAsync(long schoolId, string deviceId)
        {
            try
            {
                var sql = @"SELECT LastPullSeq, LastPullAt, LastPullId FROM syncstate
WHERE DeviceId = @DeviceId AND SchoolId = @SchoolId;";
                var results = await _local.LoadDataAsync<PullCursorRow, object>(
                    sql, new { DeviceId = deviceId, SchoolId = schoolId });
                var row = results.FirstOrDefault();

                if (row is null)
                    return new PullCursor(0, CursorEpoch, 0);

                // RoundtripKind keeps the UTC kind of the "O" text that UpdatePullCursorAsync
                // writes.
                var at = DateTime.TryParse(row.LastPullAt,
                    null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed
                    : CursorEpoch;

                return new PullCursor(row.LastPullSeq, at, row.LastPullId);
            }
            catch
            {
                return new PullCursor(0, CursorEpoch, 0);
            }
        }

        /// <summary>
        /// An upsert keyed on DeviceId and SchoolId. LastPullSeq takes the larger of the old and
        /// new values so it never moves back, while LastPullAt and LastPullId are replaced with the
        /// last row's CreatedAt and Id.
        /// </summary>
        private async Task UpdatePullCursorAsync(long schoolId, string deviceId, SyncLogDto lastLog)
        {
            var sql = @"INSERT INTO syncstate (DeviceId, SchoolId, LastPullSeq, LastPullAt, LastPullId)
VALUES (@DeviceId, @SchoolId, @LastPullSeq, @LastPullAt, @LastPullId)
ON CONFLICT(DeviceId, SchoolId) DO UPDATE SET
    LastPullSeq = MAX(syncstate.LastPullSeq, excluded.LastPullSeq),
    LastPullAt  = excluded.LastPullAt,
    LastPullId  = excluded.LastPullId;";
            await _local.SaveDataAsync(sql, new
            {
                DeviceId = deviceId,
                SchoolId = schoolId,
                LastPullSeq = lastLog.ServerSeq,
                LastPullAt = lastLog.CreatedAt.ToString("O"),
                LastPullId = lastLog.Id
            });
        }

        /// <summary>
        /// The property names match the column aliases in GetBacklogAsync, which is how Dapper
        /// fills them.
        /// </summary>
        private sealed class BacklogRow
        {
            public int PendingPush { get; set; }
            public int FailedPush { get; set; }
        }

        /// <summary>
        /// One instance is shared by the quarantine retry and every batch of a single pull, so its
        /// counts cover the whole pull.
        /// </summary>
        private sealed class PullReport
        {
            public int Applied { get; set; }
            public int Stale { get; set; }
            public int Quarantined { get; set; }
            public int Released { get; set; }
            public bool SnapshotRequired { get; set; }

            /// <summary>
            /// Excludes Quarantined; this is the pulled count reported to the user.
            /// </summary>
            public int Handled => Applied + Stale;
        }

        /// <summary>
        /// The three values sent to FetchLogsAsync to say where the last pull ended.
        /// </summary>
        private sealed record PullCursor(long Seq, DateTime At, long Id);

        /// <summary>
        /// LastPullAt is read as text and parsed in GetPullCursorAsync, since it is stored in the
        /// round-trip format.
        /// </summary>
        private sealed class PullCursorRow
        {
            public long LastPullSeq { get; set; }
            public string? LastPullAt { get; set; }
            public long LastPullId { get; set; }
        }
    }
}
