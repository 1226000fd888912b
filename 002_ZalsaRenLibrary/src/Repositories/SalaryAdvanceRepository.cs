/*
 * Stores staff salary advances per school and derives how much of each has been repaid from the
 * payroll entry lines that point at it. Reads serve three callers: a management grid with employee
 * names, one employee's outstanding advances in oldest-first order, and a school-wide lookup
 * grouped by employee. Each insert, update or delete is written first and then logged to the sync
 * tracker under the table name, operation, school and row id. No write method here recalculates
 * AmountRecovered or Status; only RefreshRecoveryStateAsync does, so it must run after recovery
 * lines change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Persists salary advances (staff loans) and keeps each advance's recovery running balance in
/// sync with the payroll-entry lines that recover it. All access is scoped to a schoolId.
/// </summary>
public class SalaryAdvanceRepository : ISalaryAdvanceRepository
{
    private readonly IDataAccess _db;
    private readonly IIdGenerator _ids;
    private readonly ISyncTracker _sync;
    private const string ConnName = "Default";
    /// <summary>
    /// Shared select list for every query that maps straight onto SalaryAdvance; a new column must
    /// be added here and in the INSERT and UPDATE statements.
    /// </summary>
    private const string Cols = "Id, SchoolId, EmployeeId, PaymentId, AmountGranted, AmountRecovered, " +
                                "Instalments, GrantedOn, Status, Notes, CreatedAt";

    public SalaryAdvanceRepository(IDataAccess db, IIdGenerator ids, ISyncTracker sync)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }

    // ---------- queries ----------

    /// <summary>
    /// All advances for the school, with employee display data, for the management grid.
    /// Pass <c>outstandingOnly</c> to restrict to advances still owed.
    /// </summary>
    public async Task<IEnumerable<SalaryAdvanceRowDto>> GetBySchoolAsync(long schoolId, bool outstandingOnly = false)
    {
        // EmployeeName adds a space only when LastName is non-empty, so "Ana" and "Lee" give "Ana
        // Lee" while "Ana" with no last name gives "Ana". The inner joins drop advances whose
        // employee, userschools or users row is absent, and the LEFT JOIN keeps staff with no
        // department, whose DepartmentName is null. The outstanding filter needs both the status
        // and an unpaid balance, so a row still marked Outstanding but already repaid in full is
        // left out.
        var sql = @"
            SELECT
                sa.Id AS AdvanceId,
                sa.EmployeeId,
                (u.FirstName || CASE WHEN u.LastName IS NOT NULL AND u.LastName != '' THEN ' ' || u.LastName ELSE '' END) AS EmployeeName,
                d.DepartmentName,
                sa.AmountGranted,
                sa.AmountRecovered,
                sa.Instalments,
                sa.GrantedOn,
                sa.Status,
                sa.Notes
            FROM salaryadvances sa
            INNER JOIN employees e    ON e.Id  = sa.EmployeeId
            INNER JOIN userschools us ON us.Id = e.UserSchoolId
            INNER JOIN users u        ON u.Id  = us.UserId
            LEFT  JOIN departments d  ON d.Id  = e.DepartmentId
            WHERE sa.SchoolId = @SchoolId
              " + (outstandingOnly ? "AND sa.Status = 'Outstanding' AND sa.AmountRecovered < sa.AmountGranted" : "") + @"
            ORDER BY sa.GrantedOn DESC, u.FirstName, u.LastName;";

        return await _db.LoadDataAsync<SalaryAdvanceRowDto, object>(sql, new { SchoolId = schoolId },
            ConnName, isStoredProcedure: false);
    }

    /// <summary>Outstanding advances of one employee, oldest first — the cascade order used for recovery.</summary>
    public async Task<IEnumerable<SalaryAdvance>> GetOutstandingForEmployeeAsync(long schoolId, long employeeId)
    {
        // GrantedOn ascending gives the oldest-first order that recovery follows; advances granted
        // on the same date come back in no fixed order.
        var sql = $@"
            SELECT {Cols} FROM salaryadvances
            WHERE SchoolId = @SchoolId AND EmployeeId = @EmployeeId
              AND Status = 'Outstanding' AND AmountRecovered < AmountGranted
            ORDER BY GrantedOn;";
        return await _db.LoadDataAsync<SalaryAdvance, object>(sql, new { SchoolId = schoolId, EmployeeId = employeeId }, ConnName, isStoredProcedure: false);
    }

    /// <summary>
    /// Outstanding advances across the whole school, grouped by employee and ordered oldest first —
    /// loaded once so each staff row's projection is a cheap synchronous lookup.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, List<SalaryAdvance>>> GetOutstandingBySchoolAsync(long schoolId)
    {
        var sql = $@"
            SELECT {Cols} FROM salaryadvances
            WHERE SchoolId = @SchoolId
              AND Status = 'Outstanding' AND AmountRecovered < AmountGranted
            ORDER BY EmployeeId, GrantedOn;";
        // Sorting by EmployeeId and then GrantedOn matters because rows are appended to their
        // bucket in read order, so each list keeps the oldest-first order.
        var rows = await _db.LoadDataAsync<SalaryAdvance, object>(sql, new { SchoolId = schoolId }, ConnName, isStoredProcedure: false);

        // Employees with no outstanding advance get no key at all, so callers must use TryGetValue
        // rather than the indexer.
        var grouped = new Dictionary<long, List<SalaryAdvance>>();
        foreach (var r in rows)
        {
            if (!grouped.TryGetValue(r.EmployeeId, out var bucket))
            {
                bucket = new List<SalaryAdvance>();
                grouped[r.EmployeeId] = bucket;
            }
            bucket.Add(r);
        }
        return grouped;
    }

    // ---------- single-row ----------

    public async Task<SalaryAdvance?> GetByIdAsync(long schoolId, long id)
    {
        // The SchoolId filter means an id belonging to another school returns null.
        var sql = $@"SELECT {Cols} FROM salaryadvances WHERE SchoolId = @SchoolId AND Id = @Id;";
        return (await _db.LoadDataAsync<SalaryAdvance, object>(sql, new { SchoolId = schoolId, Id = id }, ConnName, isStoredProcedure: false)).FirstOrDefault();
    }

    public async Task<SalaryAdvance?> GetByPaymentIdAsync(long schoolId, long paymentId)
    {
        // If several advances share a PaymentId, the query has no ORDER BY, so which one is
        // returned is not fixed.
        var sql = $@"SELECT {Cols} FROM salaryadvances WHERE SchoolId = @SchoolId AND PaymentId = @PaymentId;";
        return (await _db.LoadDataAsync<SalaryAdvance, object>(sql, new { SchoolId = schoolId, PaymentId = paymentId }, ConnName, isStoredProcedure: false)).FirstOrDefault();
    }

    public async Task<long> InsertAsync(long schoolId, SalaryAdvance advance)
    {
        if (advance == null) throw new ArgumentNullException(nameof(advance));
        // The SchoolId parameter overrides whatever the caller set, and CreatedAt is always
        // stamped in UTC.
        advance.SchoolId = schoolId;
        advance.CreatedAt = DateTime.UtcNow;
        // A caller-supplied positive Id is kept; otherwise the generator supplies the next id for
        // this table and school.
        if (advance.Id <= 0)
            advance.Id = await _ids.NextIdAsync("salaryadvances", schoolId);

        var sql = @"
            INSERT INTO salaryadvances
                (Id, SchoolId, EmployeeId, PaymentId, AmountGranted, AmountRecovered,
                 Instalments, GrantedOn, Status, Notes, CreatedAt)
            VALUES
                (@Id, @SchoolId, @EmployeeId, @PaymentId, @AmountGranted, @AmountRecovered,
                 @Instalments, @GrantedOn, @Status, @Notes, @CreatedAt);";
        await _db.SaveDataAsync(sql, advance, ConnName, isStoredProcedure: false);
        // Any exception from the sync log is swallowed, so the saved row stays even when logging
        // fails.
        try { await _sync.LogChangeAsync("salaryadvances", "INSERT", schoolId, advance.Id, advance); } catch { }
        return advance.Id;
    }

    /// <summary>
    /// Saves an advance's editable fields.
    /// </summary>
    public async Task<bool> UpdateAsync(long schoolId, SalaryAdvance advance)
    {
        if (advance == null) throw new ArgumentNullException(nameof(advance));
        advance.SchoolId = schoolId;
        // CreatedAt is never rewritten. AmountRecovered and Status are saved as given, but the
        // next RefreshRecoveryStateAsync overwrites them for rows that are not cancelled.
        var sql = @"
            UPDATE salaryadvances SET
                EmployeeId      = @EmployeeId,
                PaymentId       = @PaymentId,
                AmountGranted   = @AmountGranted,
                AmountRecovered = @AmountRecovered,
                Instalments     = @Instalments,
                GrantedOn       = @GrantedOn,
                Status          = @Status,
                Notes           = @Notes
            WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _db.SaveDataAsync(sql, advance, ConnName, isStoredProcedure: false);
        try { await _sync.LogChangeAsync("salaryadvances", "UPDATE", schoolId, advance.Id, advance); } catch { }
        // Returns true even when no row matched the Id and SchoolId.
        return true;
    }

    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        var sql = "DELETE FROM salaryadvances WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _db.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName, isStoredProcedure: false);
        // Deletes are logged with a null payload; only the id identifies the row.
        try { await _sync.LogChangeAsync("salaryadvances", "DELETE", schoolId, id, null); } catch { }
        return true;
    }

    // ---------- balance ----------

    /// <summary>
    /// Recomputes every advance's running balance from its recovery lines rather than maintaining
    /// a counter by hand: <c>AmountRecovered</c> is the sum of every
    /// <c>payrollentrylines.SourceAdvanceId</c> that points at the advance (across all months), and
    /// <c>Status</c> is derived from it — <c>'Recovered'</c> once fully recovered, otherwise
    /// <c>'Outstanding'</c>. Cancelled advances are left as cancelled. Call after any change to the
    /// recovery lines.
    /// </summary>
    public async Task<int> RefreshRecoveryStateAsync(long schoolId)
    {
        // The correlated subquery sums every recovery line across all months. COALESCE turns an
        // empty sum into 0, so an advance whose lines were all removed falls back to nothing
        // recovered.
        var recoveredSql = @"
            UPDATE salaryadvances
            SET AmountRecovered = COALESCE((
                    SELECT SUM(l.Amount) FROM payrollentrylines l
                    WHERE l.SchoolId = salaryadvances.SchoolId
                      AND l.SourceAdvanceId = salaryadvances.Id), 0)
            WHERE SchoolId = @SchoolId AND Status <> 'Cancelled';";
        await _db.SaveDataAsync(recoveredSql, new { SchoolId = schoolId }, ConnName, isStoredProcedure: false);

        // This must run after the sum, because it reads the new AmountRecovered. For example, with
        // 500 granted and lines of 200 and 300, recovered is 500 and the status becomes Recovered.
        // If the 300 line is deleted, recovered is 200 and the status goes back to Outstanding.
        // Over-recovery, such as 600, still counts as Recovered.
        var statusSql = @"
            UPDATE salaryadvances
            SET Status = CASE
                    WHEN AmountRecovered >= AmountGranted THEN 'Recovered'
                    ELSE 'Outstanding'
                END
            WHERE SchoolId = @SchoolId AND Status <> 'Cancelled';";
        await _db.SaveDataAsync(statusSql, new { SchoolId = schoolId }, ConnName, isStoredProcedure: false);

        // Read back the recomputed rows and log each one so the new AmountRecovered/Status is synced.
        var rows = (await _db.LoadDataAsync<SalaryAdvance, object>($@"SELECT {Cols} FROM salaryadvances WHERE SchoolId = @SchoolId AND Status <> 'Cancelled';",
            new { SchoolId = schoolId }, ConnName, isStoredProcedure: false)).ToList();
        // Every non-cancelled row is logged, including rows whose values did not change. The
        // return value is the number of those rows, not the number changed.
        foreach (var r in rows)
        {
            try { await _sync.LogChangeAsync("salaryadvances", "UPDATE", schoolId, r.Id, r); } catch { }
        }
        return rows.Count;
    }
}
