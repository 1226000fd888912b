/*
 * Packs a school's database and photo folders into one passphrase-encrypted SQLite file, and later
 * unpacks such a file into a staged database under this device's key. Export attaches the package
 * to the live database after VACUUM INTO has copied everything across, adds a table of photo
 * blobs, then records a manifest. Import first opens the package and validates that manifest, then
 * vacuums it into a fresh staged file and attaches that. It then removes the package's own tables,
 * trims the sync cursors, and writes the photos back to disk. Every database step runs through the
 * small Exec, Scalar and Count helpers at the end, over one connection per operation.
 */
using Microsoft.Data.Sqlite;

namespace ZalsaRen.Library.Services.DataTransfer;

/// <summary>
/// Writes and reads the standalone school-data package (.smschool).
///
/// A package is a single encrypted SQLite database, root-keyed with a
/// pass-phrase the operator picks for the transfer - it has nothing to do
/// with anyone's login. Inside it sit a manifest table and a table of the
/// photo files. We never copy the live database file: the WAL journal can
/// hold committed rows that are not in the main file yet, and shipping
/// the file alone would silently drop them. VACUUM INTO takes a
/// consistent snapshot through the engine instead.
/// </summary>
public static class SchoolDataPackage
{
    /// <summary>
    /// Written into every manifest; ReadManifestAsync refuses any package whose recorded format is
    /// above this value or below 1.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>Filename extension of a package.</summary>
    public const string FileExtension = ".smschool";

    /// <summary>
    /// The manifest is stored as Name/Value text rows in this table, so fields can be added without
    /// changing its columns.
    /// </summary>
    public const string ManifestTable = "_smpackage";
    /// <summary>
    /// One row per photo, keyed by folder category and bare file name; the photo bytes are stored
    /// as a BLOB.
    /// </summary>
    public const string FilesTable = "_smpackagefiles";

    /// <summary>The photo folders that belong with a school's data.</summary>
    private static readonly string[] FileCategories =
    {
        "StudentPhotos", "EmployeePhotos", "UserPhotos", "SchoolLogos", "PostImages"
    };

    // ===== Export =====

    /// <summary>
    /// Writes <paramref name="destinationPath"/> as a package. The live
    /// database is only checkpointed and exported out of, with the package
    /// attached alongside it, so a failure part-way leaves it as it was and
    /// only the half-written output file is cleaned up.
    /// </summary>
    public static async Task<SchoolDataManifest> ExportAsync(
        string livePath, string liveKey, string photoRoot,
        string destinationPath, string passphrase,
        string appVersion, string deviceId,
        IProgress<SchoolDataProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Checked before any file is touched, so a blank destination never reaches
        // DeleteDatabaseFiles.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // An empty passphrase is refused here, so a package is never written without a key.
        if (string.IsNullOrEmpty(passphrase))
            throw new ArgumentException("A package must have a passphrase.", nameof(passphrase));

        // A previous attempt, or another package at this name, must not be
        // mistaken for part of this one.
        DeleteDatabaseFiles(destinationPath);

        // This connection opens the live database with its own key; the package is only attached
        // to it, so every read and write goes through one connection.
        await using var conn = new SqliteConnection(Connect(livePath, liveKey));
        await conn.OpenAsync(ct);
        // TRUNCATE moves committed WAL pages into the main file and empties the journal before the
        // export reads from it.
        await ExecAsync(conn, "PRAGMA wal_checkpoint(TRUNCATE);", ct);

        progress?.Report(new SchoolDataProgress("database", 0, 1));
        try
        {
            // This must run before the two package tables are created; they are added afterwards
            // into "pkg" and so never exist in the live database.
            await VacuumIntoAsync(conn, destinationPath, passphrase, ct);
            // The package is then attached under the transfer passphrase, so everything written
            // to the alias "pkg" is encrypted with that passphrase rather than the live key.
            await AttachAsync(conn, destinationPath, passphrase, "pkg", ct);
            progress?.Report(new SchoolDataProgress("database", 1, 1));

            // The returned count covers only files actually written, so unreadable photos are left
            // out of the manifest's FileCount.
            var fileCount = await CopyFilesInAsync(conn, photoRoot, progress, ct);
            // The manifest is written last, so a package that has a complete manifest also has its
            // database and files in place.
            return await WriteManifestAsync(conn, appVersion, deviceId, fileCount, ct);
        }
        catch
        {
            // Don't leave a truncated .smschool lying around to be picked up.
            await TryDetachAsync(conn, "pkg");
            // Detaching first means the connection no longer holds the package open while its
            // files are deleted.
            DeleteDatabaseFiles(destinationPath);
            throw;
        }
        finally
        {
            // On the error path this is a second detach; TryDetachAsync swallows the resulting
            // SqliteException.
            await TryDetachAsync(conn, "pkg");
        }
    }

