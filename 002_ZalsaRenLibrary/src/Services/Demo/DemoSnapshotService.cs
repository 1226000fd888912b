/*
 * Copies one school's rows into snapshot tables and later puts them back over that school.
 * CaptureAsync executes the SQL that DemoSnapshot builds for each table in CapturedTables, then
 * writes one row to `demosnapshot` with the school, time, schema version, table list and row
 * total. RestoreAsync needs that row, so a capture must come first. Before changing anything it
 * refuses if devices still sync the school, or if the schema version, table list or column layout
 * differ from the capture. It then deletes and re-inserts each table's rows in Tables order,
 * updates the school's own row, and does all of it in one transaction with foreign-key checks off.
 */
using System.Data;

using Dapper;

using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services.Demo;

/// <summary>
/// Captures and restores the public demo school.
///
/// Both directions live here so the set of tables is written once. Nothing in
/// either direction lists table names itself; it reads
/// <see cref="DemoSnapshot.CapturedTables"/> and <see cref="DemoSnapshot.Tables"/>.
/// </summary>
public sealed class DemoSnapshotService
{
    /// <summary>
    /// Shared by every public method, and each of those methods opens and disposes its own
    /// connection through it.
    /// </summary>
    private readonly IDataAccess _db;
    /// <summary>
    /// Name handed to OpenConnectionAsync, which is "Default" unless the caller passes another.
    /// </summary>
    private readonly string _connectionName;

    public DemoSnapshotService(IDataAccess db, string connectionName = "Default")
    {
        _db = db;
        _connectionName = connectionName;
    }

    // -----------------------------------------------------------------------
    // Capture
    // -----------------------------------------------------------------------

    /// <summary>
    /// Copies the school's current rows into the snapshot tables, replacing
    /// any earlier copy table by table, and records what was captured in the
    /// snapshot's metadata table.
    /// </summary>
    public async Task<DemoSnapshotInfo> CaptureAsync(
        long schoolId, Action<string>? log = null, CancellationToken ct = default)
    {
        // Zero and negative ids are rejected before any connection is opened.
        if (schoolId <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(schoolId), schoolId, "A demo school id must be positive.");

        using IDbConnection conn = await _db.OpenConnectionAsync(_connectionName);

        // A missing school fails here, before any earlier snapshot tables are touched.
        var exists = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM schools WHERE Id = @SchoolId;",
            new { SchoolId = schoolId });
        if (exists == 0)
            throw new InvalidOperationException(
                $"There is no school with id {schoolId}, so there is nothing to capture. " +
                "Check Demo__SchoolId against the schools table.");

        // A reset refuses while devices are still enrolled; warn about it now.
        int liveDevices = await LiveDeviceCountAsync(conn, schoolId);
        // Capture only warns, because a snapshot taken while devices are enrolled can still be
        // restored once they are gone.
        if (liveDevices > 0)
            log?.Invoke(
                $"WARNING: {liveDevices} device(s) still synchronise school {schoolId}. " +
                $"A reset will refuse while that is true -- revoke them or close its sync approval.");

        // Stored with the capture so VerifyAsync can refuse a restore after a migration.
        int schemaVersion = await ReadSchemaVersionAsync(conn);
        long rows = 0;

        // Each table is finished before the next one starts, and these statements run outside any
        // transaction, so a cancellation partway leaves the earlier tables already recopied.
        foreach (string table in DemoSnapshot.CapturedTables)
        {
            ct.ThrowIfCancellationRequested();

            // The SQL from DropSnapshotSql runs before the SQL from CaptureSql, so the copy step
            // always starts from the old copy's removal.
            await conn.ExecuteAsync(DemoSnapshot.DropSnapshotSql(table));
            await conn.ExecuteAsync(DemoSnapshot.CaptureSql(table, schoolId));

            // Counted from the copy rather than the live table, so the total reports what was
            // actually captured.
            long n = await conn.ExecuteScalarAsync<long>(
                $"SELECT COUNT(*) FROM `{DemoSnapshot.SnapshotTableFor(table)}`;");
            rows += n;
            // The name is left-aligned in 32 characters and the count right-aligned in 8 with
            // group separators, so 1234 rows prints as "   1,234" in an English culture.
            log?.Invoke($"{table,-32} {n,8:N0}");
        }

