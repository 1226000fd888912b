/*
 * Loads a template's workbook from the application's Assets/DemoData folder into memory off the
 * calling thread and validates it before the database is touched. With the sync tracker suspended,
 * it opens one connection and switches on SQLite foreign keys. Inside a single transaction it
 * deletes any school carrying the template's Id, then inserts each sheet in ImportOrder through
 * GenericTableImporter. Progress snapshots go to the optional IProgress at workbook load, at
 * cleanup, at the start of each table and every 25 rows. Failures while reading, validating or
 * inside the transaction, cancellation included, come back as an ImportResult with IsSuccess false
 * instead of an exception. The tracker is resumed on every exit path once it has been suspended.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Services;
using Microsoft.Extensions.Logging;
using Dapper;
using ClosedXML.Excel;

namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// Orchestrates the import of a fully populated demo school from an Excel workbook
/// into any backend supported by <see cref="IDbConnectionFactory"/>.
///
/// Guarantees:
///   - Workbook is read ONCE into memory (dictionary keyed by sheet name).
///   - Tables are inserted in the dependency-safe topological order in <see cref="ImportOrder"/>.
///   - The workbook is validated before any DB write.
///   - The entire import runs inside a SINGLE transaction and rolls back on failure.
///   - A re-run cleanly replaces any existing data sharing the target SchoolId.
///   - Sync tracking is suspended for the duration of the import so the workbook does not
///     enqueue one sync record per inserted row.
/// </summary>
public sealed class DemoDataImportService : IDemoDataImportService
{
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ISyncTracker _syncTracker;
    private readonly ILogger<DemoDataImportService> _logger;
    private readonly ExcelWorkbookReader _reader;
    private readonly ImportValidationService _validator;
    private readonly DemoSchoolManager _schoolManager;

    /// <summary>
    /// Returns the fixed template list so callers can offer a choice; ImportAsync itself accepts
    /// any template object, not only these three.
    /// </summary>
    public IReadOnlyList<DemoSchoolTemplate> Templates => DemoSchoolTemplate.All;

    public DemoDataImportService(
        IDbConnectionFactory connectionFactory,
        ISyncTracker syncTracker,
        ILogger<DemoDataImportService> logger)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _syncTracker       = syncTracker       ?? throw new ArgumentNullException(nameof(syncTracker));
        _logger            = logger            ?? throw new ArgumentNullException(nameof(logger));
        // The reader, validator and school manager declare no fields, so one instance of each is
        // created here and reused by every import.
        _reader            = new ExcelWorkbookReader();
        _validator         = new ImportValidationService();
        _schoolManager     = new DemoSchoolManager();
    }

    /// <summary>
    /// A null template throws ArgumentNullException. Errors while opening the connection, enabling
    /// SQLite foreign keys or beginning the transaction are not turned into a result; they
    /// propagate to the caller after the finally block has resumed the tracker.
    /// </summary>
    public async System.Threading.Tasks.Task<ImportResult> ImportAsync(
        DemoSchoolTemplate template,
        IProgress<ImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(template);

        var stopwatch = Stopwatch.StartNew();
        // Running total of inserted rows over finished tables. It feeds CumulativeRows and the
        // final message, and it only advances once a whole table has been inserted.
        long cumulative = 0;

        // ----- 1. READ EXCEL (single pass, fully in memory) --------------------------------
        string workbookPath = Path.Combine(AppContext.BaseDirectory, "Assets", "DemoData", template.WorkbookFileName);
        _logger.LogInformation("[DemoImport] Loading workbook {Path}", workbookPath);
        // TotalTables is always ImportOrder.Count, which is 34, even when the workbook contains
        // fewer sheets.
        Report(progress, new ImportProgress
        {
            CurrentTable = "(workbook)",
            TotalTables  = ImportOrder.Count,
            Elapsed      = stopwatch.Elapsed,
            Message      = $"Loading workbook {template.WorkbookFileName}..."
        });

        // Checked up front so a missing asset gives a plain failure message; the reader repeats
        // the check and would otherwise throw FileNotFoundException.
        if (!File.Exists(workbookPath))
            return Fail($"Workbook not found: {workbookPath}", stopwatch.Elapsed);

        Dictionary<string, WorkbookSheet> sheets;
        try
        {
            // ClosedXML parsing is synchronous, so Task.Run keeps it off the caller's thread. The
            // token only stops the task from starting; a cancellation here lands in the catch
            // below and becomes a failed result.
            sheets = await System.Threading.Tasks.Task.Run(() => _reader.Read(workbookPath), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DemoImport] Failed to read workbook {Path}", workbookPath);
            return Fail($"Failed to read workbook: {ex.Message}", stopwatch.Elapsed);
        }

        _logger.LogInformation("[DemoImport] Detected {Count} sheets: {Names}",
            sheets.Count, string.Join(", ", sheets.Keys));

        // ----- 2. VALIDATE (before any write) ----------------------------------------------
        var validation = _validator.Validate(template, sheets);
        // Runs before the tracker is suspended and before any connection opens, so a rejected
        // workbook leaves both the database and the tracker untouched.
        if (!validation.IsValid)
        {
            _logger.LogError("[DemoImport] Validation failed: {Errors}", validation.BuildErrorMessage());
            return Fail($"Validation failed:{Environment.NewLine}{validation.BuildErrorMessage()}", stopwatch.Elapsed);
        }

        // ----- 3. SUSPEND SYNC TRACKER -----------------------------------------------------
        bool resumeTracker = !_syncTracker.IsSuspended;
        // resumeTracker is true only if the tracker was running beforehand. A suspension already
        // held by the caller is therefore left in place by the finally block, while Suspend itself
        // is called either way.
        _syncTracker.Suspend();

        try
        {
            using DbConnection connection = (DbConnection)_connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Must come before BeginTransactionAsync. With foreign keys on, SQLite enforces the
            // insert order and carries out the cascade delete of an older demo school, which it
            // otherwise skips.
            await EnableForeignKeysIfSqliteAsync(connection, cancellationToken).ConfigureAwait(false);

            using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // The cleanup delete and every insert share this transaction. If a re-import fails,
            // the rollback restores the previous copy of the demo school along with everything
            // else.
            try
            {
                // ----- 4. CLEANUP EXISTING DEMO DATA (CASCADE-friendly DELETE) -------------
                if (await _schoolManager.SchoolExistsAsync(connection, transaction, template.SchoolId).ConfigureAwait(false))
                {
                    _logger.LogInformation("[DemoImport] Existing demo school Id={Id} found — deleting (cascade).",
                        template.SchoolId);
                    Report(progress, new ImportProgress
                    {
                        CurrentTable = "(cleanup)",
                        TotalTables  = ImportOrder.Count,
                        Elapsed      = stopwatch.Elapsed,
                        Message      = $"Removing existing demo school '{template.DisplayName}'..."
                    });
                    await _schoolManager.DeleteSchoolAsync(connection, transaction, template.SchoolId).ConfigureAwait(false);
                }

                // ----- 5. INSERT IN TOPOLOGICAL ORDER --------------------------------------
                var importer = new GenericTableImporter(connection, transaction);

                // Sheet lookup ignores case, so a worksheet named Students matches students.
                // Tables missing from the workbook are skipped while tableIdx still advances, so
                // TableIndex can jump. Sheets whose names are not in ImportOrder are never read.
                for (int tableIdx = 0; tableIdx < ImportOrder.Count; tableIdx++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string tableName = ImportOrder[tableIdx];

                    if (!sheets.TryGetValue(tableName, out WorkbookSheet sheet))
                    {
                        _logger.LogDebug("[DemoImport] Skipping '{Table}' — not present in workbook.", tableName);
                        continue;
                    }

                    _logger.LogInformation("[DemoImport] Importing '{Table}' ({Rows} rows)...",
                        tableName, sheet.Rows.Count);

                    Report(progress, new ImportProgress
                    {
                        CurrentTable    = tableName,
                        TableIndex      = tableIdx,
                        TotalTables     = ImportOrder.Count,
                        TotalRows       = sheet.Rows.Count,
                        RowsProcessed   = 0,
                        CumulativeRows  = cumulative,
                        Elapsed         = stopwatch.Elapsed,
                        Message         = $"Importing {tableName} ({sheet.Rows.Count} rows)..."
                    });

                    // The callback receives the running count after each inserted row. With the
                    // throttle, a 60-row sheet reports at 25, 50 and 60. Progress<long> runs it on
                    // the synchronization context current when it was created, or on the thread
                    // pool when there is none.
                    long inserted = await importer.ImportSheetAsync(
                        tableName,
                        sheet,
                        new Progress<long>(rows =>
                        {
                            // Throttle progress reporting so large sheets do not flood the UI
                            // thread with one event per row.
                            if (rows % 25 == 0 || rows == sheet.Rows.Count)
                            {
                                Report(progress, new ImportProgress
                                {
                                    CurrentTable   = tableName,
                                    TableIndex     = tableIdx,
                                    TotalTables    = ImportOrder.Count,
                                    TotalRows      = sheet.Rows.Count,
                                    RowsProcessed  = rows,
                                    CumulativeRows = cumulative + rows,
                                    Elapsed        = stopwatch.Elapsed,
                                    Message        = $"Importing {tableName} ({rows}/{sheet.Rows.Count})..."
                                });
                            }
                        }),
                        cancellationToken).ConfigureAwait(false);

                    // inserted always equals sheet.Rows.Count at this point, because a failing row
                    // throws out of ImportSheetAsync instead of being skipped.
                    cumulative += inserted;
                }

                // ----- 6. COMMIT -----------------------------------------------------------
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                stopwatch.Stop();

                _logger.LogInformation("[DemoImport] Completed successfully. Inserted {Rows} rows in {Elapsed}.",
                    cumulative, stopwatch.Elapsed);

                // Elapsed is formatted as minutes and seconds. For example, 12345 rows over 67
                // seconds reads as "Imported 12,345 rows in 01:07." under an en-US culture.
                return new ImportResult
                {
                    IsSuccess          = true,
                    Message            = $"Imported {cumulative:N0} rows in {stopwatch.Elapsed:mm\\:ss}.",
                    TotalRowsInserted  = cumulative,
                    Elapsed            = stopwatch.Elapsed
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DemoImport] Failure during import — rolling back.");
                try
                {
                    // CancellationToken.None keeps an already cancelled token from aborting the
                    // rollback itself. A rollback failure is only logged, so the original error is
                    // still the one returned.
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception rbEx)
                {
                    _logger.LogError(rbEx, "[DemoImport] Rollback also failed.");
                }
                stopwatch.Stop();
                // For insert errors this message already names the table and worksheet row, as
                // built by GenericTableImporter.
                return Fail(ex.Message, stopwatch.Elapsed);
            }
        }
        finally
        {
            // Runs on every path after Suspend, including exceptions that escape to the caller.
            if (resumeTracker)
                _syncTracker.Resume();
        }
    }

    /// <summary>
    /// Forces FK enforcement on for SQLite connections ahead of the wrapping transaction. SQLite
    /// ignores <c>PRAGMA foreign_keys</c> set from inside an already-open transaction, so apply
    /// it once on the freshly-opened connection.
    /// </summary>
    private static async System.Threading.Tasks.Task EnableForeignKeysIfSqliteAsync(DbConnection conn, CancellationToken ct)
    {
        // Heuristic: provider type name contains "Sqlite" for both Microsoft.Data.Sqlite and
        // System.Data.SQLite. Postgres / MySQL do not benefit from this pragma.
        if (conn.GetType().Name.IndexOf("Sqlite", StringComparison.OrdinalIgnoreCase) < 0)
            return;
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static void Report(IProgress<ImportProgress>? progress, ImportProgress snapshot)
    {
        // A null sink means the caller wants no updates. Every call site passes a newly built
        // snapshot, so receivers may keep it.
        progress?.Report(snapshot);
    }

    /// <summary>
    /// TotalRowsInserted is left unset on every failure, even when some rows had been inserted
    /// before the rollback.
    /// </summary>
    private static ImportResult Fail(string message, TimeSpan elapsed) => new()
    {
        IsSuccess = false,
        Message   = message,
        Elapsed   = elapsed
    };

    /// <summary>
    /// Strict topological order used for insertion. Tables MUST be inserted in this exact order;
    /// the order respects every FK between demo-managed tables. Sheets in the workbook that are
    /// not listed here are not imported.
    /// </summary>
    public static readonly IReadOnlyList<string> ImportOrder = new[]
    {
        // --- Foundation ----
        "schools",
        "schoolregistration",
        "schoolstructure",
        "sessions",
        // --- Structure ----
        "departments",
        "options",
        "classes",
        "subjectcategories",
        "subjects",
        // --- Reference data ----
        "accounts",
        "fees",
        "services",
        // --- People and academic registrations ----
        "users",
        "userschools",
        "userschoolroles",
        "employees",
        "students",
        "parents",
        "studentregistration",
        // --- Academic instruments ----
        "subjectregistration",
        "subjectcompetences",
        "subjectteachers",
        "examinations",
        "examregistration",
        // --- Enrollments and fee/service registrations ----
        "courseenrollment",
        "schoolfees",
        "serviceregistration",
        "serviceenrollment",
        // --- Finance ----
        "collections",
        "payments",
        "discounts",
        // --- Marketing ----
        "posts",
        "postimages",
        // --- Settings ----
        "reportpreferences"
    };
}
