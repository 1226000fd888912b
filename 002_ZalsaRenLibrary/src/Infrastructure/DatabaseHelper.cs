/*
 * Opens the app's single SQLite database file under the user's local application data folder, with
 * a password passed through the connection string, and brings it to the schema this build expects.
 * InitializeDatabase fixes the order of everything. It creates the folder, readies the native
 * SQLite bundle and swaps in any staged restore. It then opens one connection and either builds a
 * fresh schema or runs the numbered migrations, and finally runs the repeatable Ensure steps.
 * Every helper works on that one open connection; the only other shared state is a once-only flag
 * for the native library. The schema version is a growing list of rows in schema_version, and the
 * highest row is the version in force.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Handles database creation, migration, seeding, and provides an open connection.
/// </summary>
public static class DatabaseHelper
{
    /// <summary>
    /// Folder created under the per-user local application data directory. The live database, its
    /// -wal and -shm companions, the staged import and the .replaced copy all sit side by side
    /// inside it.
    /// </summary>
    private const string AppFolderName = "ZalsaRen";

    // Database file name.
    private const string DbFileName = "SchoolData.db";

    /// <summary>Embedded script holding the platform report types and designs.</summary>
    public const string SystemReportCatalogResource = "ZalsaRen.Library.Scripts.system_report_catalog.sql";

    /// <summary>Path of the single database file (shared by every school).</summary>
    public static string DatabasePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     AppFolderName, DbFileName);

    /// <summary>
    /// v18.5.0 — Companion to <see cref="DatabasePath"/> used ONLY by the
    /// Backup &amp; Restore import. A restored file cannot overwrite the live
    /// one while it is open, so it is staged here first.
    /// </summary>
    public static string StagedImportPath => DatabasePath + ".import";

    /// <summary>
    /// A freshly built database is stamped with this number directly. The final migration block
    /// both compares against it and records it, so raising it makes that block's statements run
    /// again on databases below the new value before the new value is recorded.
    /// </summary>
    private const int CurrentSchemaVersion = 79;

    /// <summary>The schema version this build expects. Exposed so the update
    /// screen can show counters that converge on it.</summary>
    public static int ExpectedSchemaVersion => CurrentSchemaVersion;

    /// <summary>
    /// Set once the native SQLite bundle has been initialised. It is read outside the lock as a
    /// fast path and read again inside it, so concurrent callers run the initialisation only once.
    /// </summary>
    private static bool _batteriesInitialized;
    /// <summary>
    /// Lock object for the one-time initialisation; being private, no other code can take it and
    /// block this path.
    /// </summary>
    private static readonly object _batteriesLock = new();

    /// <summary>
    /// Creates the application folder, and any missing parents, that will hold the database.
    /// CreateDirectory does nothing when the folder already exists, so this can run on every start.
    /// </summary>
    public static void EnsureDirectoryExists()
    {
        // The null-forgiving operator holds because DatabasePath is always a combined path with a
        // folder part.
        var dir = Path.GetDirectoryName(DatabasePath)!;
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// v18.5.0 — Swaps a staged import in place of the live
    /// database file. Must be called BEFORE any SQLite connection opens the
    /// file (e.g. at the start of <see cref="InitializeDatabase"/>).
    /// </summary>
    /// <returns>True when a staged file was applied; false when none existed or the swap failed.</returns>
    public static bool ApplyStagedImport()
    {
        // No staged file means no restore is pending. Returning false here lets InitializeDatabase
        // carry on with whatever file is live.
        if (!File.Exists(StagedImportPath)) return false;

        var movedAside = false;
        try
        {
            // Both paths are read once into locals so every step below works on the same names.
            var databasePath = DatabasePath;
            var stagedPath = StagedImportPath;

            // The live file is moved aside rather than deleted, keeping one earlier copy named
            // with a .replaced suffix. Any older copy with that name is deleted first because
            // File.Move will not overwrite an existing target.
            if (File.Exists(databasePath))
            {
                var replacedPath = databasePath + ".replaced";
                if (File.Exists(replacedPath)) File.Delete(replacedPath);
                File.Move(databasePath, replacedPath);
                movedAside = true;
            }

            // A leftover WAL/SHM from the replaced database must not be replayed
            // against the imported one.
            foreach (var stale in new[] { databasePath + "-wal", databasePath + "-shm" })
                if (File.Exists(stale)) File.Delete(stale);

            // The staged file takes the live name only after the old file and its journal
            // companions are out of the way. Both files sit in the same folder, so the move is a
            // rename. A true result means the next open reads the restored data.
            File.Move(stagedPath, databasePath);
            return true;
        }
        catch
        {
            // Best effort: if the swap fails the app keeps the existing database.
            if (movedAside)
            {
                try
                {
                    var replacedPath = DatabasePath + ".replaced";
                    if (!File.Exists(DatabasePath) && File.Exists(replacedPath))
                        File.Move(replacedPath, DatabasePath);
                }
                catch
                {
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Initializes SQLitePCLRaw's bundled native library. Required
    /// because Microsoft.Data.Sqlite is a pure managed wrapper — without
    /// this call its <c>PRAGMA key</c> / <c>Password=</c> code path is
    /// silently ignored and the DB stays in plain SQLite. Called from
    /// <see cref="InitializeDatabase"/>.
    /// </summary>
    public static void EnsureBatteriesInitialized()
    {
        // Fast path: after the first successful call, every later call returns here without taking
        // the lock.
        if (_batteriesInitialized) return;
        lock (_batteriesLock)
        {
            // Second check inside the lock: a caller that waited while another thread initialised
            // must not call Init again.
            if (_batteriesInitialized) return;
            // Registers the bundled native SQLite provider with SQLitePCLRaw. It must run before
            // the first SqliteConnection opens, which InitializeDatabase guarantees by calling
            // this before Open.
            Batteries_V2.Init();
            // Set only after Init returns, so if Init throws the flag stays false and the next
            // call tries again.
            _batteriesInitialized = true;
        }
    }

    /// <summary>
    /// Builds the connection string used by every connection in the app.
    /// <para>
    /// v15.13.0 — Switched from manual <c>Data Source=...;Password=...</c> string
    /// concat to <see cref="SqliteConnectionStringBuilder"/>, which properly
    /// quotes / escapes special characters in the password. The legacy raw-
    /// string format broke for passwords containing <c>;</c> or <c>=</c>.
    /// </para>
    /// </summary>
    public static string BuildConnectionString(string password, string? dbPath = null)
    {
        // DataSource falls back to the live database when no path is given, so callers can point
        // the same password at a different file. ReadWriteCreate makes Open create a missing file,
        // which is why InitializeDatabase looks for the file before it opens a connection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath ?? DatabasePath,
            Password = password,
            Mode = SqliteOpenMode.ReadWriteCreate
        };
        // ToString emits the escaped form, so a password containing a semicolon or an equals sign
        // is quoted rather than ending its key/value pair.
        return builder.ToString();
    }

    /// <summary>
    /// Runs on each start with the database password, and every step below uses the single
    /// connection opened here, which is disposed when the method returns. An exception from any
    /// migration or script, other than the email index step that catches its own, leaves this
    /// method with the remaining steps unrun.
    /// </summary>
    public static void InitializeDatabase(string password)
    {
        // The folder comes first because SQLite can only create the file inside a folder that
        // already exists.
        EnsureDirectoryExists();
        EnsureBatteriesInitialized();

        // v18.5.0 — swap a staged import into place BEFORE any connection opens
        // the file, otherwise the restore would overwrite a live database.
        ApplyStagedImport();

        // Captured after the staged swap and before Open. A restored file therefore counts as
        // existing and goes through migrations. Open would create a missing file empty, so
        // checking after it would always report true.
        var dbExists = File.Exists(DatabasePath);

        // v15.14.0 — Use SqliteConnectionStringBuilder for proper escaping.
        using var conn = new SqliteConnection(BuildConnectionString(password));
        conn.Open();
        // SQLite keeps foreign key enforcement per connection and starts with it off, so this must
        // be repeated on every open. Several migrations switch it off and back on around table
        // rebuilds.
        Execute(conn, "PRAGMA foreign_keys = ON;");
        // WAL mode is stored in the database file itself. That is why ApplyStagedImport removes
        // the -wal and -shm companions before a swapped-in file is ever opened.
        Execute(conn, "PRAGMA journal_mode = WAL;");

        // Only a file that did not exist before Open takes the first branch; a restored or
        // established file always takes the second.
        if (!dbExists)
        {
            // A brand-new file gets the full schema script and is stamped straight at
            // CurrentSchemaVersion, so none of the numbered migrations ever run on it.
            ApplyScript(conn, "ZalsaRen.Library.Scripts.sqlite_schema.sql");
            SetSchemaVersion(conn, CurrentSchemaVersion);
        }
        else
        {
            // Migrations run before the schema script here, so the script meets tables already
            // brought to their current shape. Re-running the script on an established file only
            // succeeds if each of its statements tolerates objects that already exist.
            ApplyMigrations(conn);
            // Re-apply schema DDL so any tables added in this version
            // exist before the seeding and ensure steps below.
            ApplyScript(conn, "ZalsaRen.Library.Scripts.sqlite_schema.sql");
        }

        // Seeding comes after both branches so the tables it counts exist. On an established
        // database it finds rows and does nothing.
        SeedIfEmpty(conn);
        // The Ensure steps run on every start, fresh or established, and each is written to be
        // repeatable. They rely on INSERT OR IGNORE keyed on fixed Ids, CREATE ... IF NOT EXISTS,
        // or a column check before ALTER.
        EnsureSystemPermissions(conn);
        EnsureSystemReportDesigns(conn);
        // Licensing tables and the timetable and teaching-group columns are also created by
        // migrations 9, 19, 38, 39 and 41. Calling them here as well means they exist whichever
        // branch the database took above.
        EnsureLicensingTables(conn);
        EnsureTimetableV19Columns(conn);
        EnsureTeachingGroupTeacherColumns(conn);
        EnsureJointTimetableColumns(conn);
    }

    // =========================================================
    // Seed
    // =========================================================

    private static void SeedIfEmpty(SqliteConnection conn)
    {
        // One command object is reused for the four counts by swapping its text between
        // executions.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM roles;";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long; the null fallback
        // gives 0 if no value comes back.
        var rolesCount = (long)(cmd.ExecuteScalar() ?? 0L);
        cmd.CommandText = "SELECT COUNT(*) FROM academicyears;";
        var yearsCount = (long)(cmd.ExecuteScalar() ?? 0L);
        cmd.CommandText = "SELECT COUNT(*) FROM schools;";
        var schoolsCount = (long)(cmd.ExecuteScalar() ?? 0L);
        cmd.CommandText = "SELECT COUNT(*) FROM users;";
        var usersCount = (long)(cmd.ExecuteScalar() ?? 0L);

        // Any single row in roles, academic years, schools or users counts as an existing
        // installation. For example, counts of 0, 0, 1 and 0 still skip the seed, so a partly
        // filled database is never seeded on top of.
        if (rolesCount > 0 || yearsCount > 0 || schoolsCount > 0 || usersCount > 0) return;

        // The seed script goes through ApplyScript, so it follows the same comment-stripping and
        // semicolon-splitting rules as the schema script.
        ApplyScript(conn, "ZalsaRen.Library.Scripts.sqlite_seed.sql");
    }

    /// <summary>
    /// Idempotent: inserts the system permissions, the role-permission rows that
    /// grant them, and the submodules they gate. Safe to call on any DB that
    /// completed migrations.
    /// </summary>
    private static void EnsureSystemPermissions(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The whole batch is one command text, which Microsoft.Data.Sqlite runs statement by
        // statement. Every insert names its Id, so a row whose Id already exists is left untouched
        // even if its code or text differ; each start adds only what is missing. Role grants
        // follow a role-then-permission numbering, such as 166 for role 1 with permission 66 and
        // 266 for role 2. The last two inserts select values only when the module, submodule and
        // permission they point at exist, so a database without module 2 gains neither row.
        cmd.CommandText = @"
            INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
              (66, 'MANAGE_EXAMS',             'Manage Exams per Class',     'Registration', 'Register and configure exams for a class'),
              (67, 'MANAGE_FEES',              'Manage Fees per Class',       'Finance',      'Register and configure fees for a class'),
              (68, 'MANAGE_SERVICE_COLLECTION','Manage Service Collection',  'Finance',      'Record and manage service fee collections'),
              (69, 'VIEW_SERVICE_COLLECTION',  'View Service Collection',    'Finance',      'View service collection records'),
              (90, 'VIEW_SCHOOL_STATISTICS',   'View School Statistics',     'Dashboard',    'See the school''s figures as a whole: how many pupils, how many staff, and the enrolment charts'),
              (91, 'VIEW_DOCUMENT_REGISTER',   'View Issued Documents',      'Management',   'See which report cards, receipts and certificates the school has issued, and how often each has been checked'),
              (92, 'REVOKE_DOCUMENT',          'Withdraw a Document',        'Management',   'Withdraw an issued document so that scanning it says the school has taken it back'),
              (93, 'REQUEST_SUBJECT_TEACHING', 'Register Subjects I Teach',  'Academics',    'Tell the office which subjects you teach, and in which classes, for its approval'),
              (94, 'APPROVE_SUBJECT_TEACHING', 'Approve Subject Registrations','Academics',  'Approve what teachers say they teach, and enrol their classes into those subjects');

            -- Super Administrator (1)
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (166, 1, 66), (167, 1, 67), (168, 1, 68), (169, 1, 69);

            -- School Administrator (2)
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (266, 2, 66), (267, 2, 67), (268, 2, 68), (269, 2, 69);

            -- Accountant (4) — fees + service collection
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (419, 4, 67), (420, 4, 68), (421, 4, 69);

            -- Registrar (5) — exams + fees
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (513, 5, 66), (514, 5, 67);

            -- Data Entry Clerk (6) — view service collection
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (618, 6, 69);

            -- The school's own figures (90): the office, not the staffroom. Deliberately
            -- no row for the Teacher (3) or the Head of Department (8).
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (1901, 1, 90), (1902, 2, 90), (1904, 4, 90), (1905, 5, 90), (1909, 9, 90);

            -- Payroll for the Accountant (4). Not APPROVE_PAYROLL (89): the bursar
            -- builds the month, the administrator signs it off. A school already
            -- running gets this here, since its database is never reseeded.
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (1911, 4, 87), (1912, 4, 88);

            -- Seeing what the school has issued (91) and withdrawing one of them (92).
            --
            -- Split, and not for symmetry. Reading the register answers ""who printed this
            -- card, and when?"", which is a question about the school's own paperwork.
            -- Withdrawing is the other kind of act entirely: it makes a document a parent
            -- is already holding start reading as taken back.
            --
            -- Roles 1 and 2 only. The register sits under the settings route, so the route
            -- gate refuses anybody without that submodule anyway -- and a right in this
            -- list that the routing then refuses is worse than no right at all, because an
            -- administrator ticking it would reasonably expect it to work.
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (1921, 1, 91), (1922, 1, 92),
              (1923, 2, 91), (1924, 2, 92);

            -- Saying what you teach (93) and approving what somebody says (94).
            --
            -- Asking is given to the people who teach -- Teacher (3), Head of
            -- Department (8), Principal (9) -- and approving to the office.
            --
            -- 93 matters more than it looks. A teacher's reach over marks and
            -- enrolment is worked out from their subjectteachers rows for the year,
            -- so a teacher with none sees nothing at all and the app appears broken
            -- to them. This is how they get those rows without waiting on somebody.
            INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
              (1931, 1, 93), (1932, 1, 94),
              (1933, 2, 93), (1934, 2, 94),
              (1935, 3, 93),
              (1936, 8, 93),
              (1937, 9, 93), (1938, 9, 94);

            -- The approval page, for established databases. Without the submodule the
            -- page has no route-table entry to be gated by, and MainLayout's guard
            -- fails OPEN -- it would be served to every signed-in user.
            INSERT OR IGNORE INTO submodules
                (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive) VALUES
              (37, 5, 'ACA_SUBJECT_REQUESTS', 'Subject Registrations', 'AcademicsSubjectRequests', 'ClipboardCheck', 7, 1);

            INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId) VALUES
              (61, 37, 94);

            -- Exam setup, for established databases, and for the same reason: without
            -- the submodule the page has no route-table entry to be gated by. Its right
            -- is MANAGE_EXAMS (66), which has existed since the first seed.
            INSERT OR IGNORE INTO submodules
                (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
            SELECT 39, 2, 'REG_EXAMS', 'Exams', 'RegistrationExams', 'CalendarEdit', 6, 1
             WHERE EXISTS (SELECT 1 FROM modules WHERE Id = 2);

            INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId)
            SELECT 63, 39, 66
             WHERE EXISTS (SELECT 1 FROM submodules   WHERE Id = 39)
               AND EXISTS (SELECT 1 FROM permissions WHERE Id = 66);";
        // No transaction wraps the batch. If a statement throws, the ones before it stay applied,
        // the exception leaves InitializeDatabase, and the later Ensure steps do not run.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts platform report types and their designs on established databases.
    /// Uses INSERT OR IGNORE so it is safe to call on every startup.
    /// </summary>
    private static void EnsureSystemReportDesigns(SqliteConnection conn)
    {
        // Loads the catalog resource on each call and runs it as one multi-statement command. Its
        // inserts have been rewritten to INSERT OR IGNORE, so rows with existing keys are skipped
        // and repeated starts add nothing new.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SystemReportCatalogForSqlite();
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates the two licensing tables only when they are absent, so an existing table keeps its
    /// rows and its current columns even if they differ from the shape below. Migration 38 drops
    /// LicenseActivations first and then calls this to get that shape.
    /// </summary>
    private static void EnsureLicensingTables(SqliteConnection conn)
    {
        // The two UNIQUE pairs mean a school can bind a given user only once and hand out each
        // writer ordinal only once. Nonce is unique across all schools.
        Execute(conn, @"
            CREATE TABLE IF NOT EXISTS LicenseActivations (
                Id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                SchoolId        INTEGER NOT NULL,
                UserId          INTEGER NOT NULL,
                WriterOrdinal   INTEGER NOT NULL,
                AcademicYearId  INTEGER NOT NULL,
                KeyFingerprint  TEXT    NOT NULL,
                Nonce           TEXT    NOT NULL UNIQUE,
                IssuedAtUtc     TEXT    NOT NULL,
                ExpiresAtUtc    TEXT    NULL,
                ActivatedAtUtc  TEXT    NOT NULL,
                UNIQUE (SchoolId, UserId),
                UNIQUE (SchoolId, WriterOrdinal)
            );");

        // A separate index serves lookups by school alone.
        Execute(conn, @"CREATE INDEX IF NOT EXISTS IX_LicenseActivations_SchoolId ON LicenseActivations(SchoolId);");

        // One pending request per school and academic year; a second insert for the same pair
        // fails on the UNIQUE constraint.
        Execute(conn, @"
            CREATE TABLE IF NOT EXISTS PendingSchoolRequests (
                Id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                SchoolId        INTEGER NOT NULL,
                AcademicYearId  INTEGER NOT NULL,
                PayloadJson     TEXT    NOT NULL,
                CreatedAtUtc    TEXT    NOT NULL,
                UNIQUE (SchoolId, AcademicYearId)
            );");
    }

    /// <summary>
    /// Repeats the column additions of migration 19 on every start. Each addition is guarded by
    /// HasColumn because SQLite rejects adding a column that already exists.
    /// </summary>
    private static void EnsureTimetableV19Columns(SqliteConnection conn)
    {
        if (!HasColumn(conn, "teachinggroups", "SubjectId"))
            Execute(conn, "ALTER TABLE teachinggroups ADD COLUMN SubjectId INTEGER;");

        // ALTER TABLE ADD COLUMN accepts NOT NULL here only because a non-null default is given;
        // existing rows read 0.
        if (!HasColumn(conn, "subjectteachers", "IsMainTeacher"))
            Execute(conn, "ALTER TABLE subjectteachers ADD COLUMN IsMainTeacher INTEGER NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Same guard-then-add pattern for the two teachinggroupteachers flags. Existing rows start at
    /// 0 for both.
    /// </summary>
    private static void EnsureTeachingGroupTeacherColumns(SqliteConnection conn)
    {
        if (!HasColumn(conn, "teachinggroupteachers", "IsAutoAssigned"))
            Execute(conn, "ALTER TABLE teachinggroupteachers ADD COLUMN IsAutoAssigned INTEGER NOT NULL DEFAULT 0;");

        if (!HasColumn(conn, "teachinggroupteachers", "IsMainTeacher"))
            Execute(conn, "ALTER TABLE teachinggroupteachers ADD COLUMN IsMainTeacher INTEGER NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Each column and its index are added under one check, so the index is built on the run that
    /// adds the column; IF NOT EXISTS still stops a pre-existing index from failing the step.
    /// </summary>
    private static void EnsureJointTimetableColumns(SqliteConnection conn)
    {
        if (!HasColumn(conn, "timetables", "ClassId"))
        {
            Execute(conn, "ALTER TABLE timetables ADD COLUMN ClassId INTEGER;");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_timetables_Class ON timetables(SchoolId, ClassId);");
        }

        if (!HasColumn(conn, "timetableentries", "JointKey"))
        {
            // JointKey starts NULL on every existing entry.
            Execute(conn, "ALTER TABLE timetableentries ADD COLUMN JointKey INTEGER;");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_timetableentries_Joint ON timetableentries(SchoolId, JointKey);");
        }
    }

    // =========================================================
    // Migrations
    // =========================================================

    private static void ApplyMigrations(SqliteConnection conn)
    {
        // Read once, so every block below compares against this starting value and not against
        // what earlier blocks recorded. The textual order of the blocks is therefore their
        // execution order, and the blocks for 79, 77, 76, 75 and 11 run in that order after 78.
        // Recording still works because GetSchemaVersion takes the maximum. A database at 10
        // records 12 through 74, then 78, 79, 77, 76, 75 and 11, and reads back 79.
        var currentVersion = GetSchemaVersion(conn);

        if (currentVersion < 2)
        {
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = "PRAGMA table_info(studentregistration);";
            var hasColumn = false;
            using (var r = checkCmd.ExecuteReader())
                while (r.Read())
                    if (string.Equals(r["name"]?.ToString(), "PreviousClassId", StringComparison.OrdinalIgnoreCase))
                    {
                        hasColumn = true;
                        break;
                    }

            // The new column is nullable with ON DELETE SET NULL, so every existing registration
            // starts with no previous class.
            if (!hasColumn)
                Execute(conn, "ALTER TABLE studentregistration ADD COLUMN PreviousClassId INTEGER REFERENCES classes(Id) ON DELETE SET NULL;");

            // Each block records its own number as soon as it finishes, so a failure in a later
            // block leaves this one counted as done.
            SetSchemaVersion(conn, 2);
        }

        if (currentVersion < 3)
        {
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = "PRAGMA table_info(students);";
            var hasFullNames = false;
            using (var r = checkCmd.ExecuteReader())
                while (r.Read())
                    if (string.Equals(r["name"]?.ToString(), "FullNames", StringComparison.OrdinalIgnoreCase))
                    {
                        hasFullNames = true;
                        break;
                    }

            // Drops FullNames only when present. SQLite refuses DROP COLUMN when the column is
            // used by an index or a constraint, and the exception then ends initialisation.
            if (hasFullNames)
                Execute(conn, "ALTER TABLE students DROP COLUMN FullNames;");

            SetSchemaVersion(conn, 3);
        }

        // Migration 4 creates parents only if it is missing. An existing table keeps its shape,
        // which is why ParentType is checked separately below.
        if (currentVersion < 4)
        {
            // Create the parents table (was previously missing from both DDL and migrations).
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS parents (
                    Id         INTEGER NOT NULL PRIMARY KEY,
                    SchoolId   INTEGER NOT NULL REFERENCES schools(Id)   ON DELETE CASCADE,
                    UserId     INTEGER          REFERENCES users(Id)     ON DELETE SET NULL,
                    StudentId  INTEGER NOT NULL REFERENCES students(Id)  ON DELETE CASCADE,
                    ParentType TEXT    NOT NULL DEFAULT 'Guardian'
                                       CHECK(ParentType IN ('Father','Mother','Guardian')),
                    IsApproved INTEGER NOT NULL DEFAULT 0,
                    UNIQUE(SchoolId, UserId, StudentId)
                );");
            // IF NOT EXISTS on both indexes lets a repeated run pass over them.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_parents_SchoolId   ON parents(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_parents_StudentId  ON parents(StudentId);");

            // Covers a parents table that existed without ParentType, since the CREATE TABLE IF
            // NOT EXISTS above did nothing to it. The added column gives existing rows 'Guardian'.
            using var pcCmd = conn.CreateCommand();
            pcCmd.CommandText = "PRAGMA table_info(parents);";
            var hasParentType = false;
            using (var r = pcCmd.ExecuteReader())
                while (r.Read())
                    if (string.Equals(r["name"]?.ToString(), "ParentType", StringComparison.OrdinalIgnoreCase))
                    { hasParentType = true; break; }

            if (!hasParentType)
                Execute(conn, "ALTER TABLE parents ADD COLUMN ParentType TEXT NOT NULL DEFAULT 'Guardian';");

            SetSchemaVersion(conn, 4);
        }

        if (currentVersion < 5)
        {
            // Rename schema v4 finance permissions → v5 naming and update submodule pages.
            using var cmd = conn.CreateCommand();
            // Migration 5 works on fixed row Ids: permissions 14 and 15, and submodules 6, 7 and
            // 8. An UPDATE whose Id is missing changes nothing. Submodule 26 is then gated by
            // permissions 68 and 69 through submodulepermissions rows 43 and 44.
            cmd.CommandText = @"
                -- Rename permission codes to reflect the new module names
                UPDATE permissions SET PermissionCode = 'MANAGE_FEE_COLLECTION',
                    PermissionName = 'Manage Fee Collection',
                    Description    = 'Record and manage fee collections'
                WHERE Id = 14;

                UPDATE permissions SET PermissionCode = 'VIEW_FEE_COLLECTION',
                    PermissionName = 'View Fee Collection',
                    Description    = 'View fee collection records'
                WHERE Id = 15;

                -- Rename and reorder Finance submodules
                UPDATE submodules SET
                    SubmoduleCode = 'FIN_FEE_COLLECTION',
                    SubmoduleName = 'Fee Collection',
                    PageName      = 'FinanceFeeCollection',
                    SortOrder     = 1
                WHERE Id = 6;

                UPDATE submodules SET SortOrder = 3 WHERE Id = 7;

                UPDATE submodules SET
                    SubmoduleName = 'Account Management',
                    SortOrder     = 4
                WHERE Id = 8;

                -- Add Service Collection submodule
                INSERT OR IGNORE INTO submodules
                    (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
                VALUES
                    (26, 3, 'FIN_SVC_COLLECTION', 'Service Collection',
                     'FinanceServiceCollection', 'HandshakeOutline', 2, 1);

                -- Submodule permission gates for Service Collection
                INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId) VALUES
                    (43, 26, 68), (44, 26, 69);";
            // All statements share one command text; they run in order, and each commits on its
            // own.
            cmd.ExecuteNonQuery();
            SetSchemaVersion(conn, 5);
        }

        if (currentVersion < 6)
        {
            {
                using var checkCmd = conn.CreateCommand();
                checkCmd.CommandText = "PRAGMA table_info(examinations);";
                var hasExamCode = false;
                using (var r = checkCmd.ExecuteReader())
                    while (r.Read())
                        if (string.Equals(r["name"]?.ToString(), "ExamCode", StringComparison.OrdinalIgnoreCase))
                        {
                            hasExamCode = true;
                            break;
                        }

                // The fill below runs only together with the ALTER, so codes edited later are
                // never recomputed by a repeated run.
                if (!hasExamCode)
                {
                    Execute(conn,
                        "ALTER TABLE examinations ADD COLUMN ExamCode TEXT NOT NULL DEFAULT '';");
                    // The code is the first three characters of the name with spaces removed,
                    // upper-cased: 'First Sequence' becomes 'FirstSequence', then 'Fir', then
                    // 'FIR'. A name shorter than three letters gives a shorter code, and two names
                    // that start alike give the same code.
                    Execute(conn,
                        "UPDATE examinations SET ExamCode = UPPER(SUBSTR(REPLACE(ExamName,' ',''),1,3)) WHERE ExamCode = '';");
                }

                SetSchemaVersion(conn, 6);
            }
        }

        // Migration 7 builds the report tables. Here reporttypes.Size is limited by a CHECK to
        // three page sizes; migration 24 rebuilds the table without it.
        if (currentVersion < 7)
        {
            // v7: Report designer — tables for report types, designs, per-school prefs and style overrides.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS reporttypes (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    Code TEXT NOT NULL UNIQUE,
                    Name TEXT NOT NULL,
                    Description TEXT NOT NULL DEFAULT '',
                    Size TEXT NOT NULL CHECK(Size IN ('A4Portrait','A4Landscape','A5Portrait')),
                    DataSourceName TEXT NOT NULL,
                    IsSystem INTEGER NOT NULL DEFAULT 1
                );");

            // A design belongs to one report type and its Code is unique only within that type, so
            // every type can have its own 'Default'. With foreign keys on, deleting a type deletes
            // its designs.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS reportdesigns (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    ReportTypeId INTEGER NOT NULL REFERENCES reporttypes(Id) ON DELETE CASCADE,
                    Code TEXT NOT NULL,
                    Name TEXT NOT NULL,
                    Description TEXT NOT NULL DEFAULT '',
                    FrxFile TEXT NOT NULL,
                    IsDefault INTEGER NOT NULL DEFAULT 0,
                    IsSystem INTEGER NOT NULL DEFAULT 1,
                    UNIQUE(ReportTypeId, Code)
                );");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_reportdesigns_ReportTypeId ON reportdesigns(ReportTypeId);");

            // At most one chosen design per school and report type, enforced by the UNIQUE pair.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS reportpreferences (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    ReportTypeId INTEGER NOT NULL REFERENCES reporttypes(Id) ON DELETE CASCADE,
                    DesignId INTEGER NOT NULL REFERENCES reportdesigns(Id) ON DELETE CASCADE,
                    UNIQUE(SchoolId, ReportTypeId)
                );");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_reportpreferences_SchoolId ON reportpreferences(SchoolId);");

            // This table is extended by migration 8 and dropped, together with its index, by
            // migration 60.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS reportstyleoverrides (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    DesignId INTEGER NOT NULL REFERENCES reportdesigns(Id) ON DELETE CASCADE,
                    ElementName TEXT NOT NULL,
                    FontFamily TEXT,
                    FontSize REAL,
                    FontBold INTEGER,
                    FontItalic INTEGER,
                    FontUnderline INTEGER,
                    ForegroundArgb TEXT,
                    BackgroundArgb TEXT,
                    Width REAL,
                    Height REAL,
                    UNIQUE(SchoolId, DesignId, ElementName)
                );");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_reportstyleoverrides_SchoolId ON reportstyleoverrides(SchoolId);");

            // Type Ids 1 to 4 are fixed because the design rows below and later migrations refer
            // to them by number.
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (1, 'ClassStudentList', 'Class Student List', 'Roster of students enrolled in a class.',     'A4Portrait', 'Students',      1),
                  (2, 'ClassSubjectList', 'Class Subject List', 'Subjects and teachers assigned to a class.',  'A4Portrait', 'Subjects',      1),
                  (3, 'Marksheet',        'Marksheet',          'Per-class marksheet for an exam sequence.',   'A5Portrait', 'MarksheetRows', 1),
                  (4, 'FeeReceipt',       'Fee Receipt',        'Cash receipt issued after a fee collection.', 'A5Portrait', 'ReceiptLines',  1);");

            // Each of these four designs has IsDefault 1; every Classic and Modern design added
            // later carries 0.
            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (1, 1, 'Default', 'Default', 'Built-in design with logo header and bordered table.', 'ClassStudentList/ClassStudentList.Default.smrt.json', 1, 1),
                  (2, 2, 'Default', 'Default', 'Built-in design with logo header and bordered table.', 'ClassSubjectList/ClassSubjectList.Default.smrt.json', 1, 1),
                  (3, 3, 'Default', 'Default', 'Built-in design with logo header and bordered table.', 'Marksheet/Marksheet.Default.smrt.json',        1, 1),
                  (4, 4, 'Default', 'Default', 'Built-in receipt with logo header and totals block.',  'FeeReceipt/FeeReceipt.Default.smrt.json',       1, 1);");

            SetSchemaVersion(conn, 7);
        }

        if (currentVersion < 8)
        {
            // v8: layout-tab fields on existing style overrides + Classic/Modern design seeds.
            {
                // Each entry is a full column definition. Its name is the text before the first
                // space, so 'BorderColorArgb TEXT' is checked as 'BorderColorArgb'.
                var newColumns = new[]
                {
                    "HorzAlign TEXT", "VertAlign TEXT",
                    "PaddingLeft REAL", "PaddingTop REAL", "PaddingRight REAL", "PaddingBottom REAL",
                    "BorderColorArgb TEXT", "BorderWidth REAL", "BorderLines TEXT",
                    "WordWrap INTEGER", "IsVisible INTEGER", "TextFormat TEXT",
                    "RotationDegrees REAL"
                };
                // Case-insensitive, like SQLite column names, so an existing 'wordwrap' counts as
                // 'WordWrap'.
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var pcCmd = conn.CreateCommand())
                {
                    pcCmd.CommandText = "PRAGMA table_info(reportstyleoverrides);";
                    using var r = pcCmd.ExecuteReader();
                    while (r.Read())
                    {
                        var n = r["name"]?.ToString();
                        if (!string.IsNullOrEmpty(n)) existing.Add(n!);
                    }
                }
                // Columns are added one at a time and only when absent, so a table that already
                // has some of them gets only the rest.
                foreach (var col in newColumns)
                {
                    var colName = col.Split(' ')[0];
                    if (!existing.Contains(colName))
                        Execute(conn, "ALTER TABLE reportstyleoverrides ADD COLUMN " + col + ";");
                }

                // Design Ids 5 to 12 continue from migration 7, giving types 1 to 4 a Classic and
                // a Modern design each, neither of them default.
                Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (5,  1, 'Classic', 'Classic', 'Traditional serif look with ruled tables and centred header.', 'ClassStudentList/ClassStudentList.Classic.smrt.json', 0, 1),
                  (6,  2, 'Classic', 'Classic', 'Traditional serif look with ruled tables and centred header.', 'ClassSubjectList/ClassSubjectList.Classic.smrt.json', 0, 1),
                  (7,  3, 'Classic', 'Classic', 'Traditional serif look with ruled tables and centred header.', 'Marksheet/Marksheet.Classic.smrt.json',        0, 1),
                  (8,  4, 'Classic', 'Classic', 'Traditional serif receipt with ruled borders.',                'FeeReceipt/FeeReceipt.Classic.smrt.json',       0, 1),
                  (9,  1, 'Modern',  'Modern',  'Clean sans-serif layout with accent band and zebra rows.',     'ClassStudentList/ClassStudentList.Modern.smrt.json',  0, 1),
                  (10, 2, 'Modern',  'Modern',  'Clean sans-serif layout with accent band and zebra rows.',     'ClassSubjectList/ClassSubjectList.Modern.smrt.json',  0, 1),
                  (11, 3, 'Modern',  'Modern',  'Clean sans-serif layout with accent band and zebra rows.',     'Marksheet/Marksheet.Modern.smrt.json',         0, 1),
                  (12, 4, 'Modern',  'Modern',  'Clean sans-serif receipt with accent block and minimal lines.','FeeReceipt/FeeReceipt.Modern.smrt.json',        0, 1);");
            }

            SetSchemaVersion(conn, 8);
        }

        // Migration 9 delegates to EnsureLicensingTables, which InitializeDatabase also calls on
        // every start.
        if (currentVersion < 9)
        {
            // v9: licensing tables for multi-user per-school writer binding.
            EnsureLicensingTables(conn);

            SetSchemaVersion(conn, 9);
        }

        // Report type 5 and its designs 13 to 15 go in as one command; only the Default design
        // carries IsDefault 1.
        if (currentVersion < 10)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (5, 'FeeControl', 'Fee Control', 'School fee liabilities and payment progress per student.', 'A4Landscape', 'FeeRows', 1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (13, 5, 'Default', 'Default', 'Clean blue header layout.',     'FeeControl/FeeControl.Default.smrt.json', 1, 1),
                  (14, 5, 'Classic', 'Classic', 'Navy and cream classic layout.','FeeControl/FeeControl.Classic.smrt.json', 0, 1),
                  (15, 5, 'Modern',  'Modern',  'Bold modern layout.',           'FeeControl/FeeControl.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 10);
        }

        // This block is gated at 12 and records 12. The step numbered 11 is the last block in this
        // method, so on a database below 11 it runs after everything else.
        if (currentVersion < 12)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (6, 'ReportCard', 'Report Card', 'Printable academic report card per student per session.', 'A4Portrait', 'ReportCardSubjects', 1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (16, 6, 'Default', 'Default', 'Bilingual header, dark navy accents matching the school standard.', 'ReportCard/ReportCard.Default.smrt.json', 1, 1),
                  (17, 6, 'Classic', 'Classic', 'Traditional serif ruled-table layout.',                             'ReportCard/ReportCard.Classic.smrt.json', 0, 1),
                  (18, 6, 'Modern',  'Modern',  'Bold accent-band style with minimal borders.',                      'ReportCard/ReportCard.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 12);
        }

        // Report type 7 and designs 19 to 21 follow the same pattern of one default and two
        // alternatives.
        if (currentVersion < 13)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (7, 'Broadsheet', 'Broadsheet', 'Class performance broadsheet with marks, statistics and subject pass rates.', 'A4Landscape', 'BroadsheetRows', 1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (19, 7, 'Default', 'Default', 'Bilingual header, steelblue accents.',   'Broadsheet/Broadsheet.Default.smrt.json', 1, 1),
                  (20, 7, 'Classic', 'Classic', 'Traditional serif ruled-table layout.',  'Broadsheet/Broadsheet.Classic.smrt.json', 0, 1),
                  (21, 7, 'Modern',  'Modern',  'Bold accent-band minimal-border style.', 'Broadsheet/Broadsheet.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 13);
        }

        // Ids 22 to 24 are the defaults for types 8, 9 and 10. Then 25 to 27 are Classic and 28 to
        // 30 Modern, in the same type order.
        if (currentVersion < 14)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (8,  'IncomeStatement',            'Income Statement',              'Income transactions for the selected period.',     'A4Portrait', 'IncomeRows',      1),
                  (9,  'ExpenditureStatement',       'Expenditure Statement',         'Expense transactions for the selected period.',    'A4Portrait', 'ExpenditureRows', 1),
                  (10, 'IncomeExpenditureStatement', 'Income & Expenditure Statement','Combined income and expenditure for the period.',  'A4Portrait', 'StatementRows',   1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (22, 8,  'Default', 'Default', 'Clean blue header layout with running balance.',     'IncomeStatement/IncomeStatement.Default.smrt.json',            1, 1),
                  (23, 9,  'Default', 'Default', 'Clean blue header layout with running balance.',     'ExpenditureStatement/ExpenditureStatement.Default.smrt.json',       1, 1),
                  (24, 10, 'Default', 'Default', 'Split income/expense columns with net balance row.', 'IncomeExpenditureStatement/IncomeExpenditureStatement.Default.smrt.json', 1, 1),
                  (25, 8,  'Classic', 'Classic', 'Navy and cream traditional layout.',                 'IncomeStatement/IncomeStatement.Classic.smrt.json',            0, 1),
                  (26, 9,  'Classic', 'Classic', 'Navy and cream traditional layout.',                 'ExpenditureStatement/ExpenditureStatement.Classic.smrt.json',       0, 1),
                  (27, 10, 'Classic', 'Classic', 'Navy and cream traditional layout.',                 'IncomeExpenditureStatement/IncomeExpenditureStatement.Classic.smrt.json', 0, 1),
                  (28, 8,  'Modern',  'Modern',  'Bold DarkSlateGray layout with minimal borders.',    'IncomeStatement/IncomeStatement.Modern.smrt.json',             0, 1),
                  (29, 9,  'Modern',  'Modern',  'Bold DarkSlateGray layout with minimal borders.',    'ExpenditureStatement/ExpenditureStatement.Modern.smrt.json',        0, 1),
                  (30, 10, 'Modern',  'Modern',  'Bold DarkSlateGray layout with minimal borders.',    'IncomeExpenditureStatement/IncomeExpenditureStatement.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 14);
        }

        // SQLite evaluates the Id expressions, giving 179 for role 1 and 279 for role 2 with
        // permission 79. The Accountant and Registrar take Ids 422 and 515 in their own ranges.
        if (currentVersion < 15)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (79, 'MANAGE_CLASS_SERVICES', 'Manage Services per Class', 'Finance', 'Register and configure services for a class');

                -- Super Admin (1) and School Admin (2) get it automatically via the wildcard grants below;
                -- explicitly grant it to Accountant (4) and Registrar (5) as well.
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (100 + 79, 1, 79),
                  (200 + 79, 2, 79),
                  (422, 4, 79),
                  (515, 5, 79);");
            SetSchemaVersion(conn, 15);
        }

        // The summary report is landscape A4 and the request letter is A5 portrait; designs 31 and
        // 32 are their defaults.
        if (currentVersion < 16)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (11, 'FeeSummary', 'Summarized Fee Report', 'Per-fee breakdown per student grouped by class.', 'A4Landscape', 'SummaryRows', 1),
                  (12, 'FeeRequest', 'Fee Request Letter',    'Outstanding fee request letter per student.',     'A5Portrait',  'RequestRows', 1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (31, 11, 'Default', 'Default', 'Clean layout with dynamic fee columns.', 'FeeSummary/FeeSummary.Default.smrt.json', 1, 1),
                  (32, 12, 'Default', 'Default', 'Standard request letter layout.',        'FeeRequest/FeeRequest.Default.smrt.json', 1, 1);");
            SetSchemaVersion(conn, 16);
        }

        // Classic and Modern designs for types 11 and 12 arrive one step after their defaults, as
        // Ids 33 to 36.
        if (currentVersion < 17)
        {
            Execute(conn, @"
            INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
              (33, 11, 'Classic', 'Classic', 'Traditional Navy/Cream style with full borders.',       'FeeSummary/FeeSummary.Classic.smrt.json', 0, 1),
              (34, 11, 'Modern',  'Modern',  'Clean Material Blue style with minimal borders.',       'FeeSummary/FeeSummary.Modern.smrt.json',  0, 1),
              (35, 12, 'Classic', 'Classic', 'Traditional Navy/Cream request letter style.',          'FeeRequest/FeeRequest.Classic.smrt.json', 0, 1),
              (36, 12, 'Modern',  'Modern',  'Clean Material Blue request letter with minimal style.','FeeRequest/FeeRequest.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 17);
        }

        // Migration 18 adds WeeklyLoad to teaching groups when it is missing, then creates the
        // table linking groups to teachers.
        if (currentVersion < 18)
        {
            {
                var colNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var pcCmd = conn.CreateCommand())
                {
                    pcCmd.CommandText = "PRAGMA table_info(teachinggroups);";
                    using var r = pcCmd.ExecuteReader();
                    while (r.Read())
                    {
                        var n = r["name"]?.ToString();
                        if (!string.IsNullOrEmpty(n)) colNames.Add(n!);
                    }
                }

                if (!colNames.Contains("WeeklyLoad"))
                    Execute(conn, "ALTER TABLE teachinggroups ADD COLUMN WeeklyLoad INTEGER;");
            }

            // The UNIQUE pair stops a teacher being attached to the same group twice. RowVersion
            // starts at 1, and both timestamps default to SQLite's current UTC time text.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS teachinggroupteachers (
                    Id              INTEGER NOT NULL PRIMARY KEY,
                    SchoolId        INTEGER NOT NULL REFERENCES schools(Id)         ON DELETE CASCADE,
                    TeachingGroupId INTEGER NOT NULL REFERENCES teachinggroups(Id)  ON DELETE CASCADE,
                    TeacherId       INTEGER NOT NULL REFERENCES employees(Id)       ON DELETE CASCADE,
                    SortOrder       INTEGER NOT NULL DEFAULT 0,
                    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
                    DeletedAt       TEXT,
                    RowVersion      INTEGER NOT NULL DEFAULT 1,
                    UNIQUE(TeachingGroupId, TeacherId)
                );");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_teachinggroupteachers_SchoolId ON teachinggroupteachers(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_teachinggroupteachers_TeacherId ON teachinggroupteachers(TeacherId);");

            SetSchemaVersion(conn, 18);
        }

        // Migration 19 adds SubjectId to teachinggroups, drops it from timetableentries when
        // present, and adds the main-teacher flag to subjectteachers. The two additions also run
        // on every start through EnsureTimetableV19Columns.
        if (currentVersion < 19)
        {
            if (!HasColumn(conn, "teachinggroups", "SubjectId"))
                Execute(conn, "ALTER TABLE teachinggroups ADD COLUMN SubjectId INTEGER;");

            if (HasColumn(conn, "timetableentries", "SubjectId"))
                Execute(conn, "ALTER TABLE timetableentries DROP COLUMN SubjectId;");

            if (!HasColumn(conn, "subjectteachers", "IsMainTeacher"))
                Execute(conn, "ALTER TABLE subjectteachers ADD COLUMN IsMainTeacher INTEGER NOT NULL DEFAULT 0;");

            SetSchemaVersion(conn, 19);
        }

        // Page names are set by SubmoduleCode. Then the Management module (Id 7) and its
        // submodules 17 to 20 are inserted only where those Ids are free; an existing row keeps
        // what it already has.
        if (currentVersion < 20)
        {
            // Fix Management submodule PageNames and ensure Management module exists.
            Execute(conn, @"
                -- Fix: Ensure Management submodules have correct PageNames
                UPDATE submodules SET PageName = 'ManagementUsers'     WHERE SubmoduleCode = 'MAN_USERS';
                UPDATE submodules SET PageName = 'ManagementStudents'  WHERE SubmoduleCode = 'MAN_STUDENTS';
                UPDATE submodules SET PageName = 'ManagementEmployees' WHERE SubmoduleCode = 'MAN_EMPLOYEES';
                UPDATE submodules SET PageName = 'ManagementSettings'  WHERE SubmoduleCode = 'MAN_SETTINGS';

                -- Ensure Management module and submodules exist (for databases created before these were added)
                INSERT OR IGNORE INTO modules (Id, ModuleCode, ModuleName, IconKind, SortOrder, IsActive)
                VALUES (7, 'MANAGEMENT', 'Management', 'Cog', 7, 1);

                INSERT OR IGNORE INTO submodules (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
                VALUES 
                    (17, 7, 'MAN_USERS',     'User Management',     'ManagementUsers',     'Account',       1, 1),
                    (18, 7, 'MAN_STUDENTS',  'Student Management',  'ManagementStudents',  'AccountSchool', 2, 1),
                    (19, 7, 'MAN_EMPLOYEES', 'Employee Management', 'ManagementEmployees', 'AccountTie',    3, 1),
                    (20, 7, 'MAN_SETTINGS',  'Settings',            'ManagementSettings',  'CogOutline',    4, 1);");
            SetSchemaVersion(conn, 20);
        }

        // General timetable type 13 gets only a Default design, Id 37.
        if (currentVersion < 21)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (13, 'GeneralTimetable', 'General Timetable', 'School-wide timetable listing all scheduled sessions grouped by day.', 'A4Landscape', 'TimetableRows', 1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (37, 13, 'Default', 'Default', 'SteelBlue header, day-grouped rows, A4 landscape.', 'GeneralTimetable/GeneralTimetable.Default.smrt.json', 1, 1);");
            SetSchemaVersion(conn, 21);
        }

        // Type 14 and its Default, Id 38; its Classic and Modern designs come in migration 28 as
        // 58 and 59.
        if (currentVersion < 22)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (14, 'StudentAttendance', 'School Attendance Letter',
                   'Formal attestation certifying a student attends the school with good conduct. Includes parent details.',
                   'A4Portrait', 'AttendanceLetterData', 1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (38, 14, 'Default', 'Default',
                   'Formal letterhead, certification paragraph, parent block, and signature section.',
                   'StudentAttendance/StudentAttendance.Default.smrt.json', 1, 1);");
            SetSchemaVersion(conn, 22);
        }

        // Staff types 15 and 16 share the DataSourceName 'Staff'. Designs 39 to 44 give each a
        // Default, a Classic and a Modern design.
        if (currentVersion < 23)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (15, 'StaffList',    'Staff List',    'All employees grouped by department with grade, employment type and recruitment date.', 'A4Portrait', 'Staff', 1),
                  (16, 'StaffDetails', 'Staff Details', 'One page per employee with photo, personal details and list of subjects taught.',       'A4Portrait', 'Staff', 1);

                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (39, 15, 'Default', 'Default', 'SteelBlue department banners, alternating row shading.',      'StaffList/StaffList.Default.smrt.json',    1, 1),
                  (40, 15, 'Classic', 'Classic', 'Cambria/Times New Roman serif layout with Gainsboro headers.','StaffList/StaffList.Classic.smrt.json',    0, 1),
                  (41, 15, 'Modern',  'Modern',  'Segoe UI flat layout with #0078D4 accents.',                  'StaffList/StaffList.Modern.smrt.json',     0, 1),
                  (42, 16, 'Default', 'Default', 'SteelBlue letterhead, photo panel, subject table per employee.','StaffDetails/StaffDetails.Default.smrt.json', 1, 1),
                  (43, 16, 'Classic', 'Classic', 'Cambria/Times New Roman serif layout with Gainsboro headers.', 'StaffDetails/StaffDetails.Classic.smrt.json', 0, 1),
                  (44, 16, 'Modern',  'Modern',  'Segoe UI flat layout with #0078D4 accents.',                   'StaffDetails/StaffDetails.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 23);
        }

        // Migration 24 swaps reporttypes for a copy without the Size CHECK, so the custom card
        // sizes inserted below are accepted. Foreign keys go off first because, with them on, DROP
        // TABLE deletes every row and cascades that delete to reportdesigns and reportpreferences.
        if (currentVersion < 24)
        {
            Execute(conn, "PRAGMA foreign_keys = OFF;");
            Execute(conn, @"
                CREATE TABLE reporttypes_v24 (
                    Id             INTEGER NOT NULL PRIMARY KEY,
                    Code           TEXT    NOT NULL UNIQUE,
                    Name           TEXT    NOT NULL,
                    Description    TEXT    NOT NULL DEFAULT '',
                    Size           TEXT    NOT NULL,
                    DataSourceName TEXT    NOT NULL,
                    IsSystem       INTEGER NOT NULL DEFAULT 1
                );");
            // SELECT * copies by position, so this relies on the new table listing the same seven
            // columns in the same order as the old one.
            Execute(conn, "INSERT INTO reporttypes_v24 SELECT * FROM reporttypes;");
            Execute(conn, "DROP TABLE reporttypes;");
            // Other tables name reporttypes in their REFERENCES clauses, so once the copy carries
            // that name their links point at it.
            Execute(conn, "ALTER TABLE reporttypes_v24 RENAME TO reporttypes;");
            // Foreign keys come back on before the inserts, so the new design rows are checked
            // against the rebuilt table.
            Execute(conn, "PRAGMA foreign_keys = ON;");

            // 'Custom56x86' and 'Custom86x56' are the sizes the old CHECK would have refused.
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (17, 'AdmissionLetter', 'Admission Letter',
                   'Formal admission letter certifying a student has been admitted into the school for a given class and option.',
                   'A4Portrait', 'AdmissionLetterData', 1),
                  (18, 'StudentFormB', 'Student Form B',
                   'Lists all courses enrolled by a student grouped by term session, with coefficient and assigned teacher.',
                   'A4Portrait', 'FormBData', 1),
                  (19, 'AccessCard', 'Access Card',
                   'Small portrait card (56x86mm) showing student photo, name, class and student code for gate or access control use.',
                   'Custom56x86', 'AccessCardData', 1),
                  (20, 'StudentIdCard', 'Student ID Card',
                   'Landscape credit-card format (86x56mm) with left coloured panel (logo + label) and right detail panel (photo + identity fields).',
                   'Custom86x56', 'IdCardData', 1);");

            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (45, 17, 'Default', 'Default',
                   'Bilingual letterhead, student profile card, admission paragraph, parent block, and signature section.',
                   'AdmissionLetter/AdmissionLetter.Default.smrt.json', 1, 1),
                  (46, 18, 'Default', 'Default',
                   'SteelBlue session headers, tabular course list with coefficient and teacher per term.',
                   'StudentFormB/StudentFormB.Default.smrt.json', 1, 1),
                  (47, 19, 'Default', 'Default',
                   'SteelBlue header and footer, centred photo, name, class and student code.',
                   'AccessCard/AccessCard.Default.smrt.json', 1, 1),
                  (48, 20, 'Default', 'Default',
                   'Deep indigo left panel with logo, white right panel with photo, name, class, DOB and signature line.',
                   'StudentIdCard/StudentIdCard.Default.smrt.json', 1, 1);");

            SetSchemaVersion(conn, 24);
        }

        // Migration 25 creates the payroll tables in dependency order. Grades and components come
        // first, then the profiles and overrides that point at them, then periods, entries, and
        // the lines that point at entries. Money columns such as BaseSalary and NetSalary are
        // INTEGER.
        if (currentVersion < 25)
        {
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS payrollgrades (
                    Id         INTEGER NOT NULL PRIMARY KEY,
                    SchoolId   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                    GradeCode  TEXT    NOT NULL,
                    GradeName  TEXT    NOT NULL,
                    BaseSalary INTEGER NOT NULL DEFAULT 0,
                    IsActive   INTEGER NOT NULL DEFAULT 1
                );");
            // Grade codes are unique per school through this index rather than a table constraint;
            // component codes get the same treatment below.
            Execute(conn, "CREATE UNIQUE INDEX IF NOT EXISTS UX_payrollgrades_SchoolCode ON payrollgrades(SchoolId, GradeCode);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payrollgrades_SchoolId ON payrollgrades(SchoolId);");

            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS paycomponents (
                    Id                INTEGER NOT NULL PRIMARY KEY,
                    SchoolId          INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                    ComponentCode     TEXT    NOT NULL,
                    ComponentName     TEXT    NOT NULL,
                    ComponentType     TEXT    NOT NULL DEFAULT 'Earning'
                        CHECK(ComponentType IN ('Earning','Deduction')),
                    CalculationMethod TEXT    NOT NULL DEFAULT 'Fixed'
                        CHECK(CalculationMethod IN ('Fixed','PercentOfBase','PercentOfGross')),
                    DefaultValue      REAL    NOT NULL DEFAULT 0,
                    IsTaxable         INTEGER NOT NULL DEFAULT 0,
                    IsActive          INTEGER NOT NULL DEFAULT 1,
                    SortOrder         INTEGER NOT NULL DEFAULT 0
                );");
            Execute(conn, "CREATE UNIQUE INDEX IF NOT EXISTS UX_paycomponents_SchoolCode ON paycomponents(SchoolId, ComponentCode);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_paycomponents_SchoolId ON paycomponents(SchoolId);");

            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS employeepayprofile (
                    Id                INTEGER NOT NULL PRIMARY KEY,
                    SchoolId          INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE  ON UPDATE CASCADE,
                    EmployeeId        INTEGER NOT NULL REFERENCES employees(Id)     ON DELETE CASCADE  ON UPDATE CASCADE,
                    GradeId           INTEGER          REFERENCES payrollgrades(Id) ON DELETE SET NULL ON UPDATE CASCADE,
                    CustomBaseSalary  INTEGER,
                    BankName          TEXT,
                    BankAccountNumber TEXT,
                    EffectiveFrom     TEXT    NOT NULL,
                    IsActive          INTEGER NOT NULL DEFAULT 1
                );");
            // One pay profile per employee per school.
            Execute(conn, "CREATE UNIQUE INDEX IF NOT EXISTS UX_employeepayprofile_SchoolEmp ON employeepayprofile(SchoolId, EmployeeId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_employeepayprofile_SchoolId ON employeepayprofile(SchoolId);");

            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS employeecomponentoverrides (
                    Id            INTEGER NOT NULL PRIMARY KEY,
                    SchoolId      INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE ON UPDATE CASCADE,
                    EmployeeId    INTEGER NOT NULL REFERENCES employees(Id)     ON DELETE CASCADE ON UPDATE CASCADE,
                    ComponentId   INTEGER NOT NULL REFERENCES paycomponents(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                    OverrideValue REAL,
                    IsEnabled     INTEGER NOT NULL DEFAULT 1
                );");
            Execute(conn, "CREATE UNIQUE INDEX IF NOT EXISTS UX_empcompoverride_EmpComp ON employeecomponentoverrides(SchoolId, EmployeeId, ComponentId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_empcompoverride_SchoolId ON employeecomponentoverrides(SchoolId);");

            // PeriodMonth must be between 1 and 12, and Status is limited to the four values named
            // in its CHECK.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS payrollperiods (
                    Id          INTEGER NOT NULL PRIMARY KEY,
                    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                    PeriodYear  INTEGER NOT NULL,
                    PeriodMonth INTEGER NOT NULL CHECK(PeriodMonth BETWEEN 1 AND 12),
                    PeriodName  TEXT    NOT NULL,
                    StartDate   TEXT    NOT NULL,
                    EndDate     TEXT    NOT NULL,
                    Status      TEXT    NOT NULL DEFAULT 'Draft'
                        CHECK(Status IN ('Draft','Approved','Paid','Archived')),
                    ApprovedBy  INTEGER REFERENCES users(Id) ON DELETE SET NULL ON UPDATE CASCADE,
                    ApprovedAt  TEXT,
                    Notes       TEXT,
                    CreatedAt   TEXT    NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt   TEXT    NOT NULL DEFAULT (datetime('now'))
                );");
            // One payroll period per school, year and month; a second row for the same year and
            // month is rejected.
            Execute(conn, "CREATE UNIQUE INDEX IF NOT EXISTS UX_payrollperiods_SchoolYearMonth ON payrollperiods(SchoolId, PeriodYear, PeriodMonth);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payrollperiods_SchoolId ON payrollperiods(SchoolId);");

            // With foreign keys on, deleting a period cascades to its entries and, through
            // PayrollEntryId, to their lines. Deleting a grade only clears GradeId.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS payrollentries (
                    Id               INTEGER NOT NULL PRIMARY KEY,
                    SchoolId         INTEGER NOT NULL REFERENCES schools(Id)        ON DELETE CASCADE  ON UPDATE CASCADE,
                    PayrollPeriodId  INTEGER NOT NULL REFERENCES payrollperiods(Id) ON DELETE CASCADE  ON UPDATE CASCADE,
                    EmployeeId       INTEGER NOT NULL REFERENCES employees(Id)      ON DELETE CASCADE  ON UPDATE CASCADE,
                    GradeId          INTEGER          REFERENCES payrollgrades(Id)  ON DELETE SET NULL ON UPDATE CASCADE,
                    BaseSalary       INTEGER NOT NULL DEFAULT 0,
                    GrossEarnings    INTEGER NOT NULL DEFAULT 0,
                    TotalDeductions  INTEGER NOT NULL DEFAULT 0,
                    NetSalary        INTEGER NOT NULL DEFAULT 0,
                    Status           TEXT    NOT NULL DEFAULT 'Pending'
                        CHECK(Status IN ('Pending','Approved','Paid')),
                    PaymentDate      TEXT,
                    PaymentReference TEXT,
                    Notes            TEXT,
                    CreatedAt        TEXT    NOT NULL DEFAULT (datetime('now'))
                );");
            // One entry per employee per period within a school.
            Execute(conn, "CREATE UNIQUE INDEX IF NOT EXISTS UX_payrollentries_PeriodEmp ON payrollentries(SchoolId, PayrollPeriodId, EmployeeId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payrollentries_SchoolId ON payrollentries(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payrollentries_Employee  ON payrollentries(SchoolId, EmployeeId);");

            // ComponentName is stored on the line itself, so a line keeps its label after its
            // component is deleted and ComponentId becomes NULL.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS payrollentrylines (
                    Id             INTEGER NOT NULL PRIMARY KEY,
                    SchoolId       INTEGER NOT NULL REFERENCES schools(Id)        ON DELETE CASCADE  ON UPDATE CASCADE,
                    PayrollEntryId INTEGER NOT NULL REFERENCES payrollentries(Id) ON DELETE CASCADE  ON UPDATE CASCADE,
                    ComponentId    INTEGER          REFERENCES paycomponents(Id)  ON DELETE SET NULL ON UPDATE CASCADE,
                    ComponentName  TEXT    NOT NULL,
                    LineType       TEXT    NOT NULL DEFAULT 'Earning'
                        CHECK(LineType IN ('Base','Earning','Deduction')),
                    Amount         INTEGER NOT NULL DEFAULT 0
                );");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payrollentrylines_SchoolId ON payrollentrylines(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payrollentrylines_EntryId  ON payrollentrylines(PayrollEntryId);");

            SetSchemaVersion(conn, 25);
        }

        // Payslip type 21 with its three designs 49 to 51.
        if (currentVersion < 26)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (21, 'Payslip', 'Payslip',
                   'Employee payslip showing earnings, deductions and net salary for a payroll period.',
                   'A4Portrait', 'PayslipLines', 1);");
            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (49, 21, 'Default', 'Default', 'SteelBlue letterhead, Arial fonts, zebra rows.',  'Payslip/Payslip.Default.smrt.json', 1, 1),
                  (50, 21, 'Classic', 'Classic', 'Navy/Cream traditional layout, Cambria fonts.',    'Payslip/Payslip.Classic.smrt.json', 0, 1),
                  (51, 21, 'Modern',  'Modern',  'DarkSlateGray minimal layout, Segoe UI fonts.',    'Payslip/Payslip.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 26);
        }

        // Alternative designs 52 to 55 for the access card (19) and ID card (20) types created in
        // migration 24.
        if (currentVersion < 27)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (52, 19, 'Classic', 'Classic', 'Slate-gray header bar, outer border, centred photo, ruled dividers, clean serif layout.', 'AccessCard/AccessCard.Classic.smrt.json', 0, 1),
                  (53, 19, 'Modern',  'Modern',  'Teal left accent strip, white panel, teal student code in monospace font.', 'AccessCard/AccessCard.Modern.smrt.json', 0, 1),
                  (54, 20, 'Classic', 'Classic', 'WhiteSmoke header with logo, school name and address/tel/email; left photo panel; ruled info panel; slate-gray footer.', 'StudentIdCard/StudentIdCard.Classic.smrt.json', 0, 1),
                  (55, 20, 'Modern',  'Modern',  'White left info panel with teal accents; teal right panel holding school logo and student photo.', 'StudentIdCard/StudentIdCard.Modern.smrt.json', 0, 1);");
            SetSchemaVersion(conn, 27);
        }

        // Designs 56 to 59 give the admission letter (17) and the attendance letter (14) their
        // Classic and Modern variants.
        if (currentVersion < 28)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (56, 17, 'Classic', 'Classic', 'Simplified letterhead with large centered school name, Cambria serif fonts, thick ruled dividers.', 'AdmissionLetter/AdmissionLetter.Classic.smrt.json', 0, 1),
                  (57, 17, 'Modern',  'Modern',  'SteelBlue header bar with logo and school name in white, Calibri fonts, colored section accents.', 'AdmissionLetter/AdmissionLetter.Modern.smrt.json', 0, 1),
                  (58, 14, 'Classic', 'Classic', 'Simplified letterhead with large centered school name, Cambria serif fonts, thick ruled dividers.', 'StudentAttendance/StudentAttendance.Classic.smrt.json', 0, 1),
                  (59, 14, 'Modern',  'Modern',  'SteelBlue header bar with logo and school name in white, Calibri fonts, colored section accents.', 'StudentAttendance/StudentAttendance.Modern.smrt.json', 0, 1);");
            SetSchemaVersion(conn, 28);
        }

        if (currentVersion < 29)
        {
            // Prefixes seven stored design paths with 'Secondary/', so
            // 'Broadsheet/Broadsheet.Default.smrt.json' becomes
            // 'Secondary/Broadsheet/Broadsheet.Default.smrt.json'. Only exact matches change, so
            // running it again finds none.
            Execute(conn, @"
                UPDATE reportdesigns
                SET    FrxFile = 'Secondary/' || FrxFile
                WHERE  FrxFile IN (
                    'ReportCard/ReportCard.Default.smrt.json', 'ReportCard/ReportCard.Classic.smrt.json', 'ReportCard/ReportCard.Modern.smrt.json',
                    'Broadsheet/Broadsheet.Default.smrt.json', 'Broadsheet/Broadsheet.Classic.smrt.json', 'Broadsheet/Broadsheet.Modern.smrt.json',
                    'StudentFormB/StudentFormB.Default.smrt.json'
                );");
            SetSchemaVersion(conn, 29);
        }

        if (currentVersion < 30)
        {
            // Every existing school gets 'Secondary' as its level. No column check precedes this
            // ALTER, so the version gate alone decides whether it runs.
            Execute(conn, "ALTER TABLE schools ADD COLUMN Level TEXT NOT NULL DEFAULT 'Secondary';");
            SetSchemaVersion(conn, 30);
        }

        if (currentVersion < 31)
        {
            Execute(conn, @"
                UPDATE reportdesigns
                SET    FrxFile = 'StudentFormB/StudentFormB.Default.smrt.json'
                WHERE  FrxFile = 'StudentFormB/StudentFormB.Default.smrt.json';");
            SetSchemaVersion(conn, 31);
        }

        if (currentVersion < 32)
        {
            // Migration 32 rebuilds subjects with a UNIQUE key on code and another on code with
            // title. Foreign keys are off so dropping the old table does not cascade to rows that
            // reference subjects.
            Execute(conn, "PRAGMA foreign_keys = OFF;");
            Execute(conn, @"
                CREATE TABLE subjects_v32 (
                    Id           INTEGER NOT NULL PRIMARY KEY,
                    SchoolId     INTEGER NOT NULL REFERENCES schools(Id)  ON DELETE CASCADE,
                    OptionId     INTEGER NOT NULL REFERENCES options(Id)  ON DELETE RESTRICT,
                    CategoryId   INTEGER          REFERENCES subjectcategories(Id) ON DELETE SET NULL,
                    SubjectCode  TEXT    NOT NULL,
                    SubjectTitle TEXT    NOT NULL,
                    GceCode      TEXT,
                    Coefficient  INTEGER DEFAULT 2,
                    TotalMark    INTEGER,
                    IsActive     INTEGER NOT NULL DEFAULT 1,
                    UNIQUE(SchoolId, SubjectCode),
                    UNIQUE(SchoolId, SubjectCode, SubjectTitle)
                );");
            // SELECT * copies by position, so the old table must have the same eleven columns in
            // the same order. Existing rows that share a SchoolId and SubjectCode make this copy
            // fail.
            Execute(conn, "INSERT INTO subjects_v32 SELECT * FROM subjects;");
            Execute(conn, "DROP TABLE subjects;");
            Execute(conn, "ALTER TABLE subjects_v32 RENAME TO subjects;");
            Execute(conn, "PRAGMA foreign_keys = ON;");
            // Dropping the old table removed its indexes, so the school index is recreated on the
            // new one.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_subjects_SchoolId ON subjects(SchoolId);");
            SetSchemaVersion(conn, 32);
        }

        if (currentVersion < 33)
        {
            // Sort order and visibility are set by SubmoduleCode, and an UPDATE that matches no
            // row changes nothing. Registrations is hidden with IsActive 0 rather than deleted.
            Execute(conn, @"
                -- Management: Students=1, Employees=2, Users & Roles=3, Settings=4
                UPDATE submodules SET SortOrder = 1 WHERE SubmoduleCode = 'MGT_STUDENTS';
                UPDATE submodules SET SortOrder = 2 WHERE SubmoduleCode = 'MGT_EMPLOYEES';
                UPDATE submodules SET SortOrder = 3 WHERE SubmoduleCode = 'MGT_USERS';
                UPDATE submodules SET SortOrder = 4 WHERE SubmoduleCode = 'MGT_SETTINGS';

                -- Registration: hide the Registrations submodule
                UPDATE submodules SET IsActive = 0 WHERE SubmoduleCode = 'REG_REGISTRATIONS';");
            SetSchemaVersion(conn, 33);
        }

        // Service receipt type 22 with its Default design 60.
        if (currentVersion < 34)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (22, 'ServiceReceipt', 'Service Receipt', 'Cash receipt issued after a service collection (transport, canteen, boarding...).', 'A5Portrait', 'ServiceReceiptLines', 1);");
            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (60, 22, 'Default', 'Default', 'Built-in service receipt with logo header, service statement grid and totals block.', 'ServiceReceipt/ServiceReceipt.Default.smrt.json', 1, 1);");
            SetSchemaVersion(conn, 34);
        }

        // Classic and Modern designs for type 22, Ids 61 and 62.
        if (currentVersion < 35)
        {
            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (61, 22, 'Classic', 'Classic', 'Cambria/Times New Roman serif receipt with ruled borders and Gainsboro headers.', 'ServiceReceipt/ServiceReceipt.Classic.smrt.json', 0, 1),
                  (62, 22, 'Modern',  'Modern',  'Segoe UI flat receipt with #0078D4 accent block, minimal lines and zebra rows.', 'ServiceReceipt/ServiceReceipt.Modern.smrt.json',  0, 1);");
            SetSchemaVersion(conn, 35);
        }

        if (currentVersion < 36)
        {
            // Migration 36 keeps one row per school, entity name and entity id. INSERT OR IGNORE
            // keeps any row already present for a key.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS syncrowstate (
                    SchoolId     INTEGER NOT NULL,
                    EntityName   TEXT    NOT NULL,
                    EntityId     INTEGER NOT NULL,
                    LastChangeAt TEXT    NOT NULL,
                    LastLogId    INTEGER NOT NULL,
                    IsDeleted    INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (SchoolId, EntityName, EntityId)
                );");

            // The backfill takes the latest CreatedAt and the highest log Id for each key.
            // IsDeleted is 1 when the grouped OperationType, upper-cased, contains DELETE.
            Execute(conn, @"
                INSERT OR IGNORE INTO syncrowstate (SchoolId, EntityName, EntityId, LastChangeAt, LastLogId, IsDeleted)
                SELECT SchoolId, EntityName, EntityId, MAX(CreatedAt), MAX(Id),
                       CASE WHEN UPPER(OperationType) LIKE '%DELETE%' THEN 1 ELSE 0 END
                FROM synchronizationlogs
                GROUP BY SchoolId, EntityName, EntityId;");

            SetSchemaVersion(conn, 36);
        }

        if (currentVersion < 37)
        {
            // Migration 37 adds DeviceOrdinal and a first idsequence table; migration 38 removes
            // that column and recreates idsequence with an ordinal in its key.
            if (!HasColumn(conn, "syncstate", "DeviceOrdinal"))
                Execute(conn, "ALTER TABLE syncstate ADD COLUMN DeviceOrdinal INTEGER;");

            // One counter row per school and table name.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS idsequence (
                    SchoolId  INTEGER NOT NULL,
                    TableName TEXT    NOT NULL,
                    NextValue INTEGER NOT NULL,
                    PRIMARY KEY (SchoolId, TableName)
                );");
            SetSchemaVersion(conn, 37);
        }

        if (currentVersion < 38)
        {
            // Migration 38 adds a writer ordinal to each user's school membership when the column
            // is missing.
            if (!HasColumn(conn, "userschools", "WriterOrdinal"))
                Execute(conn, "ALTER TABLE userschools ADD COLUMN WriterOrdinal INTEGER;");

            // SQLite treats NULLs as distinct in a unique index, so existing rows, all NULL after
            // the ALTER above, do not collide.
            Execute(conn, @"
                CREATE UNIQUE INDEX IF NOT EXISTS UX_userschools_Ordinal
                    ON userschools(SchoolId, WriterOrdinal);");

            // Dropping idsequence discards any counters kept under the old key; the new table keys
            // them by school, ordinal and table name.
            Execute(conn, "DROP TABLE IF EXISTS idsequence;");
            Execute(conn, @"
                CREATE TABLE idsequence (
                    SchoolId  INTEGER NOT NULL,
                    Ordinal   INTEGER NOT NULL,
                    TableName TEXT    NOT NULL,
                    NextValue INTEGER NOT NULL,
                    PRIMARY KEY (SchoolId, Ordinal, TableName)
                );");

            if (HasColumn(conn, "syncstate", "DeviceOrdinal"))
                Execute(conn, "ALTER TABLE syncstate DROP COLUMN DeviceOrdinal;");

            // LicenseActivations is dropped with its rows and recreated through
            // EnsureLicensingTables, since IF NOT EXISTS there cannot change the shape of an
            // existing table.
            Execute(conn, "DROP TABLE IF EXISTS LicenseActivations;");
            EnsureLicensingTables(conn);

            SetSchemaVersion(conn, 38);
        }

        if (currentVersion < 39)
        {
            // Migrations 39 and 41 reuse Ensure helpers that also run on every start.
            EnsureTeachingGroupTeacherColumns(conn);
            SetSchemaVersion(conn, 39);
        }

        if (currentVersion < 40)
        {
            // Teacher timetable type 23 with Default design 63.
            Execute(conn, @"
                INSERT OR IGNORE INTO reporttypes (Id, Code, Name, Description, Size, DataSourceName, IsSystem) VALUES
                  (23, 'TeacherTimetable', 'Teacher Timetable', 'Weekly timetable for a single teacher, one row per time slot and one column per day.', 'A4Portrait', 'TeacherData', 1);");
            Execute(conn, @"
                INSERT OR IGNORE INTO reportdesigns (Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem) VALUES
                  (63, 23, 'Default', 'Default', 'SteelBlue header, slot rows and per-day columns, A4 portrait.', 'TeacherTimetable/TeacherTimetable.Default.smrt.json', 1, 1);");
            SetSchemaVersion(conn, 40);
        }

        if (currentVersion < 41)
        {
            // Adds timetables.ClassId and timetableentries.JointKey with their indexes through the
            // shared helper.
            EnsureJointTimetableColumns(conn);
            SetSchemaVersion(conn, 41);
        }

        if (currentVersion < 42)
        {
            // v42: rebuild students table with surname-only discipline (FirstName NOT NULL DEFAULT 'None').
            Execute(conn, "PRAGMA foreign_keys = OFF;");
            // Migration 42 rebuilds students with FirstName required and a Gender CHECK that
            // compares in lower case, so 'Male' and 'male' both pass.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS students_v42 (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    StudentCode TEXT NOT NULL,
                    FirstName TEXT NOT NULL DEFAULT 'None',
                    LastName TEXT,
                    Gender TEXT NOT NULL CHECK(LOWER(Gender) IN ('male', 'female')),
                    DateOfBirth TEXT,
                    PlaceOfBirth TEXT,
                    Address TEXT,
                    GovUniqueIdentifier TEXT,
                    ImageUrl TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    UNIQUE(SchoolId, StudentCode)
                );");
            // Columns are copied by name, so any old column not listed here is left behind. A row
            // whose Gender is neither value makes the copy fail.
            Execute(conn, @"
                INSERT INTO students_v42
                    (Id, SchoolId, StudentCode, FirstName, LastName, Gender,
                     DateOfBirth, PlaceOfBirth, Address, GovUniqueIdentifier, ImageUrl, IsActive)
                SELECT
                     Id, SchoolId, StudentCode, FirstName, LastName, Gender,
                     DateOfBirth, PlaceOfBirth, Address, GovUniqueIdentifier, ImageUrl, IsActive
                FROM students;");
            // Foreign keys are off, so dropping students does not cascade-delete rows in other
            // tables that reference it.
            Execute(conn, "DROP TABLE students;");
            Execute(conn, "ALTER TABLE students_v42 RENAME TO students;");
            // The school index went with the dropped table and is recreated here.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_students_SchoolId ON students(SchoolId);");
            Execute(conn, "PRAGMA foreign_keys = ON;");
            SetSchemaVersion(conn, 42);
        }

        if (currentVersion < 43)
        {
            {
                // Migration 43 reads the syncstate columns into a set and adds LastPullId,
                // defaulting existing cursors to 0, only when it is absent.
                var colNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var pcCmd = conn.CreateCommand())
                {
                    pcCmd.CommandText = "PRAGMA table_info(syncstate);";
                    using var r = pcCmd.ExecuteReader();
                    while (r.Read())
                    {
                        var n = r["name"]?.ToString();
                        if (!string.IsNullOrEmpty(n)) colNames.Add(n!);
                    }
                }
                if (!colNames.Contains("LastPullId"))
                    Execute(conn, "ALTER TABLE syncstate ADD COLUMN LastPullId INTEGER NOT NULL DEFAULT 0;");
            }
            SetSchemaVersion(conn, 43);
        }

        if (currentVersion < 44)
        {
            // v44: v19.1.0 — Durable apply: quarantine table + per-row watermark.
            {
                // Same check for LastPullSeq; existing rows start at 0.
                var colNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var pcCmd = conn.CreateCommand())
                {
                    pcCmd.CommandText = "PRAGMA table_info(syncstate);";
                    using var r = pcCmd.ExecuteReader();
                    while (r.Read())
                    {
                        var n = r["name"]?.ToString();
                        if (!string.IsNullOrEmpty(n)) colNames.Add(n!);
                    }
                }
                if (!colNames.Contains("LastPullSeq"))
                    Execute(conn, "ALTER TABLE syncstate ADD COLUMN LastPullSeq INTEGER NOT NULL DEFAULT 0;");
            }

            // Durable quarantine for rows the apply step could not commit (e.g. foreign-key
            // misses). Parked here – rather than re-pulled forever – so one bad row can no
            // longer stall a device's sync.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS syncquarantine (
                    LogId         INTEGER NOT NULL PRIMARY KEY,
                    SchoolId      INTEGER NOT NULL,
                    EntityId      INTEGER NOT NULL,
                    EntityName    TEXT    NOT NULL,
                    OperationType TEXT    NOT NULL,
                    PayloadSQL    TEXT    NOT NULL,
                    ServerSeq     INTEGER NOT NULL DEFAULT 0,
                    CreatedAt     TEXT    NOT NULL,
                    Attempts      INTEGER NOT NULL DEFAULT 1,
                    FirstSeenAt   TEXT    NOT NULL,
                    LastAttemptAt TEXT    NOT NULL,
                    NextAttemptAt TEXT    NOT NULL,
                    Error         TEXT
                );");

            // Orders a school's quarantined rows by their next attempt time.
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_syncquarantine_due
                    ON syncquarantine(SchoolId, NextAttemptAt);");

            SetSchemaVersion(conn, 44);
        }

        // The bootstrap table has one progress row per school, since SchoolId alone is its key.
        if (currentVersion < 45)
        {
            // v45: v19.1.0 — Chunked initial bootstrap progress table.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS syncbootstrap (
                    SchoolId     INTEGER NOT NULL PRIMARY KEY,
                    Status       TEXT    NOT NULL,
                    WatermarkSeq INTEGER NOT NULL DEFAULT 0,
                    TotalRows    INTEGER NOT NULL DEFAULT 0,
                    CopiedRows   INTEGER NOT NULL DEFAULT 0,
                    LastTable    TEXT,
                    LastId       INTEGER NOT NULL DEFAULT 0,
                    StartedAt    TEXT    NOT NULL,
                    CompletedAt  TEXT,
                    Error        TEXT
                );");

            // Re-key syncstate to (DeviceId, SchoolId) so each device has its own
            // per-school cursor. Rebuild the table (SQLite cannot alter a PK in place).
            {
                // Decides whether syncstate still has its old key. Rows come back in column order:
                // DeviceId with pk 1 sets the flag, and SchoolId with any pk above 0 clears it.
                // With PRIMARY KEY (DeviceId) the flag stays true and the table is rebuilt. With
                // PRIMARY KEY (DeviceId, SchoolId), SchoolId has pk 2, the flag ends false and
                // nothing changes. A table without DeviceId is left alone.
                var deviceIdIsPk = false;
                using (var pcCmd = conn.CreateCommand())
                {
                    pcCmd.CommandText = "PRAGMA table_info(syncstate);";
                    using var r = pcCmd.ExecuteReader();
                    while (r.Read())
                    {
                        var n = r["name"]?.ToString();
                        // pk is the column's 1-based position in the primary key, or 0 when the
                        // column is not part of it.
                        var pk = Convert.ToInt32(r["pk"]);
                        if (string.Equals(n, "DeviceId", StringComparison.OrdinalIgnoreCase) && pk == 1)
                            deviceIdIsPk = true;
                        if (string.Equals(n, "SchoolId", StringComparison.OrdinalIgnoreCase) && pk > 0)
                            deviceIdIsPk = false;
                    }
                }

                if (deviceIdIsPk)
                {
                    // Only the five cursor columns survive the rebuild. LastPullAt has a fixed
                    // early default for rows inserted later without one.
                    Execute(conn, @"
                    CREATE TABLE syncstate_v45 (
                        DeviceId    TEXT    NOT NULL,
                        SchoolId    INTEGER NOT NULL,
                        LastPullSeq INTEGER NOT NULL DEFAULT 0,
                        LastPullAt  TEXT    NOT NULL DEFAULT '2000-01-01T00:00:00.0000000Z',
                        LastPullId  INTEGER NOT NULL DEFAULT 0,
                        PRIMARY KEY (DeviceId, SchoolId)
                    );");
                    // Copies by column name, which needs LastPullSeq and LastPullId to exist.
                    // Migrations 43 and 44 add them, and both run before this block on the same
                    // start.
                    Execute(conn, @"
                    INSERT INTO syncstate_v45 (DeviceId, SchoolId, LastPullSeq, LastPullAt, LastPullId)
                    SELECT DeviceId, SchoolId, LastPullSeq, LastPullAt, LastPullId FROM syncstate;");
                    Execute(conn, "DROP TABLE syncstate;");
                    Execute(conn, "ALTER TABLE syncstate_v45 RENAME TO syncstate;");
                }
            }

            SetSchemaVersion(conn, 45);
        }

        if (currentVersion < 46)
        {
            // v46: v19.1.0 — Add NextAttemptAt to synchronizationlogs and recover any
            // rows already marked 'Failed' by earlier app versions so that the
            // next push after a network blip is not silently stuck.
            {
                // Add the column only if it's missing (idempotent re-runs).
                var hasColumn = false;
                using (var pcCmd = conn.CreateCommand())
                {
                    pcCmd.CommandText = "PRAGMA table_info(synchronizationlogs);";
                    using var r = pcCmd.ExecuteReader();
                    while (r.Read())
                    {
                        var n = r["name"]?.ToString();
                        if (string.Equals(n, "NextAttemptAt", StringComparison.OrdinalIgnoreCase))
                            hasColumn = true;
                    }
                }
                // NextAttemptAt starts NULL on every existing log row.
                if (!hasColumn)
                    Execute(conn, "ALTER TABLE synchronizationlogs ADD COLUMN NextAttemptAt TEXT;");
            }

            // Promote any pre-v46 'Failed' rows back to 'Pending' and mark them
            // as never attempted, so the normal retry path owns them from here on.
            Execute(conn, @"
                UPDATE synchronizationlogs
                SET Status = 'Pending', RetryCount = 0, NextAttemptAt = NULL
                WHERE Status = 'Failed';");

            SetSchemaVersion(conn, 46);
        }

        if (currentVersion < 47)
        {
            // v47: v18.3.0 — HR & Payroll & Finance integration.
            // Salary advances, partial salary payments, an employee dimension on
            // payments, and the advance each deduction line recovers.

            {
                // The column set is read once for all three checks. PaymentType gives every
                // existing payment 'Other'.
                var paymentCols = ColumnsOf(conn, "payments");
                if (!paymentCols.Contains("EmployeeId"))
                    Execute(conn, "ALTER TABLE payments ADD COLUMN EmployeeId INTEGER;");
                if (!paymentCols.Contains("PaymentType"))
                    Execute(conn, "ALTER TABLE payments ADD COLUMN PaymentType TEXT NOT NULL DEFAULT 'Other';");
                if (!paymentCols.Contains("PayrollEntryId"))
                    Execute(conn, "ALTER TABLE payments ADD COLUMN PayrollEntryId INTEGER;");
            }
            // This index needs EmployeeId, which the block above guarantees.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payments_Employee ON payments(SchoolId, EmployeeId);");

            {
                var leCols = ColumnsOf(conn, "payrollentries");
                if (!leCols.Contains("AmountPaid"))
                {
                    // The backfill runs only together with the ALTER, so on a repeated run amounts
                    // already recorded are not overwritten. A Paid entry with NetSalary 150000
                    // ends with AmountPaid 150000; every other entry keeps 0.
                    Execute(conn, "ALTER TABLE payrollentries ADD COLUMN AmountPaid INTEGER NOT NULL DEFAULT 0;");

                    // Existing paid entries were settled in full.
                    Execute(conn, "UPDATE payrollentries SET AmountPaid = NetSalary WHERE Status = 'Paid';");
                }
            }

            // Granted and recovered amounts are integers starting at 0, and Instalments starts at
            // 1. Deleting the linked payment only clears PaymentId.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS salaryadvances (
                    Id              INTEGER NOT NULL PRIMARY KEY,
                    SchoolId        INTEGER NOT NULL REFERENCES schools(Id)   ON DELETE CASCADE  ON UPDATE CASCADE,
                    EmployeeId      INTEGER NOT NULL REFERENCES employees(Id) ON DELETE CASCADE  ON UPDATE CASCADE,
                    PaymentId       INTEGER          REFERENCES payments(Id)  ON DELETE SET NULL ON UPDATE CASCADE,
                    AmountGranted   INTEGER NOT NULL DEFAULT 0,
                    AmountRecovered INTEGER NOT NULL DEFAULT 0,
                    Instalments     INTEGER NOT NULL DEFAULT 1,
                    GrantedOn       TEXT    NOT NULL,
                    Status          TEXT    NOT NULL DEFAULT 'Outstanding'
                        CHECK(Status IN ('Outstanding','Recovered','Cancelled')),
                    Notes           TEXT,
                    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now'))
                );");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_salaryadvances_SchoolId ON salaryadvances(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_salaryadvances_Employee ON salaryadvances(SchoolId, EmployeeId, Status);");

            {
                var pelCols = ColumnsOf(conn, "payrollentrylines");
                // SourceAdvanceId is a plain integer with no REFERENCES clause; it is indexed
                // below for lookups by advance.
                if (!pelCols.Contains("SourceAdvanceId"))
                    Execute(conn, "ALTER TABLE payrollentrylines ADD COLUMN SourceAdvanceId INTEGER;");
            }
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_payrollentrylines_Advance ON payrollentrylines(SourceAdvanceId);");

            SetSchemaVersion(conn, 47);
        }

        if (currentVersion < 48)
        {
            // v48: v18.4.0 — results workflow.
            // Marks go through a pipeline rather than being written straight onto
            // the record. MarkStatus is the pipeline position; the columns below
            // record who entered and who approved.
            //
            // Existing marked rows are Approved: they were entered before this
            // pipeline existed and have always been used as though they were final.
            {
                // The status backfill runs only with the ALTER. Rows holding a mark become
                // 'Approved', and rows without one keep the 'Pending' default.
                var ceCols = ColumnsOf(conn, "courseenrollment");
                if (!ceCols.Contains("MarkStatus"))
                {
                    Execute(conn, "ALTER TABLE courseenrollment ADD COLUMN MarkStatus TEXT NOT NULL DEFAULT 'Pending';");
                    Execute(conn, "UPDATE courseenrollment SET MarkStatus = 'Approved' WHERE StudentMark IS NOT NULL;");
                }
                if (!ceCols.Contains("EnteredBy"))
                    Execute(conn, "ALTER TABLE courseenrollment ADD COLUMN EnteredBy INTEGER;");
                if (!ceCols.Contains("EnteredAt"))
                    Execute(conn, "ALTER TABLE courseenrollment ADD COLUMN EnteredAt TEXT;");
                if (!ceCols.Contains("ApprovedBy"))
                    Execute(conn, "ALTER TABLE courseenrollment ADD COLUMN ApprovedBy INTEGER;");
                if (!ceCols.Contains("ApprovedAt"))
                    Execute(conn, "ALTER TABLE courseenrollment ADD COLUMN ApprovedAt TEXT;");
            }
            // Built after the block above guarantees the MarkStatus column.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_courseenrollment_Status ON courseenrollment(SchoolId, MarkStatus);");
            SetSchemaVersion(conn, 48);
        }

        if (currentVersion < 49)
        {
            // v49: v18.5.0 — user account hardening.
            // Forced password change, last login and the record of when an account was made.
            {
                // CreatedAt is added nullable with no default, so existing accounts have no
                // creation time. MustChangePassword starts at 0 for all of them.
                var userCols = ColumnsOf(conn, "users");
                if (!userCols.Contains("MustChangePassword"))
                    Execute(conn, "ALTER TABLE users ADD COLUMN MustChangePassword INTEGER NOT NULL DEFAULT 0;");
                if (!userCols.Contains("LastLoginAt"))
                    Execute(conn, "ALTER TABLE users ADD COLUMN LastLoginAt TEXT;");
                if (!userCols.Contains("CreatedAt"))
                    Execute(conn, "ALTER TABLE users ADD COLUMN CreatedAt TEXT;");
            }

            SetSchemaVersion(conn, 49);
        }

        // Permissions 80 and 81 go to roles 1 and 2 as rows 180, 181, 280 and 281. The Head of
        // Department (8) then gets 33 and 80 as rows 823 and 824.
        if (currentVersion < 50)
        {
            // v50: v18.5.0 — the Principal role, and permissions for it to hold.
            // Marks are for the office to record and somebody else to check; approving
            // them is the Principal's whole job and was impossible without this.
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (80, 'APPROVE_MARKS',    'Approve Marks',               'Academics', 'Approve marks entered by teachers so report cards can use them'),
                  (81, 'MANAGE_ALL_ACADEMICS', 'Act on Any Class and Subject', 'Academics', 'Record marks and enrol students for any class and subject, not only assigned ones');

                -- Super Admin (1) holds everything and School Admin (2) everything
                -- but SUPER_ADMIN and SYSTEM_CONFIG. The seed grants those with a
                -- SELECT over the permissions table using 100+Id and 200+Id, so new
                -- permissions have to follow the same numbering to land in the same
                -- places.
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (100 + 80, 1, 80), (100 + 81, 1, 81),
                  (200 + 80, 2, 80), (200 + 81, 2, 81);

                -- Head of Department (8) could read marks but never record one, and
                -- approving is the point of the role here.
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (823, 8, 33), (824, 8, 80);");

            // The role row is inserted before the grants below that name RoleId 9. Its Ids 901 to
            // 935 sit in role 9's own 9xx range.
            Execute(conn, @"
                INSERT OR IGNORE INTO roles (Id, RoleName, Description, IsSystemRole, IsActive) VALUES
                  (9, 'Principal', 'Academic oversight: marks, approvals, reports and timetables', 1, 1);");

            // Mirrors the seed: the Principal's academic permissions, plus mark
            // approval and the cross-class override.
            Execute(conn, @"
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (901, 9, 1), (902, 9, 2), (903, 9, 4), (904, 9, 6), (905, 9, 8), (906, 9, 10),
                  (907, 9, 12), (908, 9, 30), (909, 9, 31), (910, 9, 32), (911, 9, 33), (912, 9, 34),
                  (913, 9, 35), (914, 9, 36), (915, 9, 37), (916, 9, 38), (917, 9, 39), (918, 9, 40),
                  (919, 9, 41), (920, 9, 42), (921, 9, 43), (922, 9, 44), (923, 9, 45), (924, 9, 46),
                  (925, 9, 70), (926, 9, 71), (927, 9, 72), (928, 9, 73), (929, 9, 74), (930, 9, 75),
                  (931, 9, 76), (932, 9, 77), (933, 9, 78), (934, 9, 80), (935, 9, 81);");

            SetSchemaVersion(conn, 50);
        }

        // Gate rows are deleted before the submodule they point at, so no submodulepermissions row
        // is left naming a removed submodule.
        if (currentVersion < 51)
        {
            // v51: v18.5.0 — remove the standalone Mark Approval page.
            //
            // The queue it showed lives on the reports page now, where the
            // student's subjects are already expanded in front of you.
            //
            // The permissions themselves stay: reports needs them.
            Execute(conn, @"
                DELETE FROM submodulepermissions
                 WHERE SubmoduleId IN (SELECT Id FROM submodules WHERE SubmoduleCode = 'ACA_MARK_APPROVAL');

                DELETE FROM submodules WHERE SubmoduleCode = 'ACA_MARK_APPROVAL';");

            SetSchemaVersion(conn, 51);
        }

        if (currentVersion < 52)
        {
            // v52: posts that say WHEN something is on, not just when it went live.
            //
            // The table is rebuilt rather than altered so that a fresh database
            // and an established one end up with the same shape.
            if (!ColumnsOf(conn, "posts").Contains("EventStartUtc"))
            {
                // Reached only when EventStartUtc is missing. Foreign keys go off so dropping
                // posts does not cascade to rows that reference it.
                Execute(conn, "PRAGMA foreign_keys = OFF;");
                Execute(conn, @"
                    CREATE TABLE posts_v52 (
                        Id INTEGER NOT NULL PRIMARY KEY,
                        SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                        UserId INTEGER NOT NULL REFERENCES users(Id) ON DELETE RESTRICT,
                        CategoryId INTEGER,
                        Title TEXT NOT NULL,
                        Excerpt TEXT,
                        Content TEXT NOT NULL,
                        ImageUrl TEXT,
                        Slug TEXT NOT NULL,
                        PostType TEXT NOT NULL DEFAULT 'announcement'
                            CHECK(PostType IN ('announcement','news','event','circular','achievement','vacancy')),
                        Status TEXT NOT NULL DEFAULT 'draft'
                            CHECK(Status IN ('draft','published','archived')),
                        Visibility TEXT DEFAULT 'public'
                            CHECK(Visibility IN ('public','private')),
                        IsImportant INTEGER DEFAULT 0,
                        AllowComments INTEGER DEFAULT 1,
                        ViewCount INTEGER DEFAULT 0,
                        CreatedAtUtc TEXT DEFAULT CURRENT_TIMESTAMP,
                        UpdatedAtUtc TEXT DEFAULT CURRENT_TIMESTAMP,
                        PublishedAtUtc TEXT,
                        EventStartUtc TEXT,
                        EventEndUtc TEXT,
                        ExpiresAtUtc TEXT,
                        UNIQUE(SchoolId, Slug)
                    );");
                // Columns are copied by name, so EventStartUtc, EventEndUtc and ExpiresAtUtc start
                // NULL on every copied post. A row whose PostType, Status or Visibility falls
                // outside its CHECK list makes the copy fail.
                Execute(conn, @"
                    INSERT INTO posts_v52
                        (Id, SchoolId, UserId, CategoryId, Title, Excerpt, Content, ImageUrl, Slug,
                         PostType, Status, Visibility, IsImportant, AllowComments, ViewCount,
                         CreatedAtUtc, UpdatedAtUtc, PublishedAtUtc)
                    SELECT
                         Id, SchoolId, UserId, CategoryId, Title, Excerpt, Content, ImageUrl, Slug,
                         PostType, Status, Visibility, IsImportant, AllowComments, ViewCount,
                         CreatedAtUtc, UpdatedAtUtc, PublishedAtUtc
                    FROM posts;");
                Execute(conn, "DROP TABLE posts;");
                Execute(conn, "ALTER TABLE posts_v52 RENAME TO posts;");
                Execute(conn, "PRAGMA foreign_keys = ON;");
            }
            // The indexes and inserts sit outside the rebuild check, so a table that skipped the
            // rebuild still gets them.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_posts_SchoolId ON posts(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_posts_Feed ON posts(SchoolId, Status, PublishedAtUtc);");

            // Post permissions for roles 1 and 2 on established databases.
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (82, 'MANAGE_POSTS', 'Manage Posts', 'Management', 'Write, publish and archive posts for the school'),
                  (83, 'VIEW_POSTS',   'View Posts',   'Management', 'Open the posts list without being able to change it');

                -- Same 100+Id / 200+Id numbering the seed uses for Super Admin
                -- and School Admin, so a new permission lands where the seed
                -- would have put it.
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (182, 1, 82), (183, 1, 83),
                  (282, 2, 82), (283, 2, 83);");

            // Inside Management because that is the only place the route gate
            // will look. Without this the page would be reachable with no
            // permission named for it at all.
            Execute(conn, @"
                UPDATE submodules SET SortOrder = 5 WHERE SubmoduleCode = 'MGT_SETTINGS';

                INSERT OR IGNORE INTO submodules
                    (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
                VALUES (34, 7, 'MGT_POSTS', 'Posts', 'ManagementPosts', 'Newspaper', 4, 1);

                INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId) VALUES
                  (55, 34, 82), (56, 34, 83);");

            SetSchemaVersion(conn, 52);
        }

        if (currentVersion < 53)
        {
            // v53: timetabling — where an entry came from, and the block pattern a
            // teaching group is taught in.
            //
            // BlockPattern is stored, not recomputed: the checker and the
            // report need the same value every time.
            if (!ColumnsOf(conn, "timetableentries").Contains("Origin"))
                Execute(conn, "ALTER TABLE timetableentries ADD COLUMN Origin TEXT NOT NULL DEFAULT 'Manual';");
            // Each column is checked with its own ColumnsOf call. Existing entries read 'Manual'
            // for Origin, and BlockPattern starts NULL on every group.
            if (!ColumnsOf(conn, "teachinggroups").Contains("BlockPattern"))
                Execute(conn, "ALTER TABLE teachinggroups ADD COLUMN BlockPattern TEXT;");

            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_timetableentries_Origin ON timetableentries(SchoolId, Origin);");
            SetSchemaVersion(conn, 53);
        }

        if (currentVersion < 54)
        {
            // Migration 50 used INSERT OR IGNORE, which leaves an existing Id 81 untouched. This
            // UPDATE makes row 81 carry that code, name and description whatever it held before;
            // with no row 81 it changes nothing.
            Execute(conn, @"
                UPDATE permissions
                   SET PermissionCode = 'MANAGE_ALL_ACADEMICS',
                       PermissionName = 'Act on Any Class and Subject',
                       Description    = 'Record marks and enrol students for any class and subject, not only assigned ones'
                 WHERE Id = 81;");
            SetSchemaVersion(conn, 54);
        }

        if (currentVersion < 55)
        {
            // v55: a receipt is not always for fees.
            //
            // Until now every collection was a fee payment or a service
            // collection, so an institution with grants and sales received real
            // money that appeared on no ledger.
            //
            // Defaulting to 'Fee' is deliberate: every row already present was
            // created by the only code that existed, so 'Fee' is what they
            // are. 'Service' is assigned only where the collection is actually
            // attached to a service enrolment.
            {
                // IncomeAccount has a REFERENCES clause and no default, and PayerName none either,
                // so existing collections start with both NULL.
                var cols = ColumnsOf(conn, "collections");
                if (!cols.Contains("CollectionType"))
                    Execute(conn, "ALTER TABLE collections ADD COLUMN CollectionType TEXT NOT NULL DEFAULT 'Fee';");
                if (!cols.Contains("IncomeAccount"))
                    Execute(conn, "ALTER TABLE collections ADD COLUMN IncomeAccount INTEGER REFERENCES accounts(Id) ON DELETE RESTRICT;");
                if (!cols.Contains("PayerName"))
                    Execute(conn, "ALTER TABLE collections ADD COLUMN PayerName TEXT;");
            }

            // A collection tied to a service enrolment is a service collection,
            // whatever the column said before this existed.
            Execute(conn, @"
                UPDATE collections
                   SET CollectionType = 'Service'
                 WHERE ServiceRegistrationId IS NOT NULL
                   AND CollectionType = 'Fee';");

            // The type index is built after the backfill above has set 'Service' where it applies.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_collections_Type ON collections(SchoolId, CollectionType);");

            // Permissions 84 and 85 with grants 184, 185, 284 and 285, following the same 100+Id
            // and 200+Id rows.
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (84, 'MANAGE_OTHER_INCOME', 'Manage Other Income', 'Finance', 'Record income that is not school fees, such as grants and sales'),
                  (85, 'VIEW_OTHER_INCOME',   'View Other Income',   'Finance', 'View other income records without being able to change them');

                -- Same 100+Id / 200+Id numbering the seed uses for Super Admin
                -- and School Admin, so a new permission lands where the seed
                -- would have put it.
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (184, 1, 84), (185, 1, 85),
                  (284, 2, 84), (285, 2, 85);");

            // Inside Finance, after Service Collection, because that is where
            // the route gate will look.
            Execute(conn, @"
                UPDATE submodules SET SortOrder = 5 WHERE SubmoduleCode = 'FIN_ACCOUNTS';

                INSERT OR IGNORE INTO submodules
                    (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
                VALUES (35, 3, 'FIN_OTHER_INCOME', 'Other Income', 'FinanceOtherIncome', 'CashMultiple', 4, 1);

                INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId) VALUES
                  (57, 35, 84), (58, 35, 85);");

            SetSchemaVersion(conn, 55);
        }

        // photoassets is keyed by school, category and file name, so each file has one current
        // row. Sha256 defaults to an empty string and ByteSize to 0.
        if (currentVersion < 56)
        {
            // v56: photo files, moved between devices on their own channel.
            //
            // Each row records what the file should hash to, its size, and whether
            // a deletion means a deleted file rather than one not yet arrived.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS photoassets (
                    SchoolId  INTEGER NOT NULL,
                    Category  TEXT    NOT NULL,
                    FileName  TEXT    NOT NULL,
                    Sha256    TEXT    NOT NULL DEFAULT '',
                    ByteSize  INTEGER NOT NULL DEFAULT 0,
                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                    ChangedAt TEXT    NOT NULL,
                    Seq       INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (SchoolId, Category, FileName)
                );");

            // The cursor for this device's pull of it, kept apart from the
            // row-state cursor.
            if (!ColumnsOf(conn, "syncstate").Contains("LastPhotoSeq"))
                Execute(conn, "ALTER TABLE syncstate ADD COLUMN LastPhotoSeq INTEGER NOT NULL DEFAULT 0;");

            SetSchemaVersion(conn, 56);
        }

        if (currentVersion < 57)
        {
            // v57: school branding per report.
            //
            // A standing choice of signatory and stamp, overridable per
            // printing.
            {
                // SignatoryId starts NULL, and ShowStamp starts at 0, so no existing preference
                // prints a stamp.
                var cols = ColumnsOf(conn, "reportpreferences");
                if (!cols.Contains("SignatoryId")) Execute(conn, "ALTER TABLE reportpreferences ADD COLUMN SignatoryId INTEGER;");
                if (!cols.Contains("ShowStamp"))   Execute(conn, "ALTER TABLE reportpreferences ADD COLUMN ShowStamp INTEGER NOT NULL DEFAULT 0;");
            }

            // Numbered past everything already used (85): editing brand colours,
            // letterhead details, signatures and the stamp is a different act
            // from editing the report itself, and needs to be deniable on its own.
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (86, 'MANAGE_REPORT_BRANDING', 'Manage Report Branding', 'Management', 'Set the school colours, letterhead details, signatures and stamp used on reports');

                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (186, 1, 86),
                  (286, 2, 86);");

            SetSchemaVersion(conn, 57);
        }

        if (currentVersion < 58)
        {
            // v58: the letterhead.

            // The choice of letterhead variant, kept with the design choice.
            {
                var rpCols = ColumnsOf(conn, "reportpreferences");
                if (!rpCols.Contains("LetterheadCode"))
                    Execute(conn, "ALTER TABLE reportpreferences ADD COLUMN LetterheadCode TEXT;");
            }

            // The per-field switches and the emblem override live on the
            // school's report profile, when that table exists.
            {
                var spCols = ColumnsOf(conn, "schoolreportprofiles");
                if (spCols.Count > 0)
                {
                    if (!spCols.Contains("LetterheadShowMotto"))        Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN LetterheadShowMotto INTEGER NOT NULL DEFAULT 1;");
                    if (!spCols.Contains("LetterheadShowContacts"))     Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN LetterheadShowContacts INTEGER NOT NULL DEFAULT 1;");
                    if (!spCols.Contains("LetterheadShowRegistration")) Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN LetterheadShowRegistration INTEGER NOT NULL DEFAULT 1;");
                    if (!spCols.Contains("LetterheadShowDelegations"))  Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN LetterheadShowDelegations INTEGER NOT NULL DEFAULT 1;");
                    if (!spCols.Contains("EmblemImage"))                Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN EmblemImage TEXT;");
                }
            }

            SetSchemaVersion(conn, 58);
        }

        if (currentVersion < 59)
        {
            // v59: an explicit Code on grade remarks, for databases whose
            // graderemarks table predates it.
            if (ColumnsOf(conn, "graderemarks").Count > 0)
            {
                // On a database below 11 this check finds no graderemarks table yet, because the
                // block that creates it is the last in this method. That block creates the table
                // with Code already in it.
                var gcols = ColumnsOf(conn, "graderemarks");
                if (!gcols.Contains("Code"))
                    Execute(conn, "ALTER TABLE graderemarks ADD COLUMN Code TEXT NOT NULL DEFAULT '';");
            }

            SetSchemaVersion(conn, 59);
        }

        if (currentVersion < 60)
        {
            // v60: drop the reportstyleoverrides table and any of its changes
            // still waiting to be synced.
            if (ColumnsOf(conn, "synchronizationlogs").Count > 0)
            {
                // Only changes still waiting to be synced, with SyncedAt NULL, are removed before
                // the table goes; synced log rows stay.
                Execute(conn, "DELETE FROM synchronizationlogs WHERE EntityName = 'reportstyleoverrides' AND SyncedAt IS NULL;");
            }

            // The index is dropped before its table, and IF EXISTS on both lets a repeated run
            // pass.
            Execute(conn, "DROP INDEX IF EXISTS IX_reportstyleoverrides_SchoolId;");
            Execute(conn, "DROP TABLE IF EXISTS reportstyleoverrides;");
            SetSchemaVersion(conn, 60);
        }

        if (currentVersion < 61)
        {
            // Grants role 9 permissions 66, 82 and 83 as Ids 936 to 938, continuing role 9's range
            // after 935.
            Execute(conn,
                "INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES " +
                "(936, 9, 66), (937, 9, 82), (938, 9, 83);");
            SetSchemaVersion(conn, 61);
        }

        if (currentVersion < 62)
        {
            // Ids 939 to 941 continue role 9's range, for permissions 51, 52 and 86.
            Execute(conn,
                "INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES " +
                "(939, 9, 51), (940, 9, 52), (941, 9, 86);");
            SetSchemaVersion(conn, 62);
        }

        if (currentVersion < 63)
        {
            // NextClassId starts NULL for every class and is cleared when the class it names is
            // deleted.
            if (!ColumnsOf(conn, "classes").Contains("NextClassId"))
                Execute(conn, "ALTER TABLE classes ADD COLUMN NextClassId INTEGER REFERENCES classes(Id) ON DELETE SET NULL;");

            // Rules are ordered per class by RuleOrder, which the second index below follows.
            // Combine defaults to 'And' and Outcome to 'Promoted'.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS promotionrules (
                    Id               INTEGER NOT NULL PRIMARY KEY,
                    SchoolId         INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    ClassId          INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
                    RuleOrder        INTEGER NOT NULL DEFAULT 1,
                    MinAverage       REAL,
                    MinSubjectsPassed INTEGER,
                    Combine          TEXT    NOT NULL DEFAULT 'And',
                    Outcome          TEXT    NOT NULL DEFAULT 'Promoted',
                    Comment          TEXT    NOT NULL DEFAULT '',
                    IsActive         INTEGER NOT NULL DEFAULT 1
                );");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_promotionrules_SchoolId ON promotionrules(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_promotionrules_ClassId ON promotionrules(SchoolId, ClassId, RuleOrder);");
            SetSchemaVersion(conn, 63);
        }

        if (currentVersion < 64)
        {
            // v64: mark-entry progress page, gated by the same permissions
            // that open mark entry.
            Execute(conn, @"
                INSERT OR IGNORE INTO submodules
                    (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
                VALUES
                    (36, 5, 'ACA_MARK_PROGRESS', 'Mark Progress', 'AcademicsMarkProgress',
                     'ChartTimelineVariant', 6, 1);

                -- The same pair that opens mark entry. A teacher is narrowed to their own
                -- subjects by the page, not by the gate: scoping is a question about which
                -- rows they may see, and a permission cannot express it.
                INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId)
                VALUES (59, 36, 33),
                       (60, 36, 34);");
            SetSchemaVersion(conn, 64);
        }
        // Permissions 87 to 89 go to roles 1 and 2 as the usual 100+Id and 200+Id rows. The second
        // statement copies them to every role holding permission 56: base takes the highest
        // rolepermissions Id, and ROW_NUMBER, ordered by role then permission, adds 1, 2, 3 and so
        // on. With a highest Id of 1000 and roles 4 and 6 holding 56, role 4 gets 1001 to 1003 and
        // role 6 gets 1004 to 1006. NOT EXISTS drops pairs a role already holds before numbering.
        if (currentVersion < 65)
        {
            // v65: payroll permissions.
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (87, 'MANAGE_PAYROLL',  'Manage Payroll',  'Management', 'Create payroll periods, set pay grades and components, and generate payroll runs'),
                  (88, 'VIEW_PAYROLL',    'View Payroll',    'Management', 'View payroll periods, entries and payslips without being able to change them'),
                  (89, 'APPROVE_PAYROLL', 'Approve Payroll', 'Management', 'Approve or reject payroll entries and settle a payroll period');

                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (187, 1, 87), (188, 1, 88), (189, 1, 89),
                  (287, 2, 87), (288, 2, 88), (289, 2, 89);");

            // Every role that already holds permission 56 also gets the three
            // payroll permissions, numbered after the current highest id.
            Execute(conn, @"
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId)
                WITH base(m)            AS (SELECT COALESCE(MAX(Id), 0) FROM rolepermissions),
                     targets(Permission) AS (SELECT 87 UNION ALL SELECT 88 UNION ALL SELECT 89),
                     src(Role)           AS (SELECT DISTINCT RoleId FROM rolepermissions
                                              WHERE PermissionId = 56)
                SELECT (SELECT m FROM base)
                         + ROW_NUMBER() OVER (ORDER BY src.Role, targets.Permission),
                       src.Role,
                       targets.Permission
                  FROM src, targets
                 WHERE NOT EXISTS (SELECT 1 FROM rolepermissions held
                                    WHERE held.RoleId       = src.Role
                                      AND held.PermissionId = targets.Permission);");
            SetSchemaVersion(conn, 65);
        }

        // payrollhistory keeps one row per recorded change. ChangedAt, Source and BatchId are
        // required, and its indexes cover lookups by employee, period, event type and batch.
        if (currentVersion < 66)
        {
            // v66: payroll history, and who recorded what on an entry.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS payrollhistory (
                    Id              INTEGER NOT NULL PRIMARY KEY,
                    SchoolId        INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                    EventType       TEXT    NOT NULL,
                    EmployeeId      INTEGER,
                    PayrollPeriodId INTEGER,
                    PayrollEntryId  INTEGER,
                    Field           TEXT,
                    OldValue        TEXT,
                    NewValue        TEXT,
                    ChangedBy       INTEGER,
                    ChangedAt       TEXT    NOT NULL,
                    Source          TEXT    NOT NULL,
                    BatchId         TEXT    NOT NULL,
                    Notes           TEXT
                );

                CREATE INDEX IF NOT EXISTS IX_payrollhistory_SchoolId ON payrollhistory(SchoolId);
                CREATE INDEX IF NOT EXISTS IX_payrollhistory_Employee ON payrollhistory(SchoolId, EmployeeId, ChangedAt);
                CREATE INDEX IF NOT EXISTS IX_payrollhistory_Period   ON payrollhistory(SchoolId, PayrollPeriodId, ChangedAt);
                CREATE INDEX IF NOT EXISTS IX_payrollhistory_Event    ON payrollhistory(SchoolId, EventType, ChangedAt);
                CREATE INDEX IF NOT EXISTS IX_payrollhistory_Batch    ON payrollhistory(BatchId);");

            {
                // The creator and approver are nullable integers with no REFERENCES clause, added
                // only when missing.
                var cols = ColumnsOf(conn, "payrollentries");
                if (!cols.Contains("CreatedBy")) Execute(conn, "ALTER TABLE payrollentries ADD COLUMN CreatedBy INTEGER;");
                if (!cols.Contains("ApprovedBy")) Execute(conn, "ALTER TABLE payrollentries ADD COLUMN ApprovedBy INTEGER;");
                if (!cols.Contains("ApprovedAt")) Execute(conn, "ALTER TABLE payrollentries ADD COLUMN ApprovedAt TEXT;");
            }
            SetSchemaVersion(conn, 66);
        }

        if (currentVersion < 67)
        {
            // v67: the school's own bank account, printed on a payslip.
            // Nullable throughout: a school without an account keeps printing
            // without a bank block.
            {
                // Each of the six bank fields is added only if missing, so a repeated run adds
                // none.
                var cols = ColumnsOf(conn, "schoolreportprofiles");
                if (!cols.Contains("BankName"))          Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN BankName TEXT;");
                if (!cols.Contains("BankBranch"))        Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN BankBranch TEXT;");
                if (!cols.Contains("BankAddress"))       Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN BankAddress TEXT;");
                if (!cols.Contains("BankAccountName"))   Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN BankAccountName TEXT;");
                if (!cols.Contains("BankAccountNumber")) Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN BankAccountNumber TEXT;");
                if (!cols.Contains("BankSwift"))         Execute(conn, "ALTER TABLE schoolreportprofiles ADD COLUMN BankSwift TEXT;");
            }
            SetSchemaVersion(conn, 67);
        }

        if (currentVersion < 68)
        {
            // One design override per school, report type and design code; Patch and UpdatedAt are
            // required.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS reportdesignoverrides (
                    Id           INTEGER NOT NULL PRIMARY KEY,
                    SchoolId     INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    ReportTypeId INTEGER NOT NULL REFERENCES reporttypes(Id) ON DELETE CASCADE,
                    DesignCode   TEXT    NOT NULL,
                    Patch        TEXT    NOT NULL,
                    UpdatedAt    TEXT    NOT NULL,
                    UpdatedBy    INTEGER,
                    UNIQUE(SchoolId, ReportTypeId, DesignCode)
                );

                CREATE INDEX IF NOT EXISTS IX_reportdesignoverrides_SchoolId ON reportdesignoverrides(SchoolId);");
            SetSchemaVersion(conn, 68);
        }

        if (currentVersion < 69)
        {
            // Two sync-log indexes: pending rows by school, status and timing, and synced rows by
            // status and sync time.
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_synchronizationlogs_Pending
                    ON synchronizationlogs(SchoolId, Status, CreatedAt, NextAttemptAt);");

            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_synchronizationlogs_Synced
                    ON synchronizationlogs(Status, SyncedAt);");

            SetSchemaVersion(conn, 69);
        }

        if (currentVersion < 70)
        {
            // v70: username + email as the login identifier.
            // Normalise any empty/whitespace emails to NULL, then lower-case/trim
            // existing values. Add the partial unique index on a best-effort
            // basis (if duplicate non-NULL emails exist, skip it and continue).
            Execute(conn, "UPDATE users SET Email = NULL WHERE Email IS NOT NULL AND TRIM(Email) = '';");
            // Runs after the blank-to-NULL pass, so trimming cannot leave an empty string. Two
            // emails that differ only in case or surrounding spaces now hold the same value, which
            // is what can make the index below fail.
            Execute(conn, "UPDATE users SET Email = LOWER(TRIM(Email)) WHERE Email IS NOT NULL;");

            try
            {
                // The index is partial: NULL emails are left out of it, so any number of users may
                // have no email.
                Execute(conn, @"
                    CREATE UNIQUE INDEX IF NOT EXISTS UX_users_Email
                        ON users(Email) WHERE Email IS NOT NULL;");
            }
            catch (Exception)
            {
                // A pre-existing duplicate Email will cause the index creation to
                // throw a UNIQUE constraint violation. The application layer does
                // not depend on this index being enforced, so we continue.
            }

            SetSchemaVersion(conn, 70);
        }

        // One value per school, user and key; PreferenceValue may be NULL.
        if (currentVersion < 71)
        {
            // v71: per-user, per-school preferences (key/value).
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS userpreferences (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    UserId INTEGER NOT NULL REFERENCES users(Id) ON DELETE CASCADE,
                    PreferenceKey TEXT NOT NULL,
                    PreferenceValue TEXT,
                    UpdatedAt TEXT,
                    UNIQUE(SchoolId, UserId, PreferenceKey)
                );");

            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_userpreferences_SchoolId
                    ON userpreferences(SchoolId);");

            SetSchemaVersion(conn, 71);
        }

        if (currentVersion < 72)
        {
            // v72: Signed documents.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS schoolsigningkeys (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    KeyId INTEGER NOT NULL,
                    Secret TEXT NOT NULL,
                    CreatedAt TEXT NOT NULL,
                    RetiredAt TEXT
                );");
            // Index for finding a school's signing keys by KeyId.
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_schoolsigningkeys_School
                    ON schoolsigningkeys(SchoolId, KeyId);");

            // Code is unique per school. PeriodId defaults to 0, ScanCount starts at 0, and the
            // revoke and supersede columns start NULL.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS documentissues (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    Kind INTEGER NOT NULL,
                    SubjectId INTEGER NOT NULL,
                    PeriodId INTEGER NOT NULL DEFAULT 0,
                    AcademicYearId INTEGER,
                    Code TEXT NOT NULL,
                    IssuedAt TEXT NOT NULL,
                    IssuedBy INTEGER,
                    Headline INTEGER NOT NULL DEFAULT 0,
                    Snapshot TEXT,
                    SupersededAt TEXT,
                    RevokedAt TEXT,
                    RevokedBy INTEGER,
                    ScanCount INTEGER NOT NULL DEFAULT 0,
                    LastScannedAt TEXT,
                    UNIQUE(SchoolId, Code)
                );");
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_documentissues_Subject
                    ON documentissues(SchoolId, Kind, SubjectId, PeriodId);");

            SetSchemaVersion(conn, 72);
        }

        // The UNIQUE key covers school, year, employee, class and subject. SubjectId may be NULL
        // for a proposed subject, and SQLite treats NULLs as distinct, so that key does not block
        // two proposals for one class.
        if (currentVersion < 73)
        {
            // v73: teaching requests — the "Subject Registrations" workflow.
            //
            // A teacher registers a subject they teach (an existing one, or a
            // proposed new one) against a class. Pending gives no rights.
            //
            // EnrolledCount is stored at approval time and is for display only.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS teachingrequests (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
                    EmployeeId INTEGER NOT NULL REFERENCES employees(Id) ON DELETE CASCADE,
                    ClassId INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
                    SubjectId INTEGER REFERENCES subjects(Id) ON DELETE CASCADE,
                    ProposedTitle TEXT,
                    ProposedCode TEXT,
                    ProposedCategoryId INTEGER REFERENCES subjectcategories(Id) ON DELETE SET NULL,
                    Coefficient INTEGER NOT NULL DEFAULT 1,
                    TotalMark INTEGER,
                    Status TEXT NOT NULL DEFAULT 'Pending',
                    Note TEXT,
                    ReviewNote TEXT,
                    RequestedAt TEXT NOT NULL,
                    ReviewedBy INTEGER,
                    ReviewedAt TEXT,
                    SubjectRegistrationId INTEGER,
                    EnrolledCount INTEGER NOT NULL DEFAULT 0,
                    UNIQUE(SchoolId, AcademicYearId, EmployeeId, ClassId, SubjectId)
                );");
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_teachingrequests_SchoolStatus
                    ON teachingrequests(SchoolId, Status);");

            // Permissions 93/94. Requesting goes to Super Admin (1), School Admin (2),
            // Teacher (3), Head of Department (8) and Principal (9); approving to
            // roles 1, 2 and 9.
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (93, 'REQUEST_SUBJECT_TEACHING', 'Register Subjects I Teach',   'Academics', 'Tell the office which subjects you teach, and in which classes, for its approval'),
                  (94, 'APPROVE_SUBJECT_TEACHING', 'Approve Subject Registrations','Academics', 'Approve what teachers say they teach, and enrol their classes into those subjects');

                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId) VALUES
                  (1931, 1, 93), (1932, 1, 94),
                  (1933, 2, 93), (1934, 2, 94),
                  (1935, 3, 93),
                  (1936, 8, 93),
                  (1937, 9, 93), (1938, 9, 94);");

            // Submodule 37 and grants 1931 to 1938 are also inserted by EnsureSystemPermissions on
            // every start. With fixed Ids and INSERT OR IGNORE, whichever runs first creates them.
            Execute(conn, @"
                INSERT OR IGNORE INTO submodules
                    (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive) VALUES
                  (37, 5, 'ACA_SUBJECT_REQUESTS', 'Subject Registrations', 'AcademicsSubjectRequests', 'ClipboardCheck', 7, 1);");

            // The approval page must be gated, not just hidden from the menu:
            // MainLayout fails OPEN for an ungated route — every signed-in user
            // could reach it by URL.
            Execute(conn, @"
                INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId) VALUES
                  (61, 37, 94);");

            SetSchemaVersion(conn, 73);
        }

        // One value per school and setting key, enforced by the UNIQUE pair.
        if (currentVersion < 74)
        {
            // v74: schoolsettings — typed per-school configuration.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS schoolsettings (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    SettingKey TEXT NOT NULL,
                    SettingValue TEXT,
                    UpdatedAt TEXT,
                    UpdatedBy INTEGER,
                    UNIQUE(SchoolId, SettingKey)
                );");
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_schoolsettings_SchoolId
                    ON schoolsettings(SchoolId);");

            SetSchemaVersion(conn, 74);
        }

        // Gated at 78 and placed before the blocks for 79, 77, 76 and 75, so it runs first among
        // them.
        if (currentVersion < 78)
        {
            // v78: enrolment drop — students with no marks removed from a subject,
            // reversibly.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS enrolmentdrops (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    BatchId TEXT NOT NULL,
                    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
                    ClassId INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
                    SubjectId INTEGER NOT NULL REFERENCES subjects(Id) ON DELETE CASCADE,
                    ExamId INTEGER NOT NULL REFERENCES examinations(Id) ON DELETE CASCADE,
                    StudentId INTEGER NOT NULL REFERENCES students(Id) ON DELETE CASCADE,
                    TotalMark REAL,
                    DroppedBy INTEGER,
                    DroppedAt TEXT NOT NULL,
                    RestoredAt TEXT
                );");
            // The \n in the SQL text is a newline, which SQLite reads as whitespace.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_enrolmentdrops_Batch\n                                ON enrolmentdrops(SchoolId, BatchId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_enrolmentdrops_Recent\n                                ON enrolmentdrops(SchoolId, AcademicYearId, DroppedAt);");

            SetSchemaVersion(conn, 78);
        }

        // Compares against CurrentSchemaVersion, currently 79, and records it. Each insert selects
        // its values only when the rows it points at exist, so a database without module 2 adds
        // nothing and still records the version. EnsureSystemPermissions runs the same two inserts
        // on every start.
        if (currentVersion < CurrentSchemaVersion)
        {
            // v79: the Exams setup submodule and its gate, for established databases.
            Execute(conn, @"
                INSERT OR IGNORE INTO submodules
                    (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
                SELECT 39, 2, 'REG_EXAMS', 'Exams', 'RegistrationExams', 'CalendarEdit', 6, 1
                 WHERE EXISTS (SELECT 1 FROM modules WHERE Id = 2);");
            Execute(conn, @"
                INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId)
                SELECT 63, 39, 66
                 WHERE EXISTS (SELECT 1 FROM submodules   WHERE Id = 39)
                   AND EXISTS (SELECT 1 FROM permissions WHERE Id = 66);");

            SetSchemaVersion(conn, CurrentSchemaVersion);
        }

        // One number per school and user. Recording 77 after 79 leaves the version read back at
        // 79, since GetSchemaVersion takes the maximum.
        if (currentVersion < 77)
        {
            // v77: per-user WhatsApp numbers, kept in their own table.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS userwhatsapp (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    UserId INTEGER NOT NULL REFERENCES users(Id) ON DELETE CASCADE,
                    Number TEXT NOT NULL,
                    UpdatedAt TEXT,
                    UpdatedBy INTEGER,
                    UNIQUE(SchoolId, UserId)
                );");

            SetSchemaVersion(conn, 77);
        }

        // One exemption per school, year, class, subject and student. The lookup index covers that
        // key without the student.
        if (currentVersion < 76)
        {
            // v76: per-student average exemptions.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS subjectexemptions (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
                    ClassId INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
                    SubjectId INTEGER NOT NULL REFERENCES subjects(Id) ON DELETE CASCADE,
                    StudentId INTEGER NOT NULL REFERENCES students(Id) ON DELETE CASCADE,
                    Reason TEXT,
                    SetBy INTEGER,
                    SetAt TEXT,
                    UNIQUE(SchoolId, AcademicYearId, ClassId, SubjectId, StudentId)
                );");
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_subjectexemptions_Lookup
                    ON subjectexemptions(SchoolId, AcademicYearId, ClassId, SubjectId);");

            SetSchemaVersion(conn, 76);
        }

        // One deadline per exam per school. The extensions table below has no UNIQUE key, and its
        // EmployeeId and ClassId may be NULL.
        if (currentVersion < 75)
        {
            // v75: mark entry deadlines. A hard date, after which a teacher
            // cannot enter marks for the exam at all.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS markdeadlines (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    ExamId INTEGER NOT NULL REFERENCES examinations(Id) ON DELETE CASCADE,
                    ClosesAt TEXT NOT NULL,
                    Note TEXT,
                    SetBy INTEGER,
                    SetAt TEXT,
                    AnnouncedFor TEXT,
                    RemindedFor TEXT,
                    UNIQUE(SchoolId, ExamId)
                );");
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_markdeadlines_SchoolId
                    ON markdeadlines(SchoolId);");

            // An extension can be given per teacher and per class, so one of them
            // can have longer without moving the deadline for everyone.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS markdeadlineextensions (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    SchoolId INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    ExamId INTEGER NOT NULL REFERENCES examinations(Id) ON DELETE CASCADE,
                    EmployeeId INTEGER REFERENCES employees(Id) ON DELETE CASCADE,
                    ClassId INTEGER REFERENCES classes(Id) ON DELETE CASCADE,
                    ClosesAt TEXT NOT NULL,
                    Reason TEXT,
                    GrantedBy INTEGER,
                    GrantedAt TEXT
                );");
            Execute(conn, @"
                CREATE INDEX IF NOT EXISTS IX_markdeadlineextensions_SchoolExam
                    ON markdeadlineextensions(SchoolId, ExamId);");

            // Next after the highest permission id used so far (94).
            Execute(conn, @"
                INSERT OR IGNORE INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
                  (95, 'MANAGE_MARK_DEADLINES', 'Set Mark Entry Deadlines', 'Academics',
                   'Set and move the date after which teachers can no longer enter marks for an exam');");

            // Each grant is inserted only if its role exists, so a database without role 1, 2 or 9
            // skips that row. Ids 1939 to 1941 continue the four-digit range used by
            // EnsureSystemPermissions.
            Execute(conn, @"
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId)
                SELECT 1939, 1, 95 WHERE EXISTS (SELECT 1 FROM roles WHERE Id = 1);");
            Execute(conn, @"
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId)
                SELECT 1940, 2, 95 WHERE EXISTS (SELECT 1 FROM roles WHERE Id = 2);");
            Execute(conn, @"
                INSERT OR IGNORE INTO rolepermissions (Id, RoleId, PermissionId)
                SELECT 1941, 9, 95 WHERE EXISTS (SELECT 1 FROM roles WHERE Id = 9);");
            // Submodule 38 is created under module 5 only when that module exists, and gate 62
            // only when the submodule exists, so no gate row points at nothing.
            Execute(conn, @"
                INSERT OR IGNORE INTO submodules
                    (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive)
                SELECT 38, 5, 'ACA_MARK_DEADLINES', 'Mark Deadlines', 'AcademicsMarkDeadlines',
                       'CalendarClock', 8, 1
                WHERE EXISTS (SELECT 1 FROM modules WHERE Id = 5);");
            Execute(conn, @"
                INSERT OR IGNORE INTO submodulepermissions (Id, SubmoduleId, PermissionId)
                SELECT 62, 38, 95 WHERE EXISTS (SELECT 1 FROM submodules WHERE Id = 38);");

            SetSchemaVersion(conn, 75);
        }

        // v11: graderemarks + school-conduct session settings.
        if (currentVersion < 11)
        {
            // 1. Add IsRegular and SessionCode to sessions if absent.
            {
                // This block runs last of all, so on a database below 11 the sessions columns and
                // graderemarks appear only after every other step. The column set is read once and
                // both additions are checked against it.
                var colNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var pcCmd = conn.CreateCommand())
                {
                    pcCmd.CommandText = "PRAGMA table_info(sessions);";
                    using var r = pcCmd.ExecuteReader();
                    while (r.Read())
                    {
                        var n = r["name"]?.ToString();
                        if (!string.IsNullOrEmpty(n)) colNames.Add(n!);
                    }
                }

                if (!colNames.Contains("IsRegular"))
                    Execute(conn,
                        "ALTER TABLE sessions ADD COLUMN IsRegular INTEGER NOT NULL DEFAULT 1;");

                if (!colNames.Contains("SessionCode"))
                {
                    Execute(conn,
                        "ALTER TABLE sessions ADD COLUMN SessionCode TEXT NOT NULL DEFAULT '';");
                    // SessionCode is derived like ExamCode in migration 6: spaces removed, first
                    // three characters, upper-cased, so 'Term One' gives 'TER'. Only rows still
                    // holding the empty default are filled.
                    Execute(conn,
                        "UPDATE sessions SET SessionCode = UPPER(SUBSTR(REPLACE(SessionName,' ',''),1,3)) WHERE SessionCode = '';");
                }
            }

            // 2. Create graderemarks table if it does not exist yet.
            Execute(conn, @"
                CREATE TABLE IF NOT EXISTS graderemarks (
                    Id         INTEGER NOT NULL PRIMARY KEY,
                    SchoolId   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
                    ClassId    INTEGER REFERENCES classes(Id) ON DELETE CASCADE,
                    MinAverage REAL    NOT NULL,
                    MaxAverage REAL    NOT NULL,
                    RemarkEn   TEXT    NOT NULL DEFAULT '',
                    RemarkFr   TEXT    NOT NULL DEFAULT '',
                    Code       TEXT    NOT NULL DEFAULT '',
                    IsActive   INTEGER NOT NULL DEFAULT 1
                );");
            // graderemarks is created with Code already present, so a database first reaching this
            // step needs nothing from migration 59.
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_graderemarks_SchoolId ON graderemarks(SchoolId);");
            Execute(conn, "CREATE INDEX IF NOT EXISTS IX_graderemarks_ClassId  ON graderemarks(ClassId);");

            // Recording 11 last adds a low row, and the version read back stays the highest
            // already recorded.
            SetSchemaVersion(conn, 11);
        }
    }

    // =========================================================
    // Helpers
    // =========================================================

    private static int GetSchemaVersion(SqliteConnection conn)
    {
        // MAX over all recorded rows gives the version in force, however the rows were inserted.
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MAX(Version) FROM schema_version;";
            var result = cmd.ExecuteScalar();
            // An empty schema_version makes MAX return NULL, which is not a long, so the result is
            // 0. A missing table throws, and the catch also gives 0, so every migration runs.
            return result is long version ? (int)version : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Appends a row rather than updating one, so the table becomes a log of every step applied and
    /// a repeated step adds a duplicate number. The version is bound as a parameter, not spliced
    /// into the SQL.
    /// </summary>
    private static void SetSchemaVersion(SqliteConnection conn, int version)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO schema_version (Version) VALUES (@v);";
        cmd.Parameters.AddWithValue("@v", version);
        cmd.ExecuteNonQuery();
    }

    private static bool HasColumn(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info(@table);";
        cmd.Parameters.AddWithValue("@table", table);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (string.Equals(r["name"]?.ToString(), column, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Splits a script into single statements. Every '--' comment up to the line end is removed,
    /// the text is split on ';', and each non-blank piece runs on its own. 'CREATE TABLE a(x); --
    /// note' followed by 'CREATE INDEX i ON a(x);' runs two statements. Scripts must keep ';' and
    /// '--' out of quoted text and trigger bodies, because both would be cut there.
    /// </summary>
    private static void ApplyScript(SqliteConnection conn, string resourceName)
    {
        var script = Regex.Replace(LoadEmbeddedScript(resourceName), "--[^\\r\\n]*", string.Empty);
        foreach (var statement in script.Split(';'))
        {
            var sql = statement.Trim();
            // Blank pieces come from the final ';' and from lines that held only comments.
            if (!string.IsNullOrWhiteSpace(sql))
                Execute(conn, sql);
        }
    }

    /// <summary>
    /// The platform report catalog, rewritten from MySQL's <c>INSERT IGNORE</c>
    /// to SQLite's <c>INSERT OR IGNORE</c>.
    /// </summary>
    public static string SystemReportCatalogForSqlite()
    {
        // Ordinal, case-sensitive replacement over the whole text: every exact upper-case 'INSERT
        // IGNORE INTO' is rewritten, wherever it appears, and other spellings are left as they
        // are.
        return LoadEmbeddedScript(SystemReportCatalogResource)
            .Replace("INSERT IGNORE INTO", "INSERT OR IGNORE INTO", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads from the assembly that contains this class. A name that matches no resource throws
    /// InvalidOperationException instead of yielding an empty script.
    /// </summary>
    private static string LoadEmbeddedScript(string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                "Embedded SQL resource '" + resourceName + "' not found. Verify the file exists and its Build Action is 'Embedded Resource'.");
        // StreamReader decodes as UTF-8 unless a byte-order mark says otherwise.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Runs one SQL text with a fresh command and discards the row count; a text with several
    /// statements runs them all in order.
    /// </summary>
    private static void Execute(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every column name of the table in a case-insensitive set, so several names can be
    /// tested with one query. A missing table gives an empty set, which migrations 58 to 60 use as
    /// a presence test.
    /// </summary>
    private static HashSet<string> ColumnsOf(SqliteConnection conn, string table)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info(@table);";
        cmd.Parameters.AddWithValue("@table", table);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var n = r["name"]?.ToString();
            if (!string.IsNullOrEmpty(n)) columns.Add(n!);
        }
        return columns;
    }
}