        // TableList comes from the same TableListFor call that VerifyAsync later compares against,
        // so those two strings match until CapturedTables changes.
        var info = new DemoSnapshotInfo(
            schoolId, DateTime.UtcNow, schemaVersion,
            DemoSnapshot.TableListFor(DemoSnapshot.CapturedTables), rows);

        await conn.ExecuteAsync(DemoSnapshot.CreateMetaTableSql());
        // Emptying the table before inserting keeps exactly one row, which ReadAsync requires.
        await conn.ExecuteAsync(
            "DELETE FROM `demosnapshot`;");
        // Dapper binds each @ parameter to the info property with the same name.
        await conn.ExecuteAsync(
            "INSERT INTO `demosnapshot`\n" +
            "    (SchoolId, CapturedAtUtc, SchemaVersion, TableList, RowsCaptured)\n" +
            "VALUES (@SchoolId, @CapturedAtUtc, @SchemaVersion, @TableList, @RowsCaptured);",
            info);

        return info;
    }

    /// <summary>
    /// What the last capture recorded, or null when one has never been taken.
    /// </summary>
    public async Task<DemoSnapshotInfo?> ReadAsync(CancellationToken ct = default)
    {
        using IDbConnection conn = await _db.OpenConnectionAsync(_connectionName);
        return await ReadAsync(conn, ct);
    }

    /// <summary>
    /// Shared by the public ReadAsync and by RestoreAsync, which reuses its open connection.
    /// </summary>
    private static async Task<DemoSnapshotInfo?> ReadAsync(IDbConnection conn, CancellationToken ct)
    {
        // Checks that the table exists first, so that querying a database that has never been
        // captured returns null instead of failing.
        long exists = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM information_schema.TABLES\n" +
            " WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @Name;",
            new { Name = "demosnapshot" });
        if (exists == 0) return null;

        var rows = (await conn.QueryAsync<DemoSnapshotInfo>(
            "SELECT SchoolId, CapturedAtUtc, SchemaVersion, TableList, RowsCaptured\n" +
            "  FROM `demosnapshot`;")).ToList();

        if (rows.Count == 0) return null;
        // With several rows there is no way to tell which school to reset, so this throws rather
        // than picking one.
        if (rows.Count > 1)
            throw new InvalidOperationException(
                $"`demosnapshot` holds {rows.Count} rows and should hold one. " +
                $"Refusing to guess which school to reset; take a fresh capture.");

        return rows[0];
    }

    // -----------------------------------------------------------------------
    // Restore
    // -----------------------------------------------------------------------

    /// <summary>
    /// Removes the rows of school <see cref="DemoSnapshotInfo.SchoolId"/> and
    /// copies the captured rows back.
    ///
    /// Runs the tables in <see cref="DemoSnapshot.Tables"/> order in one
    /// transaction, with referential checks switched off meanwhile.
    /// </summary>
    public async Task<DemoResetReport> RestoreAsync(
        Action<string>? log = null, CancellationToken ct = default)
    {
        using IDbConnection conn = await _db.OpenConnectionAsync(_connectionName);
        // Nothing below runs without a capture, and the school id comes only from that row.
        DemoSnapshotInfo? meta = await ReadAsync(conn, ct);
        if (meta is null)
            throw new InvalidOperationException(
                "No capture has been taken, so there is nothing to put back. " +
                "Run --demo-capture once, with the demo school set up the way visitors " +
                "should find it.");

        // Unlike capture, this refuses and nothing has been changed yet.
        int liveDevices = await LiveDeviceCountAsync(conn, meta.SchoolId);
        if (liveDevices > 0)
            throw new InvalidOperationException(
                $"School {meta.SchoolId} has {liveDevices} device(s) still enrolled for synchronisation. " +
                $"Resetting it would leave them holding records that no longer match the server, and the " +
                $"sync log would not explain the difference. Revoke the demo school's devices (or close " +
                $"its sync approval) before resetting it.");

        // Every schema check completes before the first delete.
        await VerifyAsync(conn, meta, ct);

        long deleted = 0;
        long restored = 0;

        // Read before foreign-key checks go off and before the transaction starts, then handed to
        // TenantRootUpdateSql for the schools row.
        List<string> tenantRootColumns = await ColumnsOfAsync(conn, "schools");

        // With checks off, rows can be deleted and re-inserted in Tables order without parent rows
        // having to exist first. The setting applies to the session, so it is made outside the
        // transaction and reset in the finally block.
        await conn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 0;");
        try
        {
            using IDbTransaction tx = conn.BeginTransaction();

            foreach (string table in DemoSnapshot.Tables)
            {
                ct.ThrowIfCancellationRequested();
                // Delete runs before restore for each table inside tx, so a restore never lands on
                // top of rows that are still present.
                int gone = await conn.ExecuteAsync(DemoSnapshot.DeleteSql(table, meta.SchoolId), null, tx);
                int back = await conn.ExecuteAsync(DemoSnapshot.RestoreSql(table), null, tx);
                deleted += gone;
                restored += back;
                // Tables with nothing removed and nothing added stay out of the log; otherwise 12
                // removed and 10 restored prints "-     12  +     10".
                if (gone != 0 || back != 0)
                    log?.Invoke($"{table,-32} -{gone,7:N0}  +{back,7:N0}");
            }

            // In tx with everything above, so a failure here cannot leave
            // classes deleted and their parent row not yet restored.
            await conn.ExecuteAsync(
                DemoSnapshot.TenantRootUpdateSql(tenantRootColumns, meta.SchoolId), null, tx);

            // If this is not reached, disposing tx rolls back every delete and insert above.
            tx.Commit();
        }
        finally
        {
            // Always back on, even after a failure or cancellation.
            try { await conn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 1;"); }
            catch { /* connection may already be gone */ }
        }

        // The table count is every entry in Tables, including those with no rows changed.
        return new DemoResetReport(meta.SchoolId, meta.CapturedAtUtc,
            DemoSnapshot.Tables.Count, deleted, restored);
    }

    /// <summary>
    /// Refuses when the capture no longer describes the database: a migration
    /// has run since it, or a captured table is now missing. Restoring old
    /// rows into a newer schema silently drops whatever the migration added.
    /// </summary>
    private static async Task VerifyAsync(
        IDbConnection conn, DemoSnapshotInfo meta, CancellationToken ct)
    {
        // A database with no schema_version rows reads as 0, the same way it did at capture.
        int now = await ReadSchemaVersionAsync(conn);
        if (now != meta.SchemaVersion)
            throw new InvalidOperationException(
                $"The capture was taken at schema version {meta.SchemaVersion} and the database is " +
                $"now at {now}. Take a fresh capture rather than putting old rows into a new schema.");

        // A quick case-insensitive string comparison; the set arithmetic below runs only to
        // explain a mismatch.
        if (!string.Equals(
                DemoSnapshot.TableListFor(DemoSnapshot.CapturedTables),
                meta.TableList,
                StringComparison.OrdinalIgnoreCase))
        {
            // With {a, b} recorded and {a, c} current, added is "c" and removed is "b", so the
            // message reads "; now also covered: c; no longer covered: b".
            var recorded = meta.Tables.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var current = DemoSnapshot.CapturedTables.ToHashSet(StringComparer.OrdinalIgnoreCase);
            string added = string.Join(", ", current.Except(recorded, StringComparer.OrdinalIgnoreCase));
            string removed = string.Join(", ", recorded.Except(current, StringComparer.OrdinalIgnoreCase));
            throw new InvalidOperationException(
                $"The set of tables the reset covers has changed since the capture was taken" +
                $"{(added.Length > 0 ? "; now also covered: " + added : string.Empty)}" +
                $"{(removed.Length > 0 ? "; no longer covered: " + removed : string.Empty)}. " +
                $"Restoring the rest would leave the school half put back. Take a fresh capture.");
        }

        // A captured table the live database no longer has, or whose columns
        // have moved, would make the restore either fail or write into the
        // wrong columns.
        //
        // One query for the lot rather than a pair of round-trips per table.
        var checkNames = DemoSnapshot.CapturedTables
            .SelectMany(t => new[] { t, DemoSnapshot.SnapshotTableFor(t) })
            .ToList();

        // Dapper expands @Names into one IN list holding every live and snapshot table name.
        var columnRows = await conn.QueryAsync<ColumnRow>(
            "SELECT TABLE_NAME AS TableName, COLUMN_NAME AS ColumnName\n" +
            "  FROM information_schema.COLUMNS\n" +
            " WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN @Names\n" +
            " ORDER BY TABLE_NAME, ORDINAL_POSITION;",
            new { Names = checkNames });

        // The ORDER BY keeps each list in column order, which the SequenceEqual check relies on.
        var columnsByTable = columnRows
            .GroupBy(c => c.TableName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(c => c.ColumnName).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // A table the information_schema did not return is missing.
        foreach (string table in DemoSnapshot.CapturedTables)
        {
            ct.ThrowIfCancellationRequested();

            string snap = DemoSnapshot.SnapshotTableFor(table);

            // The copy is checked before the live table, so a copy that was never made is reported
            // as a capture problem.
            if (!columnsByTable.TryGetValue(snap, out List<string>? snapCols))
                throw new InvalidOperationException(
                    $"The capture is missing its copy of `{table}`. Take a fresh capture.");
            if (!columnsByTable.TryGetValue(table, out List<string>? liveCols))
                throw new InvalidOperationException(
                    $"`{table}` is in the capture but no longer in the database. Take a fresh capture.");
            // Same columns in the same order, or old rows land in the wrong columns.
            if (!liveCols.SequenceEqual(snapCols, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"`{table}` has {liveCols.Count} column(s) and its copy has {snapCols.Count}, or they are " +
                    $"in a different order. Putting the copy back would write values into the wrong columns. " +
                    $"Take a fresh capture.");
        }
    }

    /// <summary>
    /// Live (non-revoked) device enrolments for a school. Zero when device
    /// registration has never been set up on this database.
    /// </summary>
    public async Task<int> CountLiveDevicesAsync(long schoolId, CancellationToken ct = default)
    {
        using IDbConnection conn = await _db.OpenConnectionAsync(_connectionName);
        // Lets callers check for enrolled devices before calling RestoreAsync, which would
        // otherwise refuse.
        return await LiveDeviceCountAsync(conn, schoolId);
    }

    private static async Task<int> LiveDeviceCountAsync(IDbConnection conn, long schoolId)
    {
        // A database without deviceregistry must not fail a reset over it.
        long tableExists = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM information_schema.TABLES\n" +
            " WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'deviceregistry';");
        // Without that table no device can be enrolled, so the count is 0.
        if (tableExists == 0) return 0;

        // A registration counts as live only while RevokedAt is NULL.
        return await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM deviceregistry WHERE SchoolId = @SchoolId AND RevokedAt IS NULL;",
            new { SchoolId = schoolId });
    }

    /// <summary>
    /// Returns the columns in ordinal order; an empty list means the table was not found.
    /// </summary>
    private static async Task<List<string>> ColumnsOfAsync(IDbConnection conn, string table)
        => (await conn.QueryAsync<string>(
            "SELECT COLUMN_NAME\n" +
            "  FROM information_schema.COLUMNS\n" +
            " WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @Name\n" +
            " ORDER BY ORDINAL_POSITION;",
            new { Name = table })).ToList();

    private static async Task<int> ReadSchemaVersionAsync(IDbConnection conn)
    {
        // MAX() is NULL until the schema_version table has a row.
        int? v = await conn.ExecuteScalarAsync<int?>("SELECT MAX(Version) FROM schema_version;");
        // A schema with no version rows therefore records and compares as 0.
        return v ?? 0;
    }

    /// <summary>
    /// The row total uses invariant grouping, so 12345 always prints as "12,345" whatever the
    /// current culture.
    /// </summary>
    public static string Describe(DemoSnapshotInfo info)
        => $"school {info.SchoolId}, captured {info.CapturedAtUtc:yyyy-MM-dd HH:mm} UTC, " +
           $"{info.Tables.Count} tables, {info.RowsCaptured.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} rows";

    /// <summary>
    /// Receives the aliased information_schema columns by name through Dapper.
    /// </summary>
    private sealed class ColumnRow
    {
        public string TableName { get; set; } = string.Empty;
        public string ColumnName { get; set; } = string.Empty;
    }
}
