/*
 * Mints record ids that stay distinct across writers. NextIdAsync checks the table name against a
 * pattern and an allow-list. It then sends "schools" to its own allocator, "academicyears" to
 * MAX(Id)+1, and every other table to an idsequence counter keyed by school, writer ordinal and
 * table. The counter is advanced and read in one statement on the same connection, in MySQL or
 * SQLite form. The result must fall inside the writer's slice from SchoolIdPartition, or the call
 * throws.
 */
using System.Data;
using Dapper;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Centralised source of record Ids.
///
/// Ids are minted per (school, writer-ordinal) from that writer's own range,
/// and the counter lives in the database rather than being computed from
/// MAX(Id) — see the remarks on IIdGenerator for why that matters under
/// offline operation.
/// </summary>
public partial class IdGenerator : IIdGenerator
{
    private readonly IDataAccess _dataAccess;
    private readonly ISchoolContext _schoolContext;
    /// <summary>
    /// The ordinal is read from this context on every call, so a change of writer takes effect on
    /// the next id.
    /// </summary>
    private readonly IWriterContext _writerContext;
    private const string ConnName = "Default";
    public const long SchoolBlockSize = 1_000_000_000L;

    /// <summary>
    /// Identifier shape permitted for the dynamic table in <see cref="NextIdAsync"/>.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,63}$")]
    private static partial System.Text.RegularExpressions.Regex SafeTableNameRegex();

