/*
 * Builds the MySQL statements that copy one demo school's rows into per-table copies named
 * demosnap_ plus the table name, and later put them back, along with the metadata table that
 * records each capture. Tables is worked out once from SyncSnapshotTables' list: the school table
 * and the never-reset tables are dropped, notifications is added, duplicates are removed and the
 * result is sorted. CapturedTables adds schools back in. A capture must drop the old copy first,
 * because the create has no IF NOT EXISTS. A reset deletes the school's rows before inserting the
 * copy, then updates the schools row in place.
 */
using System.Globalization;

namespace ZalsaRen.Library.Services.Demo;

/// <summary>
/// What the reset was last done to, and how much of it was done. Immutable, so that what a page
/// shows cannot be changed after it was read.
/// </summary>
/// <param name="TableList">Which tables the snapshot covers, comma-separated.</param>
public sealed record DemoSnapshotInfo(long SchoolId, DateTime CapturedAtUtc, int SchemaVersion, string TableList, long RowsCaptured)
{
    /// <summary>The same list as an array, for the page to iterate without splitting.</summary>
    public IReadOnlyList<string> Tables => TableList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/// <summary>
/// How much one reset did, for the page to report.
///
/// Same immutability as <see cref="DemoSnapshotInfo"/> and for the same reason.
/// </summary>
/// <param name="RowsDeleted">What the customer had been working on, discarded.</param>
/// <param name="RowsRestored">The sample data, put back.</param>
public sealed record DemoResetReport(long SchoolId, DateTime CapturedAtUtc, int TableCount, long RowsDeleted, long RowsRestored);

/// <summary>
/// The SQL and the constants for putting the demo school back the way it was seeded. Every
/// statement is scoped to one school, and the school id is checked for being positive before
/// the statement is built. Table names are checked before they are quoted into SQL.
/// </summary>
public static class DemoSnapshot
{
    /// <summary>
    /// The prefix of the per-school snapshot tables.
    /// </summary>
    public const string TablePrefix = "demosnap_";

    /// <summary>
    /// One row per school snapshotted: when, which tables, how many rows.
    /// </summary>
    public const string MetaTable = "demosnapshot";

    /// <summary>The table holding the schools themselves.</summary>
    public const string TenantRootTable = "schools";

    /// <summary>
    /// Tables a reset never touches.
    /// </summary>
    private static readonly HashSet<string> NeverReset = new(StringComparer.OrdinalIgnoreCase)
    {
        // Shared, not per school.
        "users", "idsequence",
        "synchronizationlogs", "syncrowstate", "syncsequence", "syncstate", "schema_version", "deviceregistry",
        "schoolsyncapproval", "usernamereservations", "signinfailures", "syncretention", "photoassets",
    };

    /// <summary>
    /// Tenant tables a reset covers that are not in <see cref="SyncSnapshotTables"/>' list.
    /// </summary>
    private static readonly string[] AlsoReset = ["notifications"];

    /// <summary>Whether a table is one a reset never touches, for a caller to gate on it.</summary>
    public static bool IsProtected(string table) => !string.IsNullOrWhiteSpace(table) && NeverReset.Contains(table);

    /// <summary>Every tenant table a reset covers, in name order.</summary>
    public static IReadOnlyList<string> Tables { get; } = SyncSnapshotTables.All
        .Where(t => !SyncSnapshotTables.IsTenantRoot(t))
        .Where(t => !NeverReset.Contains(t))
        .Concat(AlsoReset)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Every table the snapshot captures, the school table included, in name order.</summary>
    public static IReadOnlyList<string> CapturedTables { get; } = Tables
        .Concat(new[] { TenantRootTable })
        .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The snapshot copy of <paramref name="table"/>.</summary>
    public static string SnapshotTableFor(string table)
    {
        // The table is checked before the prefix is added, so a name outside the covered tables,
        // such as users, throws here and no demosnap_users name is ever produced.
        Guard(table);
        // For example, notifications becomes demosnap_notifications.
        return TablePrefix + table;
    }

