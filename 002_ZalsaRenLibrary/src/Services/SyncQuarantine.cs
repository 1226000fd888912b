/*
 * Holds downloaded sync log entries that failed to apply in a local SQLite table, syncquarantine,
 * keyed by LogId. Each row carries an attempt count and the time it next becomes due. The static
 * ParkAsync and ReleaseAsync methods run on the caller's connection and transaction: Park inserts
 * or bumps the entry and then reschedules it from the new count, while Release deletes it once it
 * has applied. The instance methods read and update through IDataAccess and return an empty result
 * or 0 on any exception. Times are stored as UTC "O" strings, which have a fixed width, so text
 * comparison and ordering follow time order.
 */
using System.Data;
using System.Globalization;
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// A held list of downloads that could not be applied here, kept in the local database, each with
/// when it is next due to be tried again.
/// </summary>
public sealed class SyncQuarantine
{
    private readonly IDataAccess _local;
    /// <summary>
    /// Connection string name used only by the instance methods; the static methods use whatever
    /// connection the caller passes.
    /// </summary>
    private const string LocalConn = "Default";

    public SyncQuarantine(IDataAccess localDataAccess)
    {
        // A null data access is rejected here rather than on first use.
        _local = localDataAccess ?? throw new ArgumentNullException(nameof(localDataAccess));
    }