    public IdGenerator(
        IDataAccess dataAccess,
        ISchoolContext schoolContext,
        IWriterContext writerContext)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _writerContext = writerContext ?? throw new ArgumentNullException(nameof(writerContext));
    }

    /// <summary>
    /// Table allow-list for <see cref="NextIdAsync"/>.
    /// </summary>
    private static readonly HashSet<string> AllowedTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "schools", "users", "roles", "permissions", "rolepermissions",
        "commands", "structures", "academicyears", "modules", "submodules",
        "submodulepermissions", "userschools", "userschoolroles",
        "roleapplications", "schoolstructure", "schoolregistration",
        "departments", "options", "classes", "students", "studentregistration",
        "subjects", "subjectcategories", "subjectregistration",
        "subjectcompetences", "subjectteachers", "teachingrequests",
        "employees", "sessions", "examinations", "examregistration",
        "courseenrollment", "markhistory", "accounts", "services",
        "serviceregistration", "serviceenrollment", "fees", "schoolfees",
        "collections", "payments", "discounts", "graderemarks",
        "promotionrules", "posts", "postimages", "activitylogs",
        "synchronizationlogs", "parents", "notifications", "reporttypes",
        "reportdesigns", "reportpreferences", "reportdesignoverrides",
        "userpreferences", "schoolsettings", "markdeadlines",
        "markdeadlineextensions", "subjectexemptions", "userwhatsapp",
        "enrolmentdrops", "schoolreportprofiles",
        "schoolsignatories", "schoolsigningkeys",
        "documentissues",
        "schoolschedulesettings", "timetabletypes", "timeslots",
        "timeslotdays", "timetables", "teachinggroups",
        "teachinggroupmembers", "teachinggroupteachers", "rooms",
        "teacheravailability", "timetableentries",
        "payrollgrades", "paycomponents", "employeepayprofile",
        "employeecomponentoverrides", "payrollperiods", "payrollentries",
        "payrollentrylines", "salaryadvances", "payrollhistory",
    };

    /// <summary>
    /// Tables whose rows are shared across schools and therefore have no
    /// per-school id range.
    /// </summary>
    private static readonly HashSet<string> BootstrapGlobalTables =
        new(StringComparer.OrdinalIgnoreCase) { "schools", "academicyears" };

    /// <inheritdoc/>
    public async Task<long> NextIdAsync(string tableName, long? schoolId = null)
    {
        // A blank name fails here and a badly shaped one fails the regex, both with
        // ArgumentException; a well-shaped name off the list gives InvalidOperationException
        // instead.
        if (string.IsNullOrWhiteSpace(tableName))
            throw new ArgumentException("Table name is required.", nameof(tableName));

        // The table name is interpolated into SQL below — assert it is a plain
        // identifier and is on the allow-list before trusting it.
        if (!SafeTableNameRegex().IsMatch(tableName))
            throw new ArgumentException(
                $"Invalid table name '{tableName}'.", nameof(tableName));

        // The allow-list ignores case, so "Students" passes and reaches the SQL spelled as given;
        // the regex has already limited it to 1 to 64 letters, digits or underscores, not starting
        // with a digit.
        if (!AllowedTables.Contains(tableName))
            throw new InvalidOperationException(
                $"Table '{tableName}' is not allow-listed for Id generation.");

        // "schools" has its own allocator, the other global tables use
        // MAX(Id)+1, and everything else in the allow-list is school-scoped and
        // comes from a per-(school, ordinal) range.
        using var conn = await _dataAccess.OpenConnectionAsync(ConnName);

        // This check must come before the global-table one, because "schools" is in both sets; the
        // allocator runs on this connection with no transaction.
        if (string.Equals(tableName, "schools", StringComparison.OrdinalIgnoreCase))
            return await SchoolIdAllocator.ReserveAsync(conn, transaction: null, count: 1);

        if (BootstrapGlobalTables.Contains(tableName))
        {
            // Splicing is acceptable because the name passed both checks above; an empty table
            // gives 1, and rows with Ids up to 4 give 5.
            var sql = "SELECT COALESCE(MAX(Id), 0) FROM " + tableName + ";";
            var max = await conn.ExecuteScalarAsync<long?>(sql);
            return (max ?? 0L) + 1L;
        }

        // The slice depends on both the school and this writer's ordinal, so two writers in the
        // same school draw from separate ranges.
        var sid = ResolveSchoolId(schoolId, tableName);
        var ordinal = _writerContext.CurrentOrdinal;
        var low = SchoolIdPartition.DeviceSliceLow(sid, ordinal);
        var high = SchoolIdPartition.DeviceSliceHigh(sid, ordinal);

        // The counter row is seeded at low + 1, so in a fresh database the first id for a table is
        // low + 1, and each later call adds one.
        var next = await AllocateAsync(conn, sid, ordinal, tableName, low);

        // The counter is expected to start at low + 1, but a database copied
        // from another install (or managed by hand) can be anywhere. Refusing
        // here keeps this writer out of every other writer's range.
        if (next < low || next >= high)
            throw new InvalidOperationException(
                $"Id allocation for '{tableName}' (school {sid}, writer ordinal {ordinal}) produced {next:N0}, " +
                $"which is outside this user's range {low:N0}..{high - 1:N0}. " +
                (next >= high
                    ? $"The range is exhausted; the maximum is {9_999_999L:N0} rows per table per user."
                    : "This usually means the database was copied from another install, which is not supported."));

        return next;
    }

    /// <summary>
    /// Increment-and-read in one statement. MySQL has no RETURNING, so
    /// LAST_INSERT_ID(expr) stores the computed value for the connection,
    /// which is what the bare SELECT reads back.
    /// </summary>
    private static async Task<long> AllocateAsync(
        System.Data.IDbConnection conn, long schoolId, int ordinal, string tableName, long sliceLow)
    {
        // With a slice starting at L, the first call inserts NextValue L + 1 and returns it; the
        // second finds the row, bumps it to L + 2 and returns L + 2.
        var firstSlice = sliceLow + 1;
        var args = new { SchoolId = schoolId, Ordinal = ordinal, TableName = tableName, Seed = firstSlice };

        // The dialect is read from the connection, so the same generator serves MySQL and SQLite
        // databases.
        if (SqlDialect.IsMySql(conn))
        {
            var inserted = await conn.ExecuteAsync(
                """
INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)
VALUES (@SchoolId, @Ordinal, @TableName, @Seed)
ON DUPLICATE KEY UPDATE NextValue = LAST_INSERT_ID(NextValue + 1);
""",
                args);

            // rows affected: 1 means the row was just created, so the first id
            // is one past its start; otherwise it already existed and was bumped.
            return inserted == 1
                ? firstSlice
                : await conn.ExecuteScalarAsync<long>("SELECT LAST_INSERT_ID();");
        }

        // RETURNING gives the stored value in both cases: the seed on a first insert, or the
        // incremented value when the row already existed.
        return await conn.ExecuteScalarAsync<long>(
            """
INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)
VALUES (@SchoolId, @Ordinal, @TableName, @Seed)
ON CONFLICT(SchoolId, Ordinal, TableName) DO UPDATE SET NextValue = NextValue + 1
RETURNING NextValue;
""",
            args);
    }

    /// <summary>
    /// Resolve the school id to mint under: the explicit <c>schoolId</c> when
    /// given, otherwise <see cref="ISchoolContext"/>.
    /// </summary>
    private long ResolveSchoolId(long? explicitSchoolId, string tableName)
    {
        // An explicit id of zero or below counts as absent and falls through to the ambient school
        // context.
        if (explicitSchoolId.HasValue && explicitSchoolId.Value > 0)
            return explicitSchoolId.Value;

        if (_schoolContext.IsInitialized && _schoolContext.CurrentSchoolId > 0)
            return _schoolContext.CurrentSchoolId;

        // With neither source available, no id is minted.
        throw new InvalidOperationException(
            $"Cannot generate an Id for '{tableName}': no SchoolId was provided " +
            "and the SchoolContext is not initialized.");
    }

}