    private static async Task<int> CopyFilesInAsync(
        SqliteConnection conn, string photoRoot,
        IProgress<SchoolDataProgress>? progress, CancellationToken ct)
    {
        // The composite key means one name per category; the same file name may appear under two
        // different folders.
        await ExecAsync(conn, $@"CREATE TABLE pkg.{FilesTable} (
    Category TEXT NOT NULL,
    FileName TEXT NOT NULL,
    Content  BLOB NOT NULL,
    PRIMARY KEY (Category, FileName)
);", ct);

        // Gather the listing first so the progress total is real before the
        // first file is read.
        var found = new List<(string category, string path)>();
        foreach (var category in FileCategories)
        {
            var folder = Path.Combine(photoRoot, category);
            // A missing category folder is skipped, not an error, so a school with no logos still
            // exports.
            if (!Directory.Exists(folder)) continue;
            foreach (var path in Directory.EnumerateFiles(folder))
                found.Add((category, path));
        }

        var copied = 0;
        progress?.Report(new SchoolDataProgress("files", 0, found.Count));

        // One transaction around all the inserts means the photo blobs are committed together when
        // the loop ends.
        await using var tx = await conn.BeginTransactionAsync(ct);
        foreach (var (category, path) in found)
        {
            ct.ThrowIfCancellationRequested();
            byte[] data;
            // Unreadable files are skipped with continue, so copied is not incremented for them
            // and copied can end lower than found.Count.
            try { data = await File.ReadAllBytesAsync(path, ct); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A photo we cannot read should not sink the whole export.
                continue;
            }

            // Per-file command with explicit transaction assignment.
            await using (var cmd = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command to carry the connection's open
                // transaction explicitly, or executing it throws.
                cmd.Transaction = (SqliteTransaction?)tx;
                cmd.CommandText =
                    $"INSERT OR REPLACE INTO pkg.{FilesTable} (Category, FileName, Content) VALUES ($c, $f, $b);";
                cmd.Parameters.AddWithValue("$c", category);
                // Only the bare file name is stored; the category column records which folder it
                // came from, and RestoreFilesAsync rebuilds the path from both.
                cmd.Parameters.AddWithValue("$f", Path.GetFileName(path));
                cmd.Parameters.AddWithValue("$b", data);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            copied++;
            progress?.Report(new SchoolDataProgress("files", copied, found.Count));
        }
        await tx.CommitAsync(ct);
        return copied;
    }

    private static async Task<SchoolDataManifest> WriteManifestAsync(
        SqliteConnection conn, string appVersion, string deviceId, int fileCount,
        CancellationToken ct)
    {
        await ExecAsync(conn, $@"CREATE TABLE pkg.{ManifestTable} (
    Name  TEXT NOT NULL PRIMARY KEY,
    Value TEXT NOT NULL
);", ct);

        // user_version is read from main, the live database, and is the value StageImportAsync
        // later compares with the importing computer's schema version.
        var schemaVersion = await ScalarAsync<long>(conn, "PRAGMA main.user_version;", ct);
        // Only the lowest-Id school's name is recorded; with no schools the query returns NULL,
        // ScalarAsync yields null, and the name becomes "".
        var schoolName = await ScalarAsync<string?>(conn,
            "SELECT SchoolName FROM main.schools ORDER BY Id LIMIT 1;", ct) ?? "";
        // CountAsync returns 0 if a table is missing, so an unusual schema still produces a
        // manifest rather than failing the export.
        var schoolCount = await CountAsync(conn, "main", "schools", ct);
        var studentCount = await CountAsync(conn, "main", "students", ct);

        var manifest = new SchoolDataManifest(
            FormatVersion: FormatVersion,
            SchemaVersion: (int)schemaVersion,
            AppVersion: appVersion,
            ExportedAtUtc: DateTime.UtcNow,
            SchoolName: schoolName,
            ExportedByDeviceId: deviceId,
            SchoolCount: schoolCount,
            StudentCount: studentCount,
            FileCount: fileCount);

        // Every value is stored as text; the date uses the round-trip "O" format so
        // ReadManifestAsync can parse it back as UTC with RoundtripKind.
        var rows = new (string Name, string Value)[]
        {
            ("FormatVersion", manifest.FormatVersion.ToString()),
            ("SchemaVersion", manifest.SchemaVersion.ToString()),
            ("AppVersion", manifest.AppVersion),
            ("ExportedAtUtc", manifest.ExportedAtUtc.ToString("O")),
            ("SchoolName", manifest.SchoolName),
            ("ExportedByDeviceId", manifest.ExportedByDeviceId),
            ("SchoolCount", manifest.SchoolCount.ToString()),
            ("StudentCount", manifest.StudentCount.ToString()),
            ("FileCount", manifest.FileCount.ToString())
        };
        foreach (var (name, value) in rows)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"INSERT OR REPLACE INTO pkg.{ManifestTable} (Name, Value) VALUES ($n, $v);";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$v", value);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        return manifest;
    }

    // ===== Inspect =====

    /// <summary>
    /// Opens a package with its pass-phrase and reads the manifest, without
    /// applying anything. Throws <see cref="SchoolDataPackageException"/>
    /// with a user-facing message on a wrong pass-phrase or a file that is
    /// not a ZalsaRen package.
    /// </summary>
    public static async Task<SchoolDataManifest> ReadManifestAsync(
        string packagePath, string passphrase, CancellationToken ct = default)
    {
        // Checked first because the connection mode below is ReadWriteCreate, which would
        // otherwise create an empty database at a mistyped path.
        if (!File.Exists(packagePath))
            throw new SchoolDataPackageException("That file could not be found.");

        await using var conn = new SqliteConnection(Connect(packagePath, passphrase));
        try
        {
            await conn.OpenAsync(ct);
            // With SQLCipher the key is only tested when a page is first read, so this query is
            // what turns a wrong passphrase into an exception.
            await ExecAsync(conn, "SELECT count(*) FROM sqlite_master;", ct);
        }
        catch (SqliteException)
        {
            // Nothing in the first page decrypts to a header we recognise.
            // That is a wrong pass-phrase far more often than a corrupt
            // file, and it is what an operator needs to be told.
            throw new SchoolDataPackageException(
                "That passphrase does not open this file, or the file is not a ZalsaRen export.");
        }

        // Name lookup ignores case, and a repeated Name row simply overwrites the earlier value.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var cmd = conn.CreateCommand();
            // An unqualified name here reads the package itself, the only database on this
            // connection.
            cmd.CommandText = $"SELECT Name, Value FROM {ManifestTable};";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                values[reader.GetString(0)] = reader.GetString(1);
        }
        catch (SqliteException)
        {
            throw new SchoolDataPackageException(
                "This file opened, but it is not a ZalsaRen school data export.");
        }

        // A missing or non-numeric value becomes 0; for example, a package with no FormatVersion
        // row gets format 0 and is rejected by the check below.
        int IntOf(string name) => int.TryParse(values.GetValueOrDefault(name), out var v) ? v : 0;

        var manifest = new SchoolDataManifest(
            FormatVersion: IntOf("FormatVersion"),
            SchemaVersion: IntOf("SchemaVersion"),
            AppVersion: values.GetValueOrDefault("AppVersion", ""),
            ExportedAtUtc: DateTime.TryParse(values.GetValueOrDefault("ExportedAtUtc"), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                ? when : default,
            SchoolName: values.GetValueOrDefault("SchoolName", ""),
            ExportedByDeviceId: values.GetValueOrDefault("ExportedByDeviceId", ""),
            SchoolCount: IntOf("SchoolCount"),
            StudentCount: IntOf("StudentCount"),
            FileCount: IntOf("FileCount"));

        // For example, with FormatVersion 1, a package reading 2 is refused, and so is one reading
        // 0.
        if (manifest.FormatVersion is > FormatVersion or < 1)
            throw new SchoolDataPackageException(
                $"This file was written by a newer version of ZalsaRen (package format {manifest.FormatVersion}). " +
                "Update this computer before importing it.");

        return manifest;
    }

    // ===== Stage an import =====

    /// <summary>
    /// Copies a package into a fresh database at <paramref name="stagedPath"/>,
    /// encrypted with the device's own key and with the operator's
    /// pass-phrase stripped out, and restores the package's photo files.
    /// Applying the staged database is the caller's job.
    /// </summary>
    public static async Task<SchoolDataManifest> StageImportAsync(
        string packagePath, string passphrase,
        string stagedPath, string liveKey, string photoRoot,
        string deviceId, int currentSchemaVersion,
        IProgress<SchoolDataProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Reusing ReadManifestAsync means a wrong passphrase or a bad format fails here, before
        // any staged file is deleted or created.
        var manifest = await ReadManifestAsync(packagePath, passphrase, ct);

        // An older package schema is allowed through; only a newer one is refused here.
        if (manifest.SchemaVersion > currentSchemaVersion)
            throw new SchoolDataPackageException(
                $"This file comes from a newer version of ZalsaRen (database version {manifest.SchemaVersion}; " +
                $"this computer is on {currentSchemaVersion}). Update this computer, then import it.");

        // Clears a leftover stage and its WAL sidecars, so VACUUM INTO writes into an empty
        // file.
        DeleteDatabaseFiles(stagedPath);

        await using var conn = new SqliteConnection(Connect(packagePath, passphrase));
        await conn.OpenAsync(ct);
        try
        {
            progress?.Report(new SchoolDataProgress("database", 0, 1));
            // This copies everything in the package, including its two bookkeeping tables, which
            // are removed just below. The staged file is written and then attached under the
            // device key, so the copy is re-encrypted with that key and the passphrase stays only
            // on the package.
            await VacuumIntoAsync(conn, stagedPath, liveKey, ct);
            await AttachAsync(conn, stagedPath, liveKey, "staged", ct);

            // The package's own tables are this transfer's bookkeeping; they
            // must not ride along into the live database.
            await ExecAsync(conn, $"DROP TABLE IF EXISTS staged.{FilesTable};", ct);
            await ExecAsync(conn, $"DROP TABLE IF EXISTS staged.{ManifestTable};", ct);

            // Keep one sync cursor per school - the one furthest along - and
            // claim the remaining cursors for this device.
            await ExecAsync(conn, @"DELETE FROM staged.syncstate
 WHERE rowid NOT IN (
       SELECT MIN(s.rowid) FROM staged.syncstate s
        WHERE s.LastPullSeq = (SELECT MAX(t.LastPullSeq)
                                 FROM staged.syncstate t
                                WHERE t.SchoolId = s.SchoolId)
        GROUP BY s.SchoolId);", ct);
            // The delete above keeps, for each SchoolId, the lowest rowid among the rows with the
            // highest LastPullSeq: rows 3 (40), 5 (90) and 9 (90) leave only row 5. Every
            // surviving row then gets this device's id.
            await ExecAsync(conn, "UPDATE staged.syncstate SET DeviceId = $d;", ct,
                ("$d", deviceId));

            // Stamps the staged database with the schema version read from the manifest, which was
            // checked above to be no newer than currentSchemaVersion.
            await ExecAsync(conn, $"PRAGMA staged.user_version = {manifest.SchemaVersion};", ct);
            progress?.Report(new SchoolDataProgress("database", 1, 1));
        }
        catch
        {
            // A stage that failed halfway must not look like a usable one: the
            // caller's existence check would otherwise wave it through and
            // replace a good database with this. Delete the whole file and its
            // WAL sidecars, not just the main file.
            await TryDetachAsync(conn, "staged");
            DeleteDatabaseFiles(stagedPath);
            throw;
        }
        finally
        {
            // After this detach, the connection only has the package open again, which
            // RestoreFilesAsync reads from.
            await TryDetachAsync(conn, "staged");
        }

        // Photos are written after the staged database is complete and detached.
        await RestoreFilesAsync(conn, photoRoot, progress, ct);
        return manifest;
    }

    private static async Task RestoreFilesAsync(
        SqliteConnection conn, string photoRoot,
        IProgress<SchoolDataProgress>? progress, CancellationToken ct)
    {
        // Counted from main, the package, so the progress total matches the rows the reader will
        // return.
        var total = await CountAsync(conn, "main", FilesTable, ct);
        var done = 0;
        progress?.Report(new SchoolDataProgress("files", 0, total));

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT Category, FileName, Content FROM {FilesTable};";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            var category = reader.GetString(0);
            var fileName = reader.GetString(1);

            // Reject anything that could climb out of the photo folder. These
            // names go straight into a Path.Combine below.
            if (!IsSafeName(category) || !IsSafeName(fileName)) continue;

            var folder = Path.Combine(photoRoot, category);
            // Creates the category folder on first use; CreateDirectory does nothing if it already
            // exists.
            Directory.CreateDirectory(folder);
            // The blob is streamed from the reader into the file rather than loaded as a byte
            // array.
            await using var stream = reader.GetStream(2);
            // File.Create overwrites an existing photo of the same name, so importing replaces
            // rather than duplicates files.
            await using var file = File.Create(Path.Combine(folder, fileName));
            await stream.CopyToAsync(file, ct);
            done++;
            progress?.Report(new SchoolDataProgress("files", done, total));
        }
    }

    /// <summary>
    /// Rejects blank names, names over 255 characters, "." and "..", characters invalid in file
    /// names, either slash, and rooted paths, so a stored name can only name a direct child of its
    /// folder.
    /// </summary>
    public static bool IsSafeName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.Length <= 255 &&
        name != "." && name != ".." &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        !name.Contains('/') && !name.Contains('\\') &&
        !Path.IsPathRooted(name);

    // ===== Low-level helpers =====

    private static string Connect(string path, string key) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Password = key,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();

    // ATTACH ... KEY ... takes bound parameters in Microsoft.Data.Sqlite; the
    // alias cannot be one, so it comes only from constants in this file.
    private static Task AttachAsync(SqliteConnection conn, string path, string key, string alias,
        CancellationToken ct) =>
        ExecAsync(conn, $"ATTACH DATABASE $p AS {alias} KEY $k;", ct,
            ("$p", path), ("$k", key));

    // VACUUM INTO writes a consistent copy of the connection's main database to a new file; the
    // file URI's key parameter encrypts that copy with the given key.
    private static Task VacuumIntoAsync(SqliteConnection conn, string path, string key,
        CancellationToken ct) =>
        ExecAsync(conn, "VACUUM INTO $p;", ct,
            ("$p", new Uri(Path.GetFullPath(path)).AbsoluteUri + "?key=" + Uri.EscapeDataString(key)));

    private static async Task TryDetachAsync(SqliteConnection conn, string alias)
    {
        // CancellationToken.None makes sure the detach still runs when cleanup follows a
        // cancellation.
        try { await ExecAsync(conn, $"DETACH DATABASE {alias};", CancellationToken.None); }
        catch (SqliteException) { /* already detached */ }
    }

    private static async Task ExecAsync(SqliteConnection conn, string sql, CancellationToken ct,
        params (string Name, object Value)[] args)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);
        // All SQL statements except the manifest read and file reads go through here; parameters
        // are bound by name, while the SQL text is used exactly as given.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<T> ScalarAsync<T>(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var value = await cmd.ExecuteScalarAsync(ct);
        // NULL results map to default: 0 for long and null for string?, which callers rely on.
        if (value is null or DBNull) return default!;
        // SQLite integers arrive as long, so ChangeType converts them to the requested type.
        return (T)Convert.ChangeType(value, typeof(T));
    }

    private static async Task<int> CountAsync(SqliteConnection conn, string database, string table,
        CancellationToken ct)
    {
        // Any SqliteException, such as a missing table, counts as 0; a count larger than
        // int.MaxValue would not fit this cast.
        try { return (int)await ScalarAsync<long>(conn, $"SELECT COUNT(*) FROM {database}.{table};", ct); }
        catch (SqliteException) { return 0; }
    }

    /// <summary>Removes the database and its WAL sidecars.</summary>
    private static void DeleteDatabaseFiles(string path)
    {
        // The empty suffix removes the main file; the other two remove the WAL journal and
        // shared-memory sidecars that SQLite keeps beside it.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var candidate = path + suffix;
            if (File.Exists(candidate)) File.Delete(candidate);
        }
    }
}
