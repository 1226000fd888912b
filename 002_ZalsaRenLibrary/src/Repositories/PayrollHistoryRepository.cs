/*
 * Records payroll audit events in the payrollhistory table and reads them back for one school,
 * with employee, editor and period names joined in. AppendAsync stamps each entry with the school,
 * a fresh id, a source passed through MarkWriteSources.Canonical and a timestamp when missing,
 * inserts the entries one at a time, then hands the whole list to the sync tracker in one call.
 * Every read appends its own condition, ordering and limit to one shared SELECT and runs it
 * through QueryAsync.
 */
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Dapper repository for the <c>payrollhistory</c> side table.
/// </summary>
/// <remarks>
/// <see cref="AppendAsync"/> never opens nor commits a transaction; its writes use
/// the same connection name and so take part in any transaction the caller holds.
/// </remarks>
public class PayrollHistoryRepository : IPayrollHistoryRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _ids;
    private readonly ISyncTracker? _sync;
    private readonly ILogger<PayrollHistoryRepository> _logger;

    private const string ConnName = "Default";

    /// <summary>
    /// Ends in the school filter with no ORDER BY, so appended text must begin with AND, ORDER BY
    /// or LIMIT; COALESCE turns a name whose joins find no row into an empty string rather than
    /// null.
    /// </summary>
    private const string BaseSelect = @"
        SELECT  ph.Id,
                ph.EventType,
                ph.EmployeeId,
                COALESCE(enm.FirstName || ' ' || COALESCE(enm.LastName, ''), '') AS EmployeeName,
                ph.PayrollPeriodId,
                COALESCE(per.PeriodName, '')                                     AS PeriodName,
                ph.PayrollEntryId,
                ph.Field,
                ph.OldValue,
                ph.NewValue,
                ph.ChangedBy,
                COALESCE(usr.FirstName || ' ' || COALESCE(usr.LastName, ''), '') AS ChangedByName,
                ph.ChangedAt,
                ph.Source,
                ph.BatchId,
                ph.Notes
          FROM  payrollhistory ph
          -- An employee's name lives on users, reached through userschools; employees
          -- itself carries no name. Two hops, and both are LEFT joins so a departed
          -- member of staff still has a readable history.
          LEFT  JOIN employees      emp ON emp.Id = ph.EmployeeId
          LEFT  JOIN userschools    eus ON eus.Id = emp.UserSchoolId
          LEFT  JOIN users          enm ON enm.Id = eus.UserId
          LEFT  JOIN users          usr ON usr.Id = ph.ChangedBy
          LEFT  JOIN payrollperiods per ON per.Id = ph.PayrollPeriodId
         WHERE  ph.SchoolId = @SchoolId";

    public PayrollHistoryRepository(
        IDataAccess dataAccess,
        IIdGenerator ids,
        ISyncTracker? sync = null,
        ILogger<PayrollHistoryRepository>? logger = null)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _sync = sync;
        // May be null despite the operator; its only use goes through ?., so without a logger the
        // warning is simply dropped.
        _logger = logger!;
    }

    /// <inheritdoc />
    public async Task<int> AppendAsync(
        long schoolId,
        IReadOnlyList<PayrollHistoryEntry> entries,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty list returns 0 without generating ids or calling the sync tracker.
        if (entries.Count == 0) return 0;

        var written = 0;
        foreach (var entry in entries)
        {
            // Checked before each row; rows already inserted stay written, since this method opens
            // no transaction.
            ct.ThrowIfCancellationRequested();
            // Entries are changed in place, so the caller's objects and the later sync call both
            // see the school, new id, source and timestamp.
            entry.SchoolId = schoolId;
            // Always overwrites any id the entry carried, unlike grade inserts, which keep a
            // positive id.
            entry.Id = await _ids.NextIdAsync("payrollhistory", schoolId);
            // Store the source in its canonical spelling.
            entry.Source = MarkWriteSources.Canonical(entry.Source);
            // Fills only a missing timestamp, so a ChangedAt set by the caller is kept.
            if (entry.ChangedAt == default) entry.ChangedAt = DateTime.UtcNow;

            const string sql = @"
            INSERT INTO payrollhistory
                (Id, SchoolId, EventType, EmployeeId, PayrollPeriodId, PayrollEntryId,
                 Field, OldValue, NewValue, ChangedBy, ChangedAt, Source, BatchId, Notes)
            VALUES
                (@Id, @SchoolId, @EventType, @EmployeeId, @PayrollPeriodId, @PayrollEntryId,
                 @Field, @OldValue, @NewValue, @ChangedBy, @ChangedAt, @Source, @BatchId, @Notes);";

            // Adds what SaveDataAsync reports for each insert to the returned count.
            written += await _dataAccess.SaveDataAsync(sql, entry, ConnName);
        }

        // Sync journal: one entry per batch; a failure here is logged, not thrown.
        if (_sync is not null)
        {
            try
            {
                // Sent once with the whole list after every row is written.
                await _sync.LogBatchChangeAsync("payrollhistory", "INSERT", schoolId, entries);
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so AppendAsync still returns the written count.
                _logger?.LogWarning(ex,
                    "PAYROLLHISTORY_SYNCLOG_FAILED: school {SchoolId}, {Count} row(s) recorded but not queued for sync.",
                    schoolId, entries.Count);
            }
        }

        return written;
    }

    /// <inheritdoc />
    public Task<List<PayrollHistoryRowDto>> GetForEmployeeAsync(long schoolId, long employeeId) =>
        QueryAsync(BaseSelect + @"
               AND ph.EmployeeId = @EmployeeId
             ORDER BY ph.ChangedAt DESC, ph.Id DESC;",
            new { SchoolId = schoolId, EmployeeId = employeeId });

    /// <inheritdoc />
    public Task<List<PayrollHistoryRowDto>> GetForPeriodAsync(long schoolId, long periodId) =>
        QueryAsync(BaseSelect + @"
               AND ph.PayrollPeriodId = @PeriodId
             ORDER BY ph.ChangedAt DESC, ph.Id DESC;",
            new { SchoolId = schoolId, PeriodId = periodId });

    /// <inheritdoc />
    public Task<List<PayrollHistoryRowDto>> GetBatchAsync(long schoolId, string batchId) =>
        QueryAsync(BaseSelect + @"
               AND ph.BatchId = @BatchId
             ORDER BY ph.Id;",
            new { SchoolId = schoolId, BatchId = batchId ?? string.Empty });

    /// <inheritdoc />
    public Task<List<PayrollHistoryRowDto>> GetRecentAsync(long schoolId, int limit = 200) =>
        QueryAsync(BaseSelect + @"
             ORDER BY ph.ChangedAt DESC, ph.Id DESC
             LIMIT @Limit;",
            new { SchoolId = schoolId, Limit = Clamp(limit) });

    /// <inheritdoc />
    public Task<List<PayrollHistoryRowDto>> GetPayChangesAsync(long schoolId, int limit = 200) =>
        QueryAsync(BaseSelect + @"
               AND ph.EventType IN (@Changed, @Created)
             ORDER BY ph.ChangedAt DESC, ph.Id DESC
             LIMIT @Limit;",
            new
            {
                SchoolId = schoolId,
                Changed  = "ProfileChanged",
                Created  = "ProfileCreated",
                Limit    = Clamp(limit)
            });

    /// <summary>
    /// Keeps the row limit within 1 to 2000: 0 or -5 becomes 1, 5000 becomes 2000 and 200 stays
    /// 200.
    /// </summary>
    private static int Clamp(int limit) =>
        limit < 1 ? 1 : (limit > 2000 ? 2000 : limit);

    /// <summary>
    /// Lists come back newest first with Id breaking ties on equal ChangedAt, except a batch, which
    /// is listed by Id; a null batch id is sent as an empty string, and pay changes keep only
    /// ProfileChanged and ProfileCreated events.
    /// </summary>
    private Task<List<PayrollHistoryRowDto>> QueryAsync(string sql, object parameters) =>
        _dataAccess.LoadDataAsync<PayrollHistoryRowDto, object>(sql, parameters, ConnName);
}
