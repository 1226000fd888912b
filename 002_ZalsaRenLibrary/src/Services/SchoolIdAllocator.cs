/*
 * Reserves a run of school ids from a counter row, working in the caller's connection and
 * transaction. ReserveAsync first upserts the counter, seeding it from the highest existing
 * schools.Id and never lowering it. It then advances the counter by the requested count and reads
 * the new value back, in a dialect-specific way. The counter holds the last id handed out, so the
 * first reserved id is the new value minus the count plus one.
 */
using System.Data;
using Dapper;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Hands out school ids in contiguous blocks, from a counter row in the
/// <c>idsequence</c> table.
///
/// <para>
/// <b>Why a counter and not <c>MAX(SchoolId) + 1</c>.</b> A counter that only
/// ever advances cannot issue an id twice, even when schools were inserted
/// out of order or a row survived a partial rollback. The counter is seeded
/// from the current maximum so it always starts above every existing school.
/// </para>
///
/// <para>
/// The counter is read back by the same statement that advances it, so two
/// allocators cannot be handed the same value.
/// </para>
///
/// <para>
/// This class does not open a transaction or decide commit/rollback. Sharing
/// the caller's connection and transaction is the whole point — the counter
/// bump must commit or roll back with the <c>schools</c> insert, or a failed
/// create would burn an id.
/// </para>
/// </summary>
public static class SchoolIdAllocator
{
    /// <summary>
    /// The counter row's key is school 0, the server ordinal and the table name schools. The upsert
    /// and the advance must both use exactly this key to reach the same row.
    /// </summary>
    private const long CounterSchoolId = 0;
    private const string CounterTable = "schools";

    /// <summary>
    /// Reserves <paramref name="count"/> consecutive school ids and returns
    /// the lowest one. The caller owns ids <c>n..n+count-1</c>.
    /// </summary>
    public static async Task<long> ReserveAsync(
        IDbConnection connection,
        IDbTransaction? transaction,
        int count,
        CancellationToken cancellationToken = default)
    {
        // Zero or negative counts are refused before any statement runs, so they never touch the
        // counter.
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count), "A reservation must cover at least one id.");

        // One parameter object serves every statement, so the upsert and the advance always
        // address the same row.
        var args = new
        {
            CounterSchoolId,
            Ordinal = SchoolIdPartition.ServerOrdinal,
            TableName = CounterTable,
            Count = count,
        };

        // Create the counter row the first time over. Seeded from MAX rather
        // than 0 so that an existing deployment resumes above every id it has
        // already issued; with a fresh database the MAX is 0 and the first id
        // issued is 1.
        //
        // MySQL and SQLite spell the upsert differently, so the statement is
        // chosen by dialect.
        await connection.ExecuteAsync(new CommandDefinition(
            ZalsaRen.Library.Infrastructure.SqlDialect.IsMySql(connection)
                ? @"INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)
SELECT @CounterSchoolId, @Ordinal, @TableName, COALESCE(MAX(Id), 0) FROM schools
ON DUPLICATE KEY UPDATE NextValue = GREATEST(idsequence.NextValue, VALUES(NextValue));"
                : @"INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)
-- WHERE true is not decoration: without it SQLite cannot tell whether
-- ON CONFLICT belongs to the SELECT or to the INSERT, and refuses the
-- statement outright with a syntax error at ""DO"".
SELECT @CounterSchoolId, @Ordinal, @TableName, COALESCE(MAX(Id), 0) FROM schools WHERE true
ON CONFLICT(SchoolId, Ordinal, TableName)
DO UPDATE SET NextValue = MAX(idsequence.NextValue, excluded.NextValue);",
            args, transaction: transaction, cancellationToken: cancellationToken,
            flags: CommandFlags.Buffered));

        // MySQL has no UPDATE ... RETURNING. `last_insert_id(expr)` is the
        // documented way to read a value back from the same statement that
        // computed it, and it is per-connection.
        long newNext;
        if (ZalsaRen.Library.Infrastructure.SqlDialect.IsMySql(connection))
        {
            // One expression both stores NextValue and sets the connection's LAST_INSERT_ID. The
            // following SELECT reads that per-connection value, so it must run on the same
            // connection with no other insert in between.
            await connection.ExecuteAsync(new CommandDefinition(
                @"UPDATE idsequence SET NextValue = LAST_INSERT_ID(NextValue + @Count)
 WHERE SchoolId = @CounterSchoolId AND Ordinal = @Ordinal AND TableName = @TableName;",
                args, transaction: transaction, cancellationToken: cancellationToken,
                flags: CommandFlags.Buffered));
            newNext = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT LAST_INSERT_ID();", transaction: transaction,
                cancellationToken: cancellationToken,
                flags: CommandFlags.Buffered));
        }
        else
        {
            // SQLite's RETURNING yields the row's value after the update, so the advance and the
            // read-back are a single statement.
            newNext = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                @"UPDATE idsequence SET NextValue = NextValue + @Count
 WHERE SchoolId = @CounterSchoolId AND Ordinal = @Ordinal AND TableName = @TableName
RETURNING NextValue;",
                args, transaction: transaction, cancellationToken: cancellationToken,
                flags: CommandFlags.Buffered));
        }
        // Worked example: with the counter at 41 and a count of 3, newNext is 44 and first is 42,
        // so the caller owns 42, 43 and 44. On a fresh database the counter is 0, and a count of 1
        // gives 1. If newNext passes MaxSchoolId, the method throws after the counter has already
        // advanced, and only the caller's rollback undoes that advance.
        var first = newNext - count + 1;

        // Refusing here is what a school being registered sees, instead of
        // ids that fall outside the partitioned id space.
        if (newNext > SchoolIdPartition.MaxSchoolId)
            throw new InvalidOperationException(
                $"School ids are exhausted: reserving {count} would reach {newNext}, " +
                $"past the maximum of {SchoolIdPartition.MaxSchoolId}.");

        // Reached only when the whole run from first to newNext lies at or below MaxSchoolId.
        return first;
    }
}
