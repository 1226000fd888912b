/*
 * Keeps one closing time per school and exam in the markdeadlines table, and any number of
 * extensions for a teacher, a class or both in markdeadlineextensions, all read and written
 * through IDataAccess. Every insert, update and delete of either table is followed by
 * ISyncTracker.LogChangeAsync with the table name, the operation, the school, the row id and the
 * row. New ids come from IIdGenerator, keyed by table and school. GetDeadlinesNeedingNoticeAsync
 * returns deadlines whose AnnouncedFor or RemindedFor stamp differs from ClosesAt.
 * MarkAnnouncedAsync and MarkRemindedAsync write the closing time passed in, so a deadline leaves
 * that list once both stamps match it.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Repositories;

public class MarkDeadlineRepository : IMarkDeadlineRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name passed to every IDataAccess call in this class.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>
    /// These names key the id generator and the sync log, and StampAsync builds its SQL from
    /// Deadlines, but the other queries spell the table names out, so renaming a table means
    /// changing both places.
    /// </summary>
    private const string Deadlines = "markdeadlines";
    private const string Extensions = "markdeadlineextensions";

    public MarkDeadlineRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    // =====================================================================
    // Reads
    // =====================================================================

    public async Task<IReadOnlyList<MarkDeadline>> GetDeadlinesAsync(
        long schoolId, IReadOnlyList<long> examIds)
    {
        // A null or empty list returns an empty result without a round trip to the database.
        if (examIds == null || examIds.Count == 0) return Array.Empty<MarkDeadline>();

        const string sql = @"
            SELECT Id, SchoolId, ExamId, ClosesAt, Note, SetBy, SetAt, AnnouncedFor, RemindedFor
            FROM markdeadlines
            WHERE SchoolId = @SchoolId AND ExamId IN @ExamIds;";

        // Distinct drops repeated exam ids before Dapper expands the array into one parameter per
        // element, so [3, 3, 5] becomes two parameters.
        var rows = await _dataAccess.LoadDataAsync<Row, object>(
            sql, new { SchoolId = schoolId, ExamIds = examIds.Distinct().ToArray() }, ConnName);
        return [.. rows.Select(ToDeadline)];
    }

    /// <summary>
    /// Same columns as GetDeadlinesAsync, with no exam filter: every deadline the school has.
    /// </summary>
    public async Task<IReadOnlyList<MarkDeadline>> GetAllDeadlinesAsync(long schoolId)
    {
        const string sql = @"
            SELECT Id, SchoolId, ExamId, ClosesAt, Note, SetBy, SetAt, AnnouncedFor, RemindedFor
            FROM markdeadlines
            WHERE SchoolId = @SchoolId;";

        var rows = await _dataAccess.LoadDataAsync<Row, object>(
            sql, new { SchoolId = schoolId }, ConnName);
        return [.. rows.Select(ToDeadline)];
    }

    public async Task<IReadOnlyList<MarkDeadlineExtension>> GetExtensionsAsync(
        long schoolId, IReadOnlyList<long> examIds)
    {
        // As in GetDeadlinesAsync, no exam ids means no query and an empty result.
        if (examIds == null || examIds.Count == 0) return Array.Empty<MarkDeadlineExtension>();

        const string sql = @"
            SELECT Id, SchoolId, ExamId, EmployeeId, ClassId, ClosesAt, Reason, GrantedBy, GrantedAt
            FROM markdeadlineextensions
            WHERE SchoolId = @SchoolId AND ExamId IN @ExamIds;";

        var rows = await _dataAccess.LoadDataAsync<ExtensionRow, object>(
            sql, new { SchoolId = schoolId, ExamIds = examIds.Distinct().ToArray() }, ConnName);
        return [.. rows.Select(r => new MarkDeadlineExtension(
            r.Id, r.SchoolId, r.ExamId, r.EmployeeId, r.ClassId,
            r.ClosesAt, r.Reason, r.GrantedBy, r.GrantedAt))];
    }

    // =====================================================================
    // Writes
    // =====================================================================

    public async Task SetDeadlineAsync(
        long schoolId, long examId, DateTime closesAt, string? note, long? setBy)
    {
        // One deadline per exam: replace rather than stack a second one on
        // top of the first.
        var existing = await FindDeadlineAsync(schoolId, examId);
        // Taken once in UTC and used as SetAt on whichever path runs.
        var now = DateTime.UtcNow;

        if (existing != null)
        {
            // Copying the old stamps still triggers a fresh notice, because they hold the old
            // closing time. If the time moves from T1 to T2, AnnouncedFor stays T1, which no
            // longer equals T2, so GetDeadlinesNeedingNoticeAsync returns the row again.
            // Re-setting the same time leaves the stamps equal, and no notice goes out.
            var updated = new Row
            {
                Id = existing.Id,
                SchoolId = schoolId,
                ExamId = examId,
                ClosesAt = closesAt,
                Note = note,
                SetBy = setBy,
                SetAt = now,
                // A new time is a new deadline - it owes fresh announcements,
                // even to people who were told about the old one.
                AnnouncedFor = existing.AnnouncedFor,
                RemindedFor = existing.RemindedFor,
            };
            // The row was located by school and exam; the update targets its Id, so ExamId and
            // SchoolId never change.
            await _dataAccess.SaveDataAsync(@"
                UPDATE markdeadlines
                   SET ClosesAt = @ClosesAt, Note = @Note, SetBy = @SetBy, SetAt = @SetAt,
                       AnnouncedFor = @AnnouncedFor, RemindedFor = @RemindedFor
                 WHERE Id = @Id;", updated, ConnName);
            // The sync log gets the row as written, including the kept stamps.
            await _syncTracker.LogChangeAsync(Deadlines, "UPDATE", schoolId, existing.Id, updated);
            return;
        }

        // On the insert path AnnouncedFor and RemindedFor stay null, so the new deadline appears
        // in GetDeadlinesNeedingNoticeAsync straight away.
        var row = new Row
        {
            Id = await _idGenerator.NextIdAsync(Deadlines, schoolId),
            SchoolId = schoolId,
            ExamId = examId,
            ClosesAt = closesAt,
            Note = note,
            SetBy = setBy,
            SetAt = now,
        };
        const string sql = @"
            INSERT INTO markdeadlines
                (Id, SchoolId, ExamId, ClosesAt, Note, SetBy, SetAt, AnnouncedFor, RemindedFor)
            VALUES
                (@Id, @SchoolId, @ExamId, @ClosesAt, @Note, @SetBy, @SetAt, @AnnouncedFor, @RemindedFor);";
        await _dataAccess.SaveDataAsync(sql, row, ConnName);
        await _syncTracker.LogChangeAsync(Deadlines, "INSERT", schoolId, row.Id, row);
    }

    public async Task<bool> ClearDeadlineAsync(long schoolId, long examId)
    {
        var existing = await FindDeadlineAsync(schoolId, examId);
        // No deadline for that exam returns false, with no delete and no sync entry.
        if (existing == null) return false;

        const string sql = "DELETE FROM markdeadlines WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { existing.Id, SchoolId = schoolId }, ConnName);
        // The logged payload is the row as it was read before the delete.
        await _syncTracker.LogChangeAsync(Deadlines, "DELETE", schoolId, existing.Id, existing);
        return true;
    }

    public async Task<long> GrantExtensionAsync(
        long schoolId, long examId, long? employeeId, long? classId,
        DateTime closesAt, string? reason, long? grantedBy)
    {
        // Either id or both may be given; closesAt is stored exactly as passed, with no comparison
        // to the exam's deadline.
        if (employeeId == null && classId == null)
        {
            throw new ArgumentException(
                "An extension must name a teacher, a class, or both. One naming "
                + "neither reopens mark entry for the whole school; move the "
                + "deadline instead.", nameof(employeeId));
        }

        var row = new ExtensionRow
        {
            Id = await _idGenerator.NextIdAsync(Extensions, schoolId),
            SchoolId = schoolId,
            ExamId = examId,
            EmployeeId = employeeId,
            ClassId = classId,
            ClosesAt = closesAt,
            Reason = reason,
            GrantedBy = grantedBy,
            GrantedAt = DateTime.UtcNow,
        };
        const string sql = @"
            INSERT INTO markdeadlineextensions
                (Id, SchoolId, ExamId, EmployeeId, ClassId, ClosesAt, Reason, GrantedBy, GrantedAt)
            VALUES
                (@Id, @SchoolId, @ExamId, @EmployeeId, @ClassId, @ClosesAt, @Reason, @GrantedBy, @GrantedAt);";
        await _dataAccess.SaveDataAsync(sql, row, ConnName);
        await _syncTracker.LogChangeAsync(Extensions, "INSERT", schoolId, row.Id, row);
        // The generated id is what WithdrawExtensionAsync takes to remove this extension.
        return row.Id;
    }

    public async Task<bool> WithdrawExtensionAsync(long schoolId, long extensionId)
    {
        const string find = @"
            SELECT Id, SchoolId, ExamId, EmployeeId, ClassId, ClosesAt, Reason, GrantedBy, GrantedAt
            FROM markdeadlineextensions
            WHERE SchoolId = @SchoolId AND Id = @Id LIMIT 1;";
        // The row is read first so that a missing id returns false without a delete, and so the
        // sync log can carry the row being removed.
        var rows = await _dataAccess.LoadDataAsync<ExtensionRow, object>(
            find, new { SchoolId = schoolId, Id = extensionId }, ConnName);
        var found = rows.FirstOrDefault();
        if (found == null) return false;

        const string del = "DELETE FROM markdeadlineextensions WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(del, new { Id = extensionId, SchoolId = schoolId }, ConnName);
        await _syncTracker.LogChangeAsync(Extensions, "DELETE", schoolId, extensionId, found);
        return true;
    }

    public async Task<IReadOnlyList<MarkDeadline>> GetDeadlinesNeedingNoticeAsync(
        CancellationToken ct = default)
    {
        // The query has no school filter, so it covers every school. A row is returned if either
        // stamp is null or differs from ClosesAt, so an announced but not yet reminded deadline
        // keeps coming back until both stamps are written.
        const string sql = @"
            SELECT Id, SchoolId, ExamId, ClosesAt, Note, SetBy, SetAt, AnnouncedFor, RemindedFor
            FROM markdeadlines
            WHERE AnnouncedFor IS NULL OR AnnouncedFor <> ClosesAt
               OR RemindedFor  IS NULL OR RemindedFor  <> ClosesAt;";

        var rows = await _dataAccess.LoadDataAsync<Row, object>(sql, new { }, ConnName);
        return [.. rows.Select(ToDeadline)];
    }

    public async Task MarkAnnouncedAsync(long schoolId, long deadlineId, DateTime closesAt, CancellationToken ct = default)
        => await StampAsync("AnnouncedFor", schoolId, deadlineId, closesAt);

    public async Task MarkRemindedAsync(long schoolId, long deadlineId, DateTime closesAt, CancellationToken ct = default)
        => await StampAsync("RemindedFor", schoolId, deadlineId, closesAt);

    /// <summary>
    /// column is interpolated into the SQL text rather than bound as a parameter. Its only callers
    /// are the two wrappers above, which pass fixed column names.
    /// </summary>
    private async Task StampAsync(string column, long schoolId, long deadlineId, DateTime closesAt)
    {
        // The value must be the closing time this announcement was sent FOR,
        // not "sent" - comparing for equality is what lets a re-set deadline
        // re-announce. A boolean would keep the old deadline's entry.
        var sql = $@"UPDATE {Deadlines} SET {column} = @ClosesAt
                WHERE Id = @Id AND SchoolId = @SchoolId;";
        // Matching on SchoolId as well as Id means a deadline id paired with the wrong school
        // updates nothing. This stamp write is not sent to the sync tracker.
        await _dataAccess.SaveDataAsync(sql,
            new { Id = deadlineId, SchoolId = schoolId, ClosesAt = closesAt }, ConnName);
    }

    // =====================================================================
    // Internal lookups
    // =====================================================================

    private async Task<Row?> FindDeadlineAsync(long schoolId, long examId)
    {
        const string sql = @"
            SELECT Id, SchoolId, ExamId, ClosesAt, Note, SetBy, SetAt, AnnouncedFor, RemindedFor
            FROM markdeadlines
            WHERE SchoolId = @SchoolId AND ExamId = @ExamId LIMIT 1;";
        var rows = await _dataAccess.LoadDataAsync<Row, object>(
            sql, new { SchoolId = schoolId, ExamId = examId }, ConnName);
        // Returns null when the exam has no deadline; LIMIT 1 takes a single row even if more
        // match.
        return rows.FirstOrDefault();
    }

    private static MarkDeadline ToDeadline(Row r) => new(
        r.Id, r.SchoolId, r.ExamId, r.ClosesAt, r.Note, r.SetBy, r.SetAt,
        r.AnnouncedFor, r.RemindedFor);

    /// <summary>
    /// Dapper fills the properties from columns of the same name, and the instance is also the
    /// payload handed to the sync tracker.
    /// </summary>
    public sealed class Row
    {
        public long Id { get; set; }
        public long SchoolId { get; set; }
        public long ExamId { get; set; }
        public DateTime ClosesAt { get; set; }
        public string? Note { get; set; }
        public long? SetBy { get; set; }
        public DateTime? SetAt { get; set; }
        /// <summary>
        /// AnnouncedFor and RemindedFor hold the closing time a notice was sent for, not the moment
        /// it was sent.
        /// </summary>
        public DateTime? AnnouncedFor { get; set; }
        public DateTime? RemindedFor { get; set; }
    }

    /// <summary>
    /// GrantExtensionAsync always sets at least one of EmployeeId and ClassId; reads return
    /// whatever the table holds.
    /// </summary>
    public sealed class ExtensionRow
    {
        public long Id { get; set; }
        public long SchoolId { get; set; }
        public long ExamId { get; set; }
        public long? EmployeeId { get; set; }
        public long? ClassId { get; set; }
        public DateTime ClosesAt { get; set; }
        public string? Reason { get; set; }
        public long? GrantedBy { get; set; }
        public DateTime? GrantedAt { get; set; }
    }
}
