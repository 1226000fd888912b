/*
 * Lists the tables a first-connection snapshot copies and builds the SQL WHERE clause that selects
 * one school's rows from each. The table list comes from SyncReplayEngine's allowed tables, so the
 * snapshot copies exactly what replay accepts. OwnershipPredicate checks the tenant root first,
 * then a SchoolId column, then the users membership rule, and falls back to an Id range. Every
 * predicate refers to @SchoolId, which the caller must bind.
 */
namespace ZalsaRen.Library.Services;

/// <summary>
/// An "everything over sync" snapshot: the first time a computer is wired to
/// the shared database, instead of asking the user for a starting date it
/// copies every relevant row across once, so old and new history merge into
/// one. After that the school's own sequence cursor keeps everything in step
/// exactly as before.
/// </summary>
public static class SyncSnapshotTables
{
    /// <summary>The tenant root table: a school's own row, matched by its Id.</summary>
    public const string TenantRootTable = "schools";

    /// <summary>Has no SchoolId column; the users one school owns are found through its userschools membership rows.</summary>
    private const string MembershipScopedTable = "users";

    /// <summary>
    /// Tables that have no SchoolId column: global lookups cloned alongside each
    /// school's rows (defaults, application reference data and the like).
    /// </summary>
    private static readonly HashSet<string> WithoutSchoolIdColumn = new(StringComparer.OrdinalIgnoreCase)
    {
        "users", "roles", "permissions", "rolepermissions", "commands",
        "structures", "academicyears", "reporttypes", "reportdesigns",
        "userschoolroles",
    };

    /// <summary>
    /// Sorted, not HashSet order — a snapshot touches tables in a stable order
    /// rather than a framework-internal one, so a troubleshooting session can
    /// read a school's log without the ordering shifting between releases.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        SyncReplayEngine.AllowedTables.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Uses the replay engine's own allow-list, so a table can be snapshotted exactly when replay
    /// will apply changes to it.
    /// </summary>
    public static bool IsSnapshotable(string tableName) => SyncReplayEngine.IsTableAllowed(tableName);

    /// <summary>True when a table carries a SchoolId of its own (its primary key may be shared across schools).</summary>
    public static bool HasSchoolIdColumn(string tableName) => !WithoutSchoolIdColumn.Contains(tableName);

    /// <summary>True for the tenant root table, which is matched by its own Id rather than by SchoolId.</summary>
    public static bool IsTenantRoot(string tableName) => tableName.Equals(TenantRootTable, StringComparison.OrdinalIgnoreCase);

    /// <summary>The SQL predicate for the rows one school owns in <paramref name="table"/>.</summary>
    public static string OwnershipPredicate(string table)
    {
        // This check must come first: "schools" is not in WithoutSchoolIdColumn, so
        // HasSchoolIdColumn alone would wrongly match it on SchoolId.
        if (IsTenantRoot(table)) return "Id = @SchoolId";
        if (HasSchoolIdColumn(table)) return "SchoolId = @SchoolId";
        if (table.Equals(MembershipScopedTable, StringComparison.OrdinalIgnoreCase))
        {
            // Users are selected through their userschools rows. A user linked to several schools
            // therefore appears in the snapshot of each of those schools.
            return "Id IN (SELECT UserId FROM userschools WHERE SchoolId = @SchoolId)";
        }

        // Every other table without a SchoolId column is owned by Id range:
        // each school keeps its rows in its own block of 10^9 Ids.
        const long rangeStep = 1_000_000_000L;
        // Example: SchoolId 3 gives Id >= 3000000000 AND Id < 4000000000. This applies to roles,
        // permissions and the other tables listed without a SchoolId column.
        return $"Id >= @SchoolId * {rangeStep} " +
               $"AND Id < (@SchoolId + 1) * {rangeStep}";
    }
}