    /// <summary>How long to leave each number of failures alone before the next look at it.</summary>
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(24),
    };

    /// <summary>
    /// Holds one held download and pushes <c>NextAttemptAt</c> out according to how many times it has
    /// failed so far. Uses the caller's transaction; never commits.
    /// </summary>
    public static async Task ParkAsync(IDbConnection connection, IDbTransaction? transaction,
        SyncLogDto log, string error, CancellationToken cancellationToken = default)
    {
        // A single timestamp serves as LastAttemptAt and as the base for NextAttemptAt, so the two
        // always agree.
        var now = DateTime.UtcNow;

        // On the first failure, the row is inserted with Attempts 1 and NextAttemptAt set to now
        // until the backoff step runs. On a conflict on LogId, only Attempts, LastAttemptAt and
        // Error change, so FirstSeenAt and the stored payload stay as first seen.
        var touch = new CommandDefinition(
            "INSERT INTO syncquarantine\r\n" +
            "    (LogId, SchoolId, EntityId, EntityName, OperationType, PayloadSQL,\r\n" +
            "     ServerSeq, CreatedAt, Attempts, FirstSeenAt, LastAttemptAt, NextAttemptAt, Error)\r\n" +
            "VALUES\r\n" +
            "    (@LogId, @SchoolId, @EntityId, @EntityName, @OperationType, @PayloadSQL,\r\n" +
            "     @ServerSeq, @CreatedAt, 1, @Now, @Now, @Now, @Error)\r\n" +
            "ON CONFLICT(LogId) DO UPDATE SET\r\n" +
            "    Attempts      = Attempts + 1,\r\n" +
            "    LastAttemptAt = @Now,\r\n" +
            "    Error         = @Error;",
            new
            {
                LogId = log.Id,
                SchoolId = log.SchoolId,
                EntityId = log.EntityId,
                EntityName = log.EntityName,
                OperationType = log.OperationType,
                PayloadSQL = log.PayloadSQL,
                ServerSeq = log.ServerSeq,
                CreatedAt = Iso(log.CreatedAt),
                Now = Iso(now),
                Error = Truncate(error),
            },
            transaction,
            cancellationToken: cancellationToken);

        await connection.ExecuteAsync(touch);
        // This step must follow the upsert, in the same transaction, so that it reads the count
        // just written.
        await ApplyBackoffAsync(connection, transaction, log.Id, now, cancellationToken);
    }

    /// <summary>
    /// Reads the row's attempt count — whether just inserted or updated by the statement above — and
    /// sets <c>NextAttemptAt</c> from it.
    /// </summary>
    private static async Task ApplyBackoffAsync(IDbConnection connection, IDbTransaction? transaction,
        long logId, DateTime now, CancellationToken cancellationToken)
    {
        var countCommand = new CommandDefinition(
            "SELECT Attempts FROM syncquarantine WHERE LogId = @LogId;",
            new { LogId = logId },
            transaction,
            cancellationToken: cancellationToken);

        // If no row is found, the scalar comes back as 0, and the clamp below still picks the
        // first delay.
        var attempts = await connection.ExecuteScalarAsync<int>(countCommand);
        // The attempt count selects the delay, capped at the last entry. For example, 1 attempt
        // gives index 0 (2 minutes), 3 gives 30 minutes, and 6 or more all give 24 hours.
        var delay = Backoff[Math.Clamp(attempts - 1, 0, Backoff.Length - 1)];

        var scheduleCommand = new CommandDefinition(
            "UPDATE syncquarantine SET NextAttemptAt = @Next WHERE LogId = @LogId;",
            new { LogId = logId, Next = Iso(now + delay) },
            transaction,
            cancellationToken: cancellationToken);

        await connection.ExecuteAsync(scheduleCommand);
    }

    /// <summary>
    /// Takes a held entry out of the quarantine because it has been applied. Uses the caller's
    /// transaction; never commits.
    /// </summary>
    public static Task ReleaseAsync(IDbConnection connection, IDbTransaction? transaction,
        long logId, CancellationToken cancellationToken = default)
    {
        var command = new CommandDefinition(
            "DELETE FROM syncquarantine WHERE LogId = @LogId;",
            new { LogId = logId },
            transaction,
            cancellationToken: cancellationToken);

        // Releasing a LogId that is not held deletes nothing and raises no error.
        return connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Entries of one school whose next attempt is due, in the order they should be tried, up to
    /// <paramref name="limit"/>.
    /// </summary>
    /// <remarks>
    /// Returns an empty list when nothing is due or when the quarantine cannot be read.
    /// </remarks>
    public async Task<List<SyncLogDto>> TakeDueAsync(long schoolId, int limit)
    {
        try
        {
            // LogId is aliased to Id so it fills the DTO's Id. Ordering puts the fewest failures
            // first, then server sequence, with LogId breaking ties, so a newly parked entry is
            // not starved by one that keeps failing.
            return await _local.LoadDataAsync<SyncLogDto, object?>(
                "SELECT LogId AS Id, SchoolId, EntityId, EntityName, OperationType,\r\n" +
                "       PayloadSQL, ServerSeq, CreatedAt\r\n" +
                "FROM syncquarantine\r\n" +
                "WHERE SchoolId = @SchoolId AND NextAttemptAt <= @Now\r\n" +
                "ORDER BY Attempts ASC, ServerSeq ASC, LogId ASC\r\n" +
                "LIMIT @Limit;",
                new { SchoolId = schoolId, Now = Iso(DateTime.UtcNow), Limit = limit },
                connectionStringName: LocalConn);
        }
        catch (Exception)
        {
            // Any failure, including a missing table, looks the same as nothing being due.
            return new List<SyncLogDto>();
        }
    }

    /// <summary>How many of this school's entries are held here, due or not.</summary>
    public async Task<int> CountAsync(long schoolId)
    {
        try
        {
            // FirstOrDefault gives 0 if the query returns no row.
            return (await _local.LoadDataAsync<int, object?>(
                "SELECT COUNT(*) FROM syncquarantine WHERE SchoolId = @SchoolId;",
                new { SchoolId = schoolId },
                connectionStringName: LocalConn)).FirstOrDefault();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>The entries that have failed most often and been held longest, for a report.</summary>
    public async Task<List<QuarantineSummary>> DescribeStuckAsync(long schoolId, int limit = 10)
    {
        try
        {
            // Entries with the most failures come first, and among equal counts the one held
            // longest comes first.
            return await _local.LoadDataAsync<QuarantineSummary, object?>(
                "SELECT EntityName, EntityId, OperationType, Attempts, FirstSeenAt, Error\r\n" +
                "FROM syncquarantine\r\n" +
                "WHERE SchoolId = @SchoolId\r\n" +
                "ORDER BY Attempts DESC, FirstSeenAt ASC\r\n" +
                "LIMIT @Limit;",
                new { SchoolId = schoolId, Limit = limit },
                connectionStringName: LocalConn);
        }
        catch
        {
            return new List<QuarantineSummary>();
        }
    }

    /// <summary>
    /// Makes every held entry of this school due now, without resetting its failure count — the backoff
    /// stays live. Returns the number of rows made due; 0 when there is nothing here or the quarantine
    /// cannot be reached.
    /// </summary>
    public async Task<int> RetryAllNowAsync(long schoolId)
    {
        try
        {
            // Attempts is left as it is, so a failure after this retry continues the backoff from
            // the current count rather than starting again at 2 minutes.
            return await _local.SaveDataAsync(
                "UPDATE syncquarantine SET NextAttemptAt = @Now WHERE SchoolId = @SchoolId;",
                new { SchoolId = schoolId, Now = Iso(DateTime.UtcNow) },
                connectionStringName: LocalConn);
        }
        catch (Exception)
        {
            // No quarantine table here, so there is nothing due. Same swallow as TakeDueAsync and CountAsync.
            return 0;
        }
    }

    /// <summary>UTC, as an ISO-8601 "O" string.</summary>
    private static string Iso(DateTime value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Caps the stored error at 500 characters.</summary>
    private static string Truncate(string s) =>
        s.Length <= 500 ? s : s.Substring(0, 500);
}

/// <summary>One held entry's identity, for a summary report.</summary>
public sealed class QuarantineSummary
{
    public string EntityName { get; set; } = "";
    public long EntityId { get; set; }
    public string OperationType { get; set; } = "";
    /// <summary>
    /// Number of failed tries recorded for this held entry.
    /// </summary>
    public int Attempts { get; set; }
    /// <summary>
    /// Kept as the ISO text stored in the table rather than parsed into a DateTime.
    /// </summary>
    public string FirstSeenAt { get; set; } = "";
    public string? Error { get; set; }
}
