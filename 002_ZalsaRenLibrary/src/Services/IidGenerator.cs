using System.Diagnostics.CodeAnalysis;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Allocates record ids from per-(school, writer) ranges.
///
/// <para><b>Why not <c>MAX(Id) + 1</c>.</b> The id of every row travels in the
/// synchronisation log and a peer inserts it verbatim, so ids are not
/// database-local. Two writers that both compute <c>MAX(Id) + 1</c> while
/// offline would mint the same id.</para>
///
/// <para><b>What this does instead.</b> One row per
/// (SchoolId, Ordinal, TableName) in <c>idsequence</c>. Each allocation advances
/// it by one in a single statement and reads back the value it produced:</para>
/// <list type="bullet">
///   <item><description>MySQL: <c>SET NextValue = LAST_INSERT_ID(NextValue + 1)</c>,
///   then <c>SELECT LAST_INSERT_ID()</c> on the same connection.</description></item>
///   <item><description>SQLite: <c>ON CONFLICT ... DO UPDATE SET NextValue =
///   NextValue + 1 RETURNING NextValue</c>.</description></item>
/// </list>
/// <para>A value that falls outside the writer's range is refused rather than
/// minted into another writer's range.</para>
/// </summary>
public interface IIdGenerator
{
    /// <summary>
    /// Mint the next id for <paramref name="tableName"/>, scoped to
    /// <paramref name="schoolId"/> or to the ambient school context.
    ///
    /// <para>Ids for the global tables (<c>schools</c>, <c>academicyears</c>)
    /// are not partitioned per school. Everything else comes from this writer's
    /// own range for the table; when that range runs out this throws.</para>
    /// </summary>
    Task<long> NextIdAsync(string tableName, long? schoolId = null);
}
