/*
 * Stores and reads monthly payroll periods for one school at a time; every query and statement is
 * scoped by SchoolId, so an Id belonging to another school never matches. Inserts and updates
 * stamp UTC timestamps on the object passed in and write the row. They then log the change to the
 * sync tracker, and a failing log call is swallowed so the database write still stands.
 * DeleteAsync opens a transaction, loads the period and counts its entries with a positive
 * AmountPaid, refusing the delete if any exist. Otherwise it deletes the row, logs to the sync
 * tracker and appends one history row before committing.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories
{
    /// <summary>
    /// Payroll-period persistence. Non-cash: a period only labels/gathers entries, so
    /// deleting one cascades its entries + audit rows. Total/paid/balance are derived by
    /// PayrollEntryRepository.GetPeriodSummaryAsync from the still-untouched posting
    /// tables — no figure here can ever influence a wallet balance.
    /// </summary>
    public class PayrollPeriodRepository : IPayrollPeriodRepository
    {
        private readonly IDataAccess _db;
        private readonly IIdGenerator _ids;
        private readonly ISyncTracker _sync;
        /// <summary>
        /// Optional; when null, deleted periods leave no history row because RecordDeletionAsync
        /// returns early.
        /// </summary>
        private readonly IPayrollHistoryRepository? _history;
        /// <summary>
        /// Connection name used on every call here, including the transaction opened by
        /// DeleteAsync.
        /// </summary>
        private const string ConnName = "Default";

        /// <summary>
        /// Shared column list for the three SELECTs, so each row maps onto PayrollPeriod by column
        /// name.
        /// </summary>
        private const string Cols =
            "Id, SchoolId, PeriodYear, PeriodMonth, PeriodName, StartDate, EndDate, Status, " +
            "ApprovedBy, ApprovedAt, Notes, CreatedAt, UpdatedAt";

        public PayrollPeriodRepository(
            IDataAccess db, IIdGenerator ids, ISyncTracker sync,
            IPayrollHistoryRepository? history = null)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _ids = ids ?? throw new ArgumentNullException(nameof(ids));
            _sync = sync ?? throw new ArgumentNullException(nameof(sync));
            _history = history;
        }

        public async Task<IEnumerable<PayrollPeriod>> GetBySchoolAsync(long schoolId)
        {
            // Newest period first: year descending, then month descending, so 2024/1 comes before
            // 2023/12.
            const string sql = "SELECT " + Cols + @"
                FROM payrollperiods
               WHERE SchoolId = @SchoolId
               ORDER BY PeriodYear DESC, PeriodMonth DESC;";
            return await _db.LoadDataAsync<PayrollPeriod, object>(sql, new { SchoolId = schoolId }, ConnName);
        }

        public async Task<PayrollPeriod?> GetByIdAsync(long schoolId, long id)
        {
            const string sql = "SELECT " + Cols + @"
                FROM payrollperiods
               WHERE SchoolId = @SchoolId AND Id = @Id;";
            // FirstOrDefault yields null when no row has this Id within this school.
            return (await _db.LoadDataAsync<PayrollPeriod, object>(sql, new { SchoolId = schoolId, Id = id }, ConnName)).FirstOrDefault();
        }

        public async Task<PayrollPeriod?> GetByYearMonthAsync(long schoolId, int year, int month)
        {
            const string sql = "SELECT " + Cols + @"
                FROM payrollperiods
               WHERE SchoolId = @SchoolId AND PeriodYear = @Year AND PeriodMonth = @Month;";
            // Returns the first period for that calendar year and month in the school, or null
            // when there is none.
            return (await _db.LoadDataAsync<PayrollPeriod, object>(sql,
                new { SchoolId = schoolId, Year = year, Month = month },
                ConnName)).FirstOrDefault();
        }

        public async Task<long> InsertAsync(long schoolId, PayrollPeriod period)
        {
            if (period == null) throw new ArgumentNullException(nameof(period));
            // The schoolId argument replaces whatever SchoolId the object carried, so the row
            // always lands in the caller's school.
            period.SchoolId = schoolId;
            // An Id is generated only when the caller supplied none (zero or negative); the
            // generator key is "payrollperiods", the lower-cased type name plus "s", scoped to the
            // school.
            if (period.Id <= 0) period.Id = await _ids.NextIdAsync(nameof(PayrollPeriod).ToLower() + "s", schoolId);
            // Both timestamps come from the clock, overwriting any values the caller set.
            period.CreatedAt = DateTime.UtcNow;
            period.UpdatedAt = DateTime.UtcNow;

            const string sql = @"
            INSERT INTO payrollperiods
                (Id, SchoolId, PeriodYear, PeriodMonth, PeriodName,
                 StartDate, EndDate, Status, ApprovedBy, ApprovedAt, Notes, CreatedAt, UpdatedAt)
            VALUES
                (@Id, @SchoolId, @PeriodYear, @PeriodMonth, @PeriodName,
                 @StartDate, @EndDate, @Status, @ApprovedBy, @ApprovedAt, @Notes, @CreatedAt, @UpdatedAt);";
            await _db.SaveDataAsync(sql, period, ConnName);
            // The sync log runs only after the row is saved; any exception from it is caught, so
            // the insert stands and the Id is still returned.
            try { await _sync.LogChangeAsync("payrollperiods", "INSERT", schoolId, period.Id, period); } catch { /* outbox best-effort */ }
            return period.Id;
        }

        public async Task<bool> UpdateAsync(long schoolId, PayrollPeriod period)
        {
            if (period == null) throw new ArgumentNullException(nameof(period));
            // UpdatedAt is stamped here. SchoolId and CreatedAt are not in the SET list, so they
            // never change, and the schoolId argument replaces the object's SchoolId so the WHERE
            // filter is scoped to the caller's school.
            period.SchoolId = schoolId;
            period.UpdatedAt = DateTime.UtcNow;
            const string sql = @"
            UPDATE payrollperiods
            SET PeriodYear = @PeriodYear, PeriodMonth = @PeriodMonth, PeriodName = @PeriodName,
                StartDate = @StartDate, EndDate = @EndDate, Status = @Status,
                ApprovedBy = @ApprovedBy, ApprovedAt = @ApprovedAt,
                Notes = @Notes, UpdatedAt = @UpdatedAt
            WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _db.SaveDataAsync(sql, period, ConnName);
            try { await _sync.LogChangeAsync("payrollperiods", "UPDATE", schoolId, period.Id, period); } catch { /* outbox best-effort */ }
            // Returns true whenever the statement runs without throwing, whether or not a row
            // matched.
            return true;
        }

        public async Task<PayrollPeriodDeletion> DeleteAsync(long schoolId, long id, PayrollActor? actor = null)
        {
            // One transaction spans the lookup, the paid-entry check, the delete and the history
            // write, and every exit path commits it.
            await using var tx = _db.BeginTransaction(ConnName);

            var period = await GetByIdAsync(schoolId, id);
            // A missing period commits the unused transaction and reports NotFound instead of
            // throwing.
            if (period == null) { await tx.CommitAsync(); return PayrollPeriodDeletion.NotFound; }

            // WARNING: hard-delete a PAID period is REFUSED. The entries (and the payroll
            // transaction evidence) would cascade away — destroying the only link between
            // a posted wallet debit and a person, i.e. Levy can no longer reconcile.
            // Posted payslips live on at Levy as salary vouchers; the ZalsaRen
            // payroll evidence for them must NOT be deleted.
            var paid = (await _db.LoadDataAsync<PaidTally, object>(
                @"SELECT COUNT(*) AS Entries, COALESCE(SUM(AmountPaid), 0) AS Total
                FROM payrollentries
               WHERE SchoolId = @SchoolId AND PayrollPeriodId = @Id AND AmountPaid > 0;",
                new { SchoolId = schoolId, Id = id }, ConnName)).First();
            // Entries counts only rows with AmountPaid > 0, and Total sums their AmountPaid, with
            // COALESCE giving 0 when none match. Any such entry blocks the delete: for example, 3
            // paid entries totalling 150000 return (false, 3, 150000) and nothing is removed.
            if (paid.Entries > 0)
            {
                // Nothing has been written at this point, so committing only closes the
                // transaction.
                await tx.CommitAsync();
                return new PayrollPeriodDeletion(false, paid.Entries, paid.Total, PostedToLevy: true);
            }

            const string sql = "DELETE FROM payrollperiods WHERE Id = @Id AND SchoolId = @SchoolId;";
            // Only the period row is targeted; the SchoolId filter leaves another school's period
            // with the same Id untouched.
            await _db.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
            try { await _sync.LogChangeAsync("payrollperiods", "DELETE", schoolId, id, new { Id = id }); } catch { /* outbox best-effort */ }

            // HISTORY is NOT deleted (contract rule) — it records the removal itself.
            await RecordDeletionAsync(schoolId, id, period, actor);
            // The commit comes last, after the delete, the sync log and the history append.
            await tx.CommitAsync();
            // A successful delete reports zero paid entries and a zero total.
            return new PayrollPeriodDeletion(true, 0, 0, PostedToLevy: true);
        }

        /// <summary>One history row per deleted period, written after the delete
        /// statement and before the transaction commits.</summary>
        private async Task RecordDeletionAsync(long schoolId, long periodId, PayrollPeriod period, PayrollActor? actor)
        {
            if (_history == null) return;
            await _history.AppendAsync(schoolId, new[]
            {
                new PayrollHistoryEntry
                {
                    // OldValue holds the status the period had before deletion and NewValue is
                    // null to mark removal. The period name goes into Notes because the period row
                    // itself is gone. Source falls back to "unknown" when no actor is given, and
                    // each call gets its own BatchId.
                    EventType = "PeriodDeleted",
                    PayrollPeriodId = periodId,
                    Field = "Status",
                    OldValue = period.Status,
                    NewValue = null,
                    ChangedBy = actor?.UserId,
                    Source = actor?.Source ?? "unknown",
                    BatchId = Guid.NewGuid().ToString(),
                    ChangedAt = DateTime.UtcNow,
                    Notes = period.PeriodName
                }
            });
        }

        /// <summary>
        /// Row shape for the paid-entry query: Entries receives the COUNT(*) alias and Total the
        /// summed AmountPaid.
        /// </summary>
        private sealed class PaidTally
        {
            public int Entries { get; set; }
            public long Total { get; set; }
        }
    }
}