    /// <summary>
    /// The WHERE clause that scopes a statement to one school's rows, taken from
    /// SyncSnapshotTables' ownership rule. A school id that is not positive is refused.
    /// </summary>
    public static string OwnershipFilter(string table, long schoolId)
    {
        // The table is checked before the school id, so a bad name is reported even when the id is
        // bad as well.
        Guard(table);
        GuardSchool(schoolId);
        // The predicate from SyncSnapshotTables carries an @SchoolId placeholder. Every occurrence
        // is replaced by the id's text, so the statement holds a literal rather than a parameter:
        // for school 42, each @SchoolId becomes 42. The positive check and the invariant culture
        // keep that text to plain digits.
        return SyncSnapshotTables.OwnershipPredicate(table)
            .Replace("@SchoolId", schoolId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Forget one table's snapshot copy, so a later capture lands on a clean table.</summary>
    public static string DropSnapshotSql(string table)
        => $"DROP TABLE IF EXISTS `{SnapshotTableFor(table)}`;";

    /// <summary>
    /// Copy one table's rows owned by the school aside.
    /// </summary>
    public static string CaptureSql(string table, long schoolId)
        => $"CREATE TABLE `{SnapshotTableFor(table)}` AS " +
           $"SELECT * FROM `{Named(table)}` WHERE {OwnershipFilter(table, schoolId)};";

    /// <summary>Empty one table of the given school's owned rows.</summary>
    public static string DeleteSql(string table, long schoolId)
        => $"DELETE FROM `{Named(table)}` WHERE {OwnershipFilter(table, schoolId)};";

    /// <summary>
    /// Put one table back to what is in its backup, with all its columns.
    /// </summary>
    public static string RestoreSql(string table)
        => $"INSERT INTO `{Named(table)}` SELECT * FROM `{SnapshotTableFor(table)}`;";

    /// <summary>
    /// Put the school's own row back. Every given column except its key is copied from the
    /// snapshot.
    /// </summary>
    public static string TenantRootUpdateSql(IEnumerable<string> columns, long schoolId)
    {
        // The id is refused before the columns are read, so a bad id throws even when the column
        // list is empty.
        GuardSchool(schoolId);
        // Id is left out, in any letter case, because it is what the join pairs rows on. Every
        // other name must pass Named or the whole call throws. Columns Id, Name, Address give
        // t.Name = s.Name, t.Address = s.Address, with each name in backticks.
        var assignments = columns
            .Where(c => !c.Equals("Id", StringComparison.OrdinalIgnoreCase))
            .Select(c => $"t.`{Named(c)}` = s.`{Named(c)}`")
            .ToList();

        // Reached when the only column given is Id, or when no columns are given at all.
        if (assignments.Count == 0)
            // A statement with nothing to set would silently do nothing.
            throw new InvalidOperationException("The copy of `schools` has no columns to put back.");

        // The join pairs the live schools row with its copy by Id, and the WHERE limits the update
        // to this school. The school's row is changed in place rather than deleted and inserted
        // again like the other tables.
        return $"UPDATE `{TenantRootTable}` t " +
               $"JOIN `{SnapshotTableFor(TenantRootTable)}` s ON s.`Id` = t.`Id` " +
               $"SET {string.Join(", ", assignments)} " +
               $"WHERE t.`Id` = {schoolId.ToString(CultureInfo.InvariantCulture)};";
    }

    /// <summary>
    /// Create the metadata table, one row per school.
    /// </summary>
    public static string CreateMetaTableSql() =>
        $"CREATE TABLE IF NOT EXISTS `{MetaTable}` (\r\n" +
        "    `SchoolId`      BIGINT   NOT NULL,\r\n" +
        "    `CapturedAtUtc` DATETIME NOT NULL,\r\n" +
        "    `SchemaVersion` INT      NOT NULL,\r\n" +
        "    `TableList`     TEXT     NOT NULL,\r\n" +
        "    `RowsCaptured`  BIGINT   NOT NULL,\r\n" +
        "    PRIMARY KEY (`SchoolId`)\r\n" +
        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

    /// <summary>The table list as stored in <c>demosnapshot</c> and shown on the page.</summary>
    public static string TableListFor(IEnumerable<string> tables)
        => string.Join(',', tables.OrderBy(t => t, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Guard a name before it is quoted into SQL. Quoting with backticks is not sanitising, so
    /// the guard belongs here rather than being assumed of every caller.
    /// </summary>
    private static string Named(string identifier)
    {
        // SyncReplayEngine.IsSafeIdentifier decides what counts as a plain identifier. A name it
        // rejects throws here, before any backticks are put around it.
        if (!SyncReplayEngine.IsSafeIdentifier(identifier))
            throw new ArgumentException($"'{identifier}' is not a plain SQL identifier.", nameof(identifier));
        // The name comes back unchanged, so callers can use Named inline inside an interpolated
        // string.
        return identifier;
    }

    /// <summary>
    /// Guard the use of a table name: it must be a plain identifier, must not be one that is
    /// never reset, and must be a table the reset covers.
    /// </summary>
    private static void Guard(string table)
    {
        // Called for its check only; the returned name is not needed here.
        Named(table);
        // Never-reset tables are tested before coverage, so they get their own message. For
        // instance, users fails here, whatever its letter case.
        if (NeverReset.Contains(table))
            throw new ArgumentException($"`{table}` is deliberately never reset. See DemoSnapshot for the reason.", nameof(table));
        // A table is covered when SyncSnapshotTables marks it snapshotable or when it appears in
        // AlsoReset, which is how notifications passes.
        if (!SyncSnapshotTables.IsSnapshotable(table) && !AlsoReset.Contains(table, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"`{table}` is not a table the demo reset covers.", nameof(table));
    }

    /// <summary>
    /// Refuse a school id that is not positive, before any statement is built around it.
    /// </summary>
    private static void GuardSchool(long schoolId)
    {
        // Zero and negative ids both throw, so an unset long never reaches a statement.
        if (schoolId <= 0)
            throw new ArgumentOutOfRangeException(nameof(schoolId), schoolId,
                "A demo school id must be a positive number.");
    }
}
