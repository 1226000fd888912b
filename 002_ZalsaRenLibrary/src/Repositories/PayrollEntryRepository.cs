/*
 * Keeps a school's monthly salary entries in SQLite through IDataAccess, with Dapper mapping query
 * columns onto DTOs and models by name. Read methods project entries joined to employee, user,
 * department, grade, period and pay-profile rows for lists, history, reports and totals. Writes
 * create a header and its lines, move status, rebuild the paid amount from the payments table, or
 * delete a period's entries. Every successful write then reports to ISyncTracker, and a failure
 * there is swallowed so the database change still stands. Every query is scoped by SchoolId, so an
 * id from another school behaves as if it did not exist.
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

namespace ZalsaRen.Library.Repositories
{
    /// <summary>
    /// Stateless apart from its injected services, so one instance can serve any number of schools;
    /// each call names its school explicitly.
    /// </summary>
    public class PayrollEntryRepository : IPayrollEntryRepository
    {
        /// <summary>
        /// Runs every SQL statement; all calls pass ConnName as the connection name.
        /// </summary>
        private readonly IDataAccess _db;
        /// <summary>
        /// Hands out new row ids per table and school; used only when a caller leaves Id at zero or
        /// below.
        /// </summary>
        private readonly IIdGenerator _ids;
        /// <summary>
        /// Receives a change record after each successful insert, update or delete so other copies
        /// of the data can catch up.
        /// </summary>
        private readonly ISyncTracker _sync;

        private const string ConnName = "Default";
        /// <summary>
        /// Column list for reading a PayrollEntry header by id; it omits CreatedBy, ApprovedBy and
        /// ApprovedAt, so those are exposed only through the detail, history and personnel queries.
        /// </summary>
        private const string EntryCols =
            "Id, SchoolId, PayrollPeriodId, EmployeeId, GradeId, BaseSalary, GrossEarnings, TotalDeductions, NetSalary, Status, AmountPaid, PaymentDate, PaymentReference, Notes, CreatedAt";

        /// <summary>
        /// Detail projection: entries joined to employees, users,
        /// departments and grades.
        /// </summary>
        private const string DetailSelect = @"
        SELECT
            pe.Id               AS EntryId,
            pe.EmployeeId,
            (u.FirstName || CASE WHEN u.LastName IS NOT NULL AND u.LastName != '' THEN ' ' || u.LastName ELSE '' END) AS EmployeeName,
            d.DepartmentName,
            pe.GradeId,
            g.GradeName,
            pe.BaseSalary,
            pe.GrossEarnings,
            pe.TotalDeductions,
            pe.NetSalary,
            pe.Status,
            pe.CreatedBy,
            pe.AmountPaid,
            pe.PaymentDate,
            pe.PayrollPeriodId  AS PeriodId
        FROM payrollentries pe
        INNER JOIN employees e      ON e.Id        = pe.EmployeeId
        INNER JOIN userschools us   ON us.Id        = e.UserSchoolId
        INNER JOIN users u          ON u.Id         = us.UserId
        LEFT  JOIN departments d    ON d.Id         = e.DepartmentId
        LEFT  JOIN payrollgrades g  ON g.Id         = pe.GradeId";

        /// <summary>
        /// All three dependencies are required; a null one fails construction at once rather than
        /// at the first query.
        /// </summary>
        public PayrollEntryRepository(IDataAccess db, IIdGenerator ids, ISyncTracker sync)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _ids = ids ?? throw new ArgumentNullException(nameof(ids));
            _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        }

        /// <summary>
        /// Uses the shared detail projection, whose inner joins drop any entry whose employee,
        /// user-school link or user row is missing, while department and grade names come back null
        /// when absent. The name expression appends a space and the last name only when one exists,
        /// so a user with no last name shows the first name alone. Rows are sorted by first then
        /// last name.
        /// </summary>
        public async Task<IEnumerable<PayrollEntryDetailDto>> GetByPeriodAsync(long schoolId, long periodId)
        {
            string sql = DetailSelect + @"
            WHERE pe.SchoolId = @SchoolId AND pe.PayrollPeriodId = @PeriodId
            ORDER BY u.FirstName, u.LastName;";

            return await _db.LoadDataAsync<PayrollEntryDetailDto, object>(
                sql, new { SchoolId = schoolId, PeriodId = periodId }, ConnName);
        }

        /// <summary>
        /// Short labels pairing each entry with its employee name and period name, for pickers.
        /// Results are unordered and cover every period of the school; entries lacking a period,
        /// employee or user row are left out by the inner joins.
        /// </summary>
        public async Task<IEnumerable<PayrollEntryLabelDto>> GetEntryLabelsAsync(long schoolId)
        {
            string sql = @"
            SELECT
                pe.Id AS EntryId,
                (u.FirstName || CASE WHEN u.LastName IS NOT NULL AND u.LastName != '' THEN ' ' || u.LastName ELSE '' END) AS EmployeeName,
                pp.PeriodName
            FROM payrollentries pe
            INNER JOIN payrollperiods pp ON pp.Id = pe.PayrollPeriodId
            INNER JOIN employees e       ON e.Id  = pe.EmployeeId
            INNER JOIN userschools us    ON us.Id = e.UserSchoolId
            INNER JOIN users u           ON u.Id  = us.UserId
            WHERE pe.SchoolId = @SchoolId;";

            return await _db.LoadDataAsync<PayrollEntryLabelDto, object>(
                sql, new { SchoolId = schoolId }, ConnName);
        }

        /// <summary>
        /// Sums what is still owed on Approved entries whose period is not Archived. For example,
        /// net 50000 with 20000 paid adds 30000, while a fully paid entry is excluded by the
        /// NetSalary &gt; AmountPaid filter. COALESCE makes an empty match return 0 instead of
        /// NULL, so FirstOrDefault always reads a number.
        /// </summary>
        public async Task<long> GetCommittedOutstandingAsync(long schoolId)
        {
            string sql = @"
            SELECT COALESCE(SUM(pe.NetSalary - pe.AmountPaid), 0)
            FROM payrollentries pe
            INNER JOIN payrollperiods pp ON pp.Id = pe.PayrollPeriodId
            WHERE pe.SchoolId = @SchoolId
              AND pe.Status = 'Approved'
              AND pe.NetSalary > pe.AmountPaid
              AND pp.Status <> 'Archived';";

            return (await _db.LoadDataAsync<long, object>(
                sql, new { SchoolId = schoolId }, ConnName)).FirstOrDefault();
        }

        /// <summary>
        /// An employee's entries, newest period first by year then month, capped at take rows.
        /// Unlike the detail projection it adds the period name and the creator and approver
        /// columns. A take of 0 returns nothing, and SQLite treats a negative limit as no limit.
        /// </summary>
        public async Task<IEnumerable<PayrollEntryDetailDto>> GetRecentByEmployeeAsync(
            long schoolId, long employeeId, int take = 12)
        {
            string sql = @"
            SELECT
                pe.Id               AS EntryId,
                pe.EmployeeId,
                (u.FirstName || CASE WHEN u.LastName IS NOT NULL AND u.LastName != '' THEN ' ' || u.LastName ELSE '' END) AS EmployeeName,
                d.DepartmentName,
                pe.GradeId,
                g.GradeName,
                pe.BaseSalary,
                pe.GrossEarnings,
                pe.TotalDeductions,
                pe.NetSalary,
                pe.Status,
                pe.CreatedBy,
                pe.ApprovedBy,
                pe.ApprovedAt,
                pe.AmountPaid,
                pe.PaymentDate,
                pp.Id               AS PeriodId,
                pp.PeriodName
            FROM payrollentries pe
            INNER JOIN employees e      ON e.Id        = pe.EmployeeId
            INNER JOIN userschools us   ON us.Id        = e.UserSchoolId
            INNER JOIN users u          ON u.Id         = us.UserId
            LEFT  JOIN departments d    ON d.Id         = e.DepartmentId
            LEFT  JOIN payrollgrades g  ON g.Id         = pe.GradeId
            INNER JOIN payrollperiods pp ON pp.Id        = pe.PayrollPeriodId
            WHERE pe.SchoolId = @SchoolId AND pe.EmployeeId = @EmployeeId
            ORDER BY pp.PeriodYear DESC, pp.PeriodMonth DESC
            LIMIT @Take;";

            return await _db.LoadDataAsync<PayrollEntryDetailDto, object>(
                sql, new { SchoolId = schoolId, EmployeeId = employeeId, Take = take }, ConnName);
        }

        /// <summary>
        /// Report rows across a range of periods, each encoded as year times 100 plus month; month
        /// 3 of year Y becomes Y*100+3, so the range Y*100+1 to Y*100+12 covers exactly that year
        /// and BETWEEN includes both ends. Bank details come from the employee's pay profile and
        /// are null when there is none. Output is grouped by period, then department, then name.
        /// </summary>
        public async Task<IEnumerable<PayrollPersonnelRowDto>> GetPersonnelRowsAsync(
            long schoolId, int fromYearMonth, int toYearMonth)
        {
            string sql = @"
            SELECT
                pe.Id               AS EntryId,
                pe.EmployeeId,
                (u.FirstName || CASE WHEN u.LastName IS NOT NULL AND u.LastName != '' THEN ' ' || u.LastName ELSE '' END) AS EmployeeName,
                e.DepartmentId,
                d.DepartmentName,
                pe.GradeId,
                g.GradeName,
                pe.BaseSalary,
                pe.GrossEarnings,
                pe.TotalDeductions,
                pe.NetSalary,
                pe.Status,
                pe.CreatedBy,
                pe.ApprovedBy,
                pe.ApprovedAt,
                pe.AmountPaid,
                pe.PaymentDate,
                pe.PaymentReference,
                pp.Id               AS PeriodId,
                pp.PeriodName,
                pp.PeriodYear,
                pp.PeriodMonth,
                epp.BankName,
                epp.BankAccountNumber
            FROM payrollentries pe
            INNER JOIN payrollperiods pp      ON pp.Id  = pe.PayrollPeriodId
            INNER JOIN employees e            ON e.Id   = pe.EmployeeId
            INNER JOIN userschools us         ON us.Id  = e.UserSchoolId
            INNER JOIN users u                ON u.Id   = us.UserId
            LEFT  JOIN departments d          ON d.Id   = e.DepartmentId
            LEFT  JOIN payrollgrades g        ON g.Id   = pe.GradeId
            LEFT  JOIN employeepayprofile epp ON epp.EmployeeId = e.Id AND epp.SchoolId = pe.SchoolId
            WHERE pe.SchoolId = @SchoolId
              AND (pp.PeriodYear * 100 + pp.PeriodMonth) BETWEEN @FromYearMonth AND @ToYearMonth
            ORDER BY pp.PeriodYear, pp.PeriodMonth, d.DepartmentName, u.FirstName, u.LastName;";

            return await _db.LoadDataAsync<PayrollPersonnelRowDto, object>(sql,
                new { SchoolId = schoolId, FromYearMonth = fromYearMonth, ToYearMonth = toYearMonth }, ConnName);
        }

        /// <summary>
        /// Returns one row of four independent counts. The two profile checks look only at active
        /// employees and active profiles and ignore the month range; an employee with an active
        /// profile whose account number is empty after trimming counts as lacking bank details. The
        /// unpaid figures apply the range and count any status, Draft included. For example, nets
        /// of 30000 and 40000 with 10000 paid on the first give a count of 2 and a total of 60000.
        /// </summary>
        public async Task<PayrollExceptionsDto> GetExceptionsAsync(
            long schoolId, int fromYearMonth, int toYearMonth)
        {
            string sql = @"
            SELECT
                (SELECT COUNT(*)
                   FROM employees e
                   LEFT JOIN employeepayprofile p
                          ON p.EmployeeId = e.Id AND p.SchoolId = e.SchoolId AND p.IsActive = 1
                  WHERE e.SchoolId = @SchoolId AND e.IsActive = 1 AND p.Id IS NULL)
                  AS EmployeesWithoutPayProfile,

                (SELECT COUNT(*)
                   FROM employees e
                   INNER JOIN employeepayprofile p
                           ON p.EmployeeId = e.Id AND p.SchoolId = e.SchoolId AND p.IsActive = 1
                  WHERE e.SchoolId = @SchoolId AND e.IsActive = 1
                    AND (p.BankAccountNumber IS NULL OR TRIM(p.BankAccountNumber) = ''))
                  AS EmployeesWithoutBankDetails,

                -- Unpaid is measured against the money actually handed over rather
                -- than the workflow status, so a month settled in tranches counts
                -- only what is still owed instead of its whole net.
                (SELECT COUNT(*)
                   FROM payrollentries pe
                   INNER JOIN payrollperiods pp ON pp.Id = pe.PayrollPeriodId
                  WHERE pe.SchoolId = @SchoolId AND pe.AmountPaid < pe.NetSalary
                    AND (pp.PeriodYear * 100 + pp.PeriodMonth) BETWEEN @FromYearMonth AND @ToYearMonth)
                  AS UnpaidEntryCount,

                (SELECT COALESCE(SUM(pe.NetSalary - pe.AmountPaid), 0)
                   FROM payrollentries pe
                   INNER JOIN payrollperiods pp ON pp.Id = pe.PayrollPeriodId
                  WHERE pe.SchoolId = @SchoolId AND pe.AmountPaid < pe.NetSalary
                    AND (pp.PeriodYear * 100 + pp.PeriodMonth) BETWEEN @FromYearMonth AND @ToYearMonth)
                  AS UnpaidNetTotal;";

            var rows = await _db.LoadDataAsync<PayrollExceptionsDto, object>(sql,
                new { SchoolId = schoolId, FromYearMonth = fromYearMonth, ToYearMonth = toYearMonth }, ConnName);
            // The scalar subqueries always yield a row, but an empty DTO is returned as a fallback
            // so callers never receive null.
            return rows.FirstOrDefault() ?? new PayrollExceptionsDto();
        }

        /// <summary>
        /// Null when the id does not exist or belongs to a different school.
        /// </summary>
        public async Task<PayrollEntry?> GetByIdAsync(long schoolId, long id)
        {
            string sql = "SELECT " + EntryCols + @"
            FROM payrollentries
            WHERE SchoolId = @SchoolId AND Id = @Id;";
            var rows = await _db.LoadDataAsync<PayrollEntry, object>(sql, new { SchoolId = schoolId, Id = id }, ConnName);
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Lines come back grouped by LineType and alphabetical by component name within each type;
        /// an entry with no lines gives an empty sequence.
        /// </summary>
        public async Task<IEnumerable<PayrollEntryLine>> GetLinesAsync(long schoolId, long entryId)
        {
            string sql = @"
            SELECT Id, SchoolId, PayrollEntryId, ComponentId, ComponentName, LineType, Amount, SourceAdvanceId
            FROM payrollentrylines
            WHERE SchoolId = @SchoolId AND PayrollEntryId = @EntryId
            ORDER BY LineType, ComponentName;";
            return await _db.LoadDataAsync<PayrollEntryLine, object>(
                sql, new { SchoolId = schoolId, EntryId = entryId }, ConnName);
        }

        /// <summary>
        /// Insert the entry header and all of its earning / deduction lines.
        /// Returns the new entry id.
        /// </summary>
        public async Task<long> InsertWithLinesAsync(long schoolId, PayrollEntry entry, IList<PayrollEntryLine>? lines)
        {
            // The caller's entry and line objects are filled in place, so after the call they
            // carry their ids, school and creation time.
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            // The school argument wins over whatever SchoolId the entry held, so an entry cannot
            // be written under another school.
            entry.SchoolId = schoolId;
            // An id already set above zero is kept as given, which lets a caller insert with a
            // known id.
            if (entry.Id <= 0) entry.Id = await _ids.NextIdAsync("payrollentries", schoolId);
            // CreatedAt is always overwritten with the current UTC time; any value the caller
            // supplied is discarded.
            entry.CreatedAt = DateTime.UtcNow;

            string entrySql = @"
            INSERT INTO payrollentries
                (Id, SchoolId, PayrollPeriodId, EmployeeId, GradeId, BaseSalary, GrossEarnings,
                 TotalDeductions, NetSalary, Status, AmountPaid, PaymentDate, PaymentReference,
                 CreatedBy, Notes, CreatedAt)
            VALUES
                (@Id, @SchoolId, @PayrollPeriodId, @EmployeeId, @GradeId, @BaseSalary, @GrossEarnings,
                 @TotalDeductions, @NetSalary, @Status, @AmountPaid, @PaymentDate, @PaymentReference,
                 @CreatedBy, @Notes, @CreatedAt);";
            // The header is written first so the lines inserted after it point at an entry that
            // already exists.
            await _db.SaveDataAsync(entrySql, entry, ConnName);

            // A null line list inserts only the header; the totals on the header are stored as
            // given and not recomputed from the lines.
            if (lines != null)
            {
                string lineSql = @"
                INSERT INTO payrollentrylines
                    (Id, SchoolId, PayrollEntryId, ComponentId, ComponentName, LineType, Amount, SourceAdvanceId)
                VALUES
                    (@Id, @SchoolId, @PayrollEntryId, @ComponentId, @ComponentName, @LineType, @Amount, @SourceAdvanceId);";

                // Each line is tied to this entry and school before saving, and gets its own id
                // from the line table's sequence when it has none.
                foreach (var line in lines)
                {
                    line.SchoolId = schoolId;
                    line.PayrollEntryId = entry.Id;
                    if (line.Id <= 0) line.Id = await _ids.NextIdAsync("payrollentrylines", schoolId);
                    await _db.SaveDataAsync(lineSql, line, ConnName);
                }
            }

            // The sync record covers only the header; the lines are saved without their own change
            // records.
            try { await _sync.LogChangeAsync("payrollentries", "INSERT", schoolId, entry.Id, entry); } catch { }
            return entry.Id;
        }

        /// <summary>
        /// Moves an entry through the draft -> approved -> paid workflow.
        /// Approval stamps who pressed it and when; any other status clears
        /// both. Payment date and reference are always written as given.
        /// </summary>
        public async Task<bool> UpdateStatusAsync(long schoolId, long id, string status,
            DateTime? paymentDate = null, string? paymentReference = null, long? approvedBy = null)
        {
            // Approval is recognised regardless of case, but the status text is stored exactly as
            // passed.
            bool approving = string.Equals(status, "Approved", StringComparison.OrdinalIgnoreCase);
            string sql = @"
            UPDATE payrollentries
            SET Status           = @Status,
                PaymentDate      = @PaymentDate,
                PaymentReference = @PaymentReference,
                ApprovedBy       = @ApprovedBy,
                ApprovedAt       = @ApprovedAt
            WHERE Id = @Id AND SchoolId = @SchoolId;";
            // Every call overwrites both payment fields, so passing no date or reference clears
            // any stored ones. Only an approval keeps the approver and stamps the current UTC
            // time; moving to Paid, for example, sets both back to null.
            var rows = await _db.SaveDataAsync(sql, new
            {
                Id = id,
                SchoolId = schoolId,
                Status = status,
                PaymentDate = paymentDate,
                PaymentReference = paymentReference,
                ApprovedBy = approving ? approvedBy : null,
                ApprovedAt = approving ? (DateTime?)DateTime.UtcNow : null,
            }, ConnName);
            // Zero affected rows means no entry with that id in this school, so nothing is logged
            // and false is returned.
            if (rows == 0) return false;
            try { await _sync.LogChangeAsync("payrollentries", "UPDATE", schoolId, id, new { Id = id, Status = status, PaymentDate = paymentDate, ApprovedBy = approving ? approvedBy : null }); } catch { }
            return true;
        }

        /// <summary>
        /// Approved or paid entries for an employee that still have something
        /// left to hand over, oldest period first.
        /// </summary>
        public async Task<IEnumerable<PayrollEntryDetailDto>> GetPayableForEmployeeAsync(long schoolId, long employeeId)
        {
            // Includes Paid entries as well, since a status set to Paid directly can still have a
            // balance below the net. Results run oldest period first by year then month.
            string sql = @"
            SELECT
                pe.Id               AS EntryId,
                pe.EmployeeId,
                (u.FirstName || CASE WHEN u.LastName IS NOT NULL AND u.LastName != '' THEN ' ' || u.LastName ELSE '' END) AS EmployeeName,
                d.DepartmentName,
                pe.GradeId,
                g.GradeName,
                pe.BaseSalary,
                pe.GrossEarnings,
                pe.TotalDeductions,
                pe.NetSalary,
                pe.Status,
                pe.CreatedBy,
                pe.ApprovedBy,
                pe.ApprovedAt,
                pe.AmountPaid,
                pe.PaymentDate,
                pp.Id               AS PeriodId,
                pp.PeriodName
            FROM payrollentries pe
            INNER JOIN employees e       ON e.Id  = pe.EmployeeId
            INNER JOIN userschools us    ON us.Id = e.UserSchoolId
            INNER JOIN users u           ON u.Id  = us.UserId
            LEFT  JOIN departments d     ON d.Id  = e.DepartmentId
            LEFT  JOIN payrollgrades g   ON g.Id  = pe.GradeId
            INNER JOIN payrollperiods pp ON pp.Id = pe.PayrollPeriodId
            WHERE pe.SchoolId = @SchoolId
              AND pe.EmployeeId = @EmployeeId
              AND pe.Status IN ('Approved', 'Paid')
              AND pe.AmountPaid < pe.NetSalary
            ORDER BY pp.PeriodYear, pp.PeriodMonth;";

            return await _db.LoadDataAsync<PayrollEntryDetailDto, object>(
                sql, new { SchoolId = schoolId, EmployeeId = employeeId }, ConnName);
        }

        /// <summary>
        /// Recomputes an entry's settled total and last payment date from the
        /// payments that point at it, marks it Paid once that total covers the
        /// net, and returns a Paid entry to Approved when it no longer does.
        /// </summary>
        public async Task<bool> RefreshPaymentStateAsync(long schoolId, long entryId)
        {
            // Rebuilds the settled amount as the sum of the payments linked to this entry and the
            // payment date as the latest of their transaction dates. With no payments left the
            // amount becomes 0 and the date becomes NULL, since MAX over no rows is NULL.
            string recalc = @"
            UPDATE payrollentries
            SET AmountPaid = COALESCE((
                    SELECT SUM(p.AmountPaid) FROM payments p
                    WHERE p.SchoolId = @SchoolId AND p.PayrollEntryId = @Id), 0),
                PaymentDate = (
                    SELECT MAX(p.TransactionDate) FROM payments p
                    WHERE p.SchoolId = @SchoolId AND p.PayrollEntryId = @Id)
            WHERE Id = @Id AND SchoolId = @SchoolId;";
            // This step must run before the status update, because that update reads the
            // AmountPaid just rewritten here; in the other order it would judge the old total.
            await _db.SaveDataAsync(recalc, new { Id = entryId, SchoolId = schoolId }, ConnName);

            // Example: net 50000 with payments of 30000 and 20000 gives 50000 and becomes Paid,
            // from any status; if the 20000 payment is removed, the total falls to 30000 and a
            // Paid entry returns to Approved. A net of 0 is never promoted, and any other status
            // is left as it is.
            string close = @"
            UPDATE payrollentries
            SET Status = CASE
                    WHEN NetSalary > 0 AND AmountPaid >= NetSalary THEN 'Paid'
                    WHEN Status = 'Paid'                           THEN 'Approved'
                    ELSE Status
                END
            WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _db.SaveDataAsync(close, new { Id = entryId, SchoolId = schoolId }, ConnName);

            // The entry is re-read so the sync record carries the recomputed amount, date and
            // status; false means no such entry, in which case both updates matched nothing.
            var updated = await GetByIdAsync(schoolId, entryId);
            if (updated != null)
                try { await _sync.LogChangeAsync("payrollentries", "UPDATE", schoolId, entryId, updated); } catch { }
            return updated != null;
        }

        /// <summary>
        /// Deletes unpaid entries for a period and reports how many were removed
        /// versus how many were kept because they already hold payments. An
        /// entry with payments against it is a ledger, so it is never swept up.
        /// </summary>
        public async Task<(int Deleted, int Kept)> DeleteUnpaidByPeriodAsync(long schoolId, long periodId)
        {
            // All three statements share the AmountPaid <= 0 test, which must stay the same in
            // each or the counts, logged ids and deleted rows will disagree. Entries with any
            // positive paid amount are reported as kept.
            string countSql = @"
            SELECT
                (SELECT COUNT(*) FROM payrollentries
                  WHERE SchoolId = @SchoolId AND PayrollPeriodId = @PeriodId AND AmountPaid <= 0) AS Deleted,
                (SELECT COUNT(*) FROM payrollentries
                  WHERE SchoolId = @SchoolId AND PayrollPeriodId = @PeriodId AND AmountPaid  > 0) AS Kept;";
            // The counts query always returns one row; the empty fallback would yield zero for
            // both.
            var counts = (await _db.LoadDataAsync<DeleteCounts, object>(
                countSql, new { SchoolId = schoolId, PeriodId = periodId }, ConnName)).FirstOrDefault()
                ?? new DeleteCounts();

            // Ids are read before the delete because the rows, and so their ids, are gone once it
            // runs, and each one is needed for its own sync record.
            string idsSql = @"
            SELECT Id FROM payrollentries
            WHERE SchoolId = @SchoolId AND PayrollPeriodId = @PeriodId AND AmountPaid <= 0;";
            var ids = (await _db.LoadDataAsync<long, object>(
                idsSql, new { SchoolId = schoolId, PeriodId = periodId }, ConnName)).ToList();

            string deleteSql = @"
            DELETE FROM payrollentries
            WHERE SchoolId = @SchoolId AND PayrollPeriodId = @PeriodId AND AmountPaid <= 0;";
            await _db.SaveDataAsync(deleteSql, new { SchoolId = schoolId, PeriodId = periodId }, ConnName);

            foreach (var id in ids)
                try { await _sync.LogChangeAsync("payrollentries", "DELETE", schoolId, id, null); } catch { }

            // The pair reports what was counted before the delete ran, not the number of rows the
            // delete statement affected.
            return (counts.Deleted, counts.Kept);
        }

        /// <summary>
        /// Unconditionally removes every entry for a period and returns how
        /// many were removed.
        /// </summary>
        public async Task<int> DeleteByPeriodAsync(long schoolId, long periodId)
        {
            // Entries are removed whatever their status or paid amount.
            string idsSql = @"SELECT Id FROM payrollentries WHERE SchoolId = @SchoolId AND PayrollPeriodId = @PeriodId;";
            var ids = (await _db.LoadDataAsync<long, object>(
                idsSql, new { SchoolId = schoolId, PeriodId = periodId }, ConnName)).ToList();
            // An empty period returns 0 without running the delete or logging anything.
            if (ids.Count == 0) return 0;

            string sql = @"DELETE FROM payrollentries WHERE SchoolId = @SchoolId AND PayrollPeriodId = @PeriodId;";
            await _db.SaveDataAsync(sql, new { SchoolId = schoolId, PeriodId = periodId }, ConnName);

            // All removed ids are sent in a single batch record instead of one record per entry.
            try { await _sync.LogBatchChangeAsync("payrollentries", "DELETE", schoolId, ids); } catch { }
            return ids.Count;
        }

        /// <summary>
        /// Receives the two counts from the unpaid-delete query; its property names match that
        /// query's column aliases.
        /// </summary>
        private sealed class DeleteCounts
        {
            public int Deleted { get; set; }
            public int Kept { get; set; }
        }
    }
}
