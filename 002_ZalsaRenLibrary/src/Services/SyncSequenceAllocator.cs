/*
 * Reserves numbers from a per-school counter row in syncsequence, so that one school's log rows
 * get an ascending order with no gaps. All three statements run on the caller's connection and
 * transaction. The lock taken by the UPDATE therefore lasts until the caller commits or rolls
 * back, which means a later reservation for the same school waits until then. The caller gets back
 * the first number of its run.
 */
using System.Data;
using Dapper;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Allocates the data-scoped total order for one school's synchronisation log
/// (syncsequence per school). The allocation must run inside the same
/// transaction as the event-log insert, so the counter row stays locked until
/// commit and the cursor can never skip a log still being written.
/// </summary>
public static class SyncSequenceAllocator
{
    /// <summary>
    /// Reserves a contiguous run of <paramref name="count"/> log numbers for one
    /// school and returns the first, inclusive. The caller hands out the numbers
    /// in order; the single UPDATE holds the counter row's lock until
    /// the transaction ends, so the numbers become visible exactly in this order.
    /// </summary>
    public static async Task<long> ReserveAsync(
        IDbConnection connection,
        IDbTransaction? transaction,
        long schoolId,
        int count,
        CancellationToken cancellationToken = default)
    {
        // A count of zero would return newNext + 1, which is a number this call never reserved, so
        // only positive counts are accepted.
        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "A reservation must cover at least one log.");
        }

        // Creates the counter row at 0 the first time a school is seen. The no-op ON DUPLICATE KEY
        // UPDATE keeps an existing NextSeq, so the statement is harmless for schools that already
        // have a row.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO syncsequence (SchoolId, NextSeq) VALUES (@SchoolId, 0)\r\n" +
            "ON DUPLICATE KEY UPDATE NextSeq = NextSeq;",
            new { SchoolId = schoolId }, transaction, cancellationToken: cancellationToken));
        // This increment takes the row lock that orders concurrent reservations for the same
        // school.
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE syncsequence SET NextSeq = NextSeq + @Count WHERE SchoolId = @SchoolId;",
            new { SchoolId = schoolId, Count = count }, transaction, cancellationToken: cancellationToken));

        // The read runs in the same transaction, so it sees this call's own increment and not a
        // later one.
        var newNext = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT NextSeq FROM syncsequence WHERE SchoolId = @SchoolId;",
            new { SchoolId = schoolId }, transaction, cancellationToken: cancellationToken));

        // Example: if NextSeq was 5 and count is 3, it becomes 8 and the method returns 6,
        // reserving 6, 7 and 8. A school's very first reservation of one returns 1.
        return newNext - count + 1;
    }
}
