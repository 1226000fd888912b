/*
 * Reads and writes the courseenrollment register, where one row ties a student to a class, subject
 * and exam in a year and holds the mark. Enrollments are added in batches that skip rows already on
 * the register, and removed by id. Marks are saved as deltas: an enrollment whose exam has closed
 * for the writer is refused, one already holding the value sent is left alone, and every other one
 * is updated and recorded in markhistory under one batch id, all in one transaction. Approval
 * flips a group's pending marks to Approved. Every write is then reported to the sync tracker,
 * whose failures are logged and otherwise ignored.
 */
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Every read and write is filtered by, or stamped with, the schoolId passed in, and all of them
/// run on the "Default" connection.
/// </summary>
public class CourseEnrollmentRepository : ICourseEnrollmentRepository
{
    private const string ConnName = "Default";
    private const string Table = "courseenrollment";
    private const string HistoryTable = "markhistory";

    /// <summary>
    /// Shared by the INSERT column list in BatchInsertAsync and the SELECT in LoadAsync. A new
    /// column must be added here, to that VALUES list and to CourseEnrollment together.
    /// </summary>
    private const string Columns = @"Id, SchoolId, AcademicYearId, ClassId, SubjectId, ExamId, StudentId,
                   TotalMark, StudentMark, MarkStatus, EnteredBy, EnteredAt, ApprovedBy, ApprovedAt";

    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Optional; only TrackAsync uses it, so with null a sync-tracking failure is swallowed without
    /// a trace.
    /// </summary>
    private readonly ILogger<CourseEnrollmentRepository>? _logger;
    /// <summary>
    /// Only BatchUpdateMarksAsync uses this and the clock below, to decide whether an exam is still
    /// open for mark entry.
    /// </summary>
    private readonly IMarkDeadlineRepository _deadlines;
    private readonly ISchoolClock _clock;

    public CourseEnrollmentRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker,
        ILogger<CourseEnrollmentRepository>? logger, IMarkDeadlineRepository deadlines, ISchoolClock clock)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        _logger = logger;
        _deadlines = deadlines ?? throw new ArgumentNullException(nameof(deadlines));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    // The main teacher of the class's registration of the subject comes first.
    private const string DetailSql = @"
            SELECT ce.Id, ce.StudentId, ce.SubjectId, s.SubjectCode, s.SubjectTitle,
                   COALESCE(sr.Coefficient, 1) AS Coefficient,
                   COALESCE((SELECT TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, ''))
                               FROM subjectteachers st
                               JOIN employees   em ON em.Id = st.EmployeeId
                               JOIN userschools us ON us.Id = em.UserSchoolId
                               JOIN users       u  ON u.Id  = us.UserId
                              WHERE st.SubjectRegistrationId = sr.Id
                              ORDER BY st.IsMainTeacher DESC, st.Id
                              LIMIT 1), '') AS TeacherName,
                   ce.ExamId, e.ExamName, e.SessionId, COALESCE(se.SessionName, '') AS SessionName
              FROM courseenrollment ce
              JOIN subjects     s  ON s.Id = ce.SubjectId
              JOIN examinations e  ON e.Id = ce.ExamId
              LEFT JOIN sessions se ON se.Id = e.SessionId
              LEFT JOIN subjectregistration sr
                     ON sr.SchoolId = ce.SchoolId AND sr.ClassId = ce.ClassId AND sr.SubjectId = ce.SubjectId
             WHERE ce.SchoolId = @SchoolId AND ce.AcademicYearId = @AcademicYearId AND ce.ClassId = @ClassId";

    /// <summary>
    /// Adds the student filter to DetailSql. Coefficient falls back to 1 when the class has no
    /// registration of the subject, and TeacherName falls back to an empty string when no teacher
    /// is linked to it.
    /// </summary>
    public async Task<List<CourseEnrollmentDetailDto>> GetEnrolledDetailAsync(long schoolId, long academicYearId, long classId, long studentId)
        => await _dataAccess.LoadDataAsync<CourseEnrollmentDetailDto, object>(
            DetailSql + " AND ce.StudentId = @StudentId ORDER BY se.SessionStart, e.ExamName, s.SubjectTitle;",
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, StudentId = studentId }, ConnName);

    /// <summary>
    /// The same detail for a whole class, ordered by student first so each student's rows come out
    /// together.
    /// </summary>
    public async Task<List<CourseEnrollmentDetailDto>> GetEnrolledDetailByClassAsync(long schoolId, long academicYearId, long classId)
        => await _dataAccess.LoadDataAsync<CourseEnrollmentDetailDto, object>(
            DetailSql + " ORDER BY ce.StudentId, se.SessionStart, e.ExamName, s.SubjectTitle;",
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId }, ConnName);

    /// <summary>
    /// A student enrolled in two classes of the year yields two rows. SubjectCount uses DISTINCT,
    /// so one subject taken over three exams counts as 1.
    /// </summary>
    public async Task<List<EnrolledStudentSummaryDto>> GetEnrolledStudentSummariesAsync(long schoolId, long academicYearId)
    {
        const string sql = @"
            SELECT ce.StudentId, st.StudentCode,
                   TRIM(COALESCE(st.FirstName, '') || ' ' || COALESCE(st.LastName, '')) AS FullName,
                   ce.ClassId, c.ClassCode, c.ClassName,
                   COUNT(DISTINCT ce.SubjectId) AS SubjectCount
              FROM courseenrollment ce
              JOIN students st ON st.Id = ce.StudentId
              JOIN classes  c  ON c.Id  = ce.ClassId
             WHERE ce.SchoolId = @SchoolId AND ce.AcademicYearId = @AcademicYearId
             GROUP BY ce.StudentId, st.StudentCode, st.FirstName, st.LastName, ce.ClassId, c.ClassCode, c.ClassName
             ORDER BY c.ClassName, st.FirstName, st.LastName;";
        return await _dataAccess.LoadDataAsync<EnrolledStudentSummaryDto, object>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// Distinct subjects across all exams, returned as a set for quick membership tests.
    /// </summary>
    public async Task<HashSet<long>> GetEnrolledSubjectIdsAsync(long schoolId, long academicYearId, long classId, long studentId)
    {
        const string sql = @"SELECT DISTINCT SubjectId FROM courseenrollment
             WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId AND ClassId = @ClassId AND StudentId = @StudentId;";
        return new HashSet<long>(await _dataAccess.LoadDataAsync<long, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, StudentId = studentId }, ConnName));
    }

    public async Task<bool> IsEnrolledAsync(long schoolId, long academicYearId, long classId, long subjectId, long examId, long studentId)
    {
        const string sql = @"SELECT COUNT(1) FROM courseenrollment
             WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId AND ClassId = @ClassId
               AND SubjectId = @SubjectId AND ExamId = @ExamId AND StudentId = @StudentId;";
        var rows = await _dataAccess.LoadDataAsync<int, object>(sql, new
        {
            SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId,
            SubjectId = subjectId, ExamId = examId, StudentId = studentId
        }, ConnName);
        // COUNT always returns one row, and FirstOrDefault gives 0 if none came back, so the
        // answer is false rather than an exception.
        return rows.FirstOrDefault() > 0;
    }

    /// <summary>
    /// Rows already on the register, and repeats within the batch, are skipped; the count returned
    /// is of rows inserted. A row keeps an Id its caller set; the others get one here.
    /// </summary>
    public async Task<int> BatchInsertAsync(long schoolId, List<CourseEnrollment> rows, IProgress<int> progress = null)
    {
        // Null or empty input returns 0 before any query runs.
        if (rows is null || rows.Count == 0) return 0;

        // Holds the natural key (year, class, subject, exam, student). SchoolId is left out
        // because every lookup below is already scoped to one school.
        var existing = new HashSet<(long, long, long, long, long)>();
        // One lookup per distinct (year, class) pair rather than per row. For example, 300 rows
        // spread over 2 classes cost 2 queries.
        foreach (var scope in rows.Select(r => (r.AcademicYearId, r.ClassId)).Distinct())
        {
            var keys = await _dataAccess.LoadDataAsync<EnrollmentKey, object>(
                @"SELECT AcademicYearId, ClassId, SubjectId, ExamId, StudentId FROM courseenrollment
                   WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId AND ClassId = @ClassId;",
                new { SchoolId = schoolId, scope.AcademicYearId, scope.ClassId }, ConnName);
            existing.UnionWith(keys.Select(k => k.Key));
        }

        var toInsert = new List<CourseEnrollment>(rows.Count);
        foreach (var row in rows)
        {
            // Add returns false both for a key already on the register and for a key accepted
            // earlier in this loop. Of two identical rows in the batch, only the first is
            // inserted.
            if (!existing.Add((row.AcademicYearId, row.ClassId, row.SubjectId, row.ExamId, row.StudentId))) continue;
            // The caller's objects are changed in place: SchoolId is overwritten with the
            // argument.
            row.SchoolId = schoolId;
            // Ids are drawn one at a time, and only for rows that will be inserted. A skipped row
            // keeps whatever Id it had.
            if (row.Id <= 0) row.Id = await _idGenerator.NextIdAsync(Table, schoolId);
            toInsert.Add(row);
        }
        if (toInsert.Count == 0) return 0;

        const string sql = "INSERT INTO courseenrollment (" + Columns + @")
            VALUES (@Id, @SchoolId, @AcademicYearId, @ClassId, @SubjectId, @ExamId, @StudentId,
                    @TotalMark, @StudentMark, @MarkStatus, @EnteredBy, @EnteredAt, @ApprovedBy, @ApprovedAt);";
        // All inserts share one transaction, and the commit is reached only after every row has
        // been written. Rows already have their Id and SchoolId set even if an insert throws.
        await using (var transaction = _dataAccess.BeginTransaction(ConnName))
        {
            for (int i = 0; i < toInsert.Count; i++)
            {
                await _dataAccess.SaveDataAsync(sql, toInsert[i], ConnName);
                // Reports a running count of inserted rows, not input rows. Ten rows with three
                // skipped report 1 through 7.
                progress?.Report(i + 1);
            }
            await transaction.CommitAsync();
        }

        // Runs only after the commit and lists only the inserted rows. A tracking failure does not
        // undo the insert.
        await TrackAsync(() => _syncTracker.LogBatchChangeAsync(Table, "INSERT", schoolId, toInsert));
        return toInsert.Count;
    }

    public async Task<int> BatchDeleteAsync(long schoolId, List<long> enrollmentIds)
    {
        if (enrollmentIds is null || enrollmentIds.Count == 0) return 0;
        // Duplicate ids are removed, so the IN list and the sync log name each id once.
        var ids = enrollmentIds.Distinct().ToList();
        // Returns the database's affected-row count. This can be below ids.Count when an id does
        // not exist or belongs to another school.
        int deleted = await _dataAccess.SaveDataAsync(
            "DELETE FROM courseenrollment WHERE SchoolId = @SchoolId AND Id IN @Ids;",
            new { SchoolId = schoolId, Ids = ids }, ConnName);
        // Every requested id is logged, including any that matched no row.
        await TrackAsync(() => _syncTracker.LogBatchChangeAsync(Table, "DELETE", schoolId, ids));
        return deleted;
    }

    public async Task<List<MarkEntryStudentRowDto>> GetMarkEntryRowsAsync(
        long schoolId, long academicYearId, long classId, long subjectId, IReadOnlyList<long> examIds)
    {
        // An empty exam list returns no rows without querying, which also avoids sending an empty
        // IN list.
        if (examIds is null || examIds.Count == 0) return new List<MarkEntryStudentRowDto>();
        const string sql = @"
            SELECT ce.Id, ce.StudentId, st.StudentCode,
                   TRIM(COALESCE(st.FirstName, '') || ' ' || COALESCE(st.LastName, '')) AS StudentName,
                   s.SubjectCode, s.SubjectTitle, ce.ExamId, ce.TotalMark, ce.StudentMark
              FROM courseenrollment ce
              JOIN students st ON st.Id = ce.StudentId
              JOIN subjects s  ON s.Id  = ce.SubjectId
             WHERE ce.SchoolId = @SchoolId AND ce.AcademicYearId = @AcademicYearId
               AND ce.ClassId = @ClassId AND ce.SubjectId = @SubjectId AND ce.ExamId IN @ExamIds
             ORDER BY st.FirstName, st.LastName, ce.StudentId;";
        var cells = await _dataAccess.LoadDataAsync<MarkCell, object>(sql, new
        {
            SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId,
            SubjectId = subjectId, ExamIds = examIds.Distinct().ToList()
        }, ConnName);

        var rows = new List<MarkEntryStudentRowDto>();
        // Pivots the flat cells into one row per student, with dictionaries keyed by exam id.
        // GroupBy keeps first-appearance order, so the SQL name ordering survives.
        foreach (var student in cells.GroupBy(c => c.StudentId))
        {
            // Student and subject fields come from the first cell. Every cell of the group shares
            // the same student and the single SubjectId filtered on.
            var first = student.First();
            var row = new MarkEntryStudentRowDto
            {
                StudentId = student.Key, StudentCode = first.StudentCode, StudentName = first.StudentName,
                SubjectCode = first.SubjectCode, SubjectTitle = first.SubjectTitle
            };
            foreach (var cell in student)
            {
                // An exam missing from these dictionaries means the student is not enrolled in it.
                // A null mark means enrolled but not yet marked.
                row.EnrollmentIdsByExamId[cell.ExamId] = cell.Id;
                row.MarksByExamId[cell.ExamId] = cell.StudentMark;
                row.TotalMarksByExamId[cell.ExamId] = cell.TotalMark;
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// One tally per class and subject: how many distinct exams and distinct students are on the
    /// register.
    /// </summary>
    public async Task<List<MarkSheetTallyDto>> GetMarkSheetTalliesAsync(long schoolId, long academicYearId)
    {
        const string sql = @"
            SELECT ClassId, SubjectId, COUNT(DISTINCT ExamId) AS ExamCount, COUNT(DISTINCT StudentId) AS PupilCount
              FROM courseenrollment
             WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
             GROUP BY ClassId, SubjectId;";
        return await _dataAccess.LoadDataAsync<MarkSheetTallyDto, object>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    public async Task<HashSet<long>> GetEnrolledExamIdsAsync(long schoolId, long academicYearId, long classId, long subjectId)
    {
        const string sql = @"SELECT DISTINCT ExamId FROM courseenrollment
             WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId AND ClassId = @ClassId AND SubjectId = @SubjectId;";
        return new HashSet<long>(await _dataAccess.LoadDataAsync<long, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, SubjectId = subjectId }, ConnName));
    }

    /// <summary>
    /// Enrollments that are not found, or that belong to another school, are simply absent from the
    /// dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, MarkSnapshot>> GetMarkSnapshotsAsync(long schoolId, IReadOnlyCollection<long> enrollmentIds)
        => (await LoadAsync(schoolId, enrollmentIds)).ToDictionary(r => r.Id,
            r => new MarkSnapshot { EnrollmentId = r.Id, StudentMark = r.StudentMark, MarkStatus = r.MarkStatus });

    public async Task<MarkSaveOutcome> BatchUpdateMarksAsync(long schoolId, IReadOnlyList<MarkUpdateEntry> updates,
        string source, MarkWriter writer, CancellationToken ct = default)
    {
        // A writer is required even when there is nothing to save. Null or empty updates then
        // return an empty outcome without touching the database.
        ArgumentNullException.ThrowIfNull(writer);
        if (updates is null || updates.Count == 0) return new MarkSaveOutcome();

        // Loads the stored rows for every enrollment named, in one query, keyed by Id.
        var current = (await LoadAsync(schoolId, updates.Select(u => u.EnrollmentId).ToList())).ToDictionary(r => r.Id);
        // Ids sent but not found under this school are reported once each as Missing, and are
        // otherwise ignored.
        var missing = updates.Select(u => u.EnrollmentId).Where(id => !current.ContainsKey(id)).Distinct().ToList();
        // Cancellation is honoured only here. Once deadlines are being read, the save runs to the
        // end.
        ct.ThrowIfCancellationRequested();

        // Entry for an exam that has closed for this writer is refused, a whole exam at a time.
        var examIds = current.Values.Select(r => r.ExamId).Distinct().ToList();
        // Deadlines are fetched only for exams of rows actually found. With no rows, the query is
        // skipped and an empty dictionary is used.
        var deadlines = examIds.Count == 0 ? [] : (await _deadlines.GetDeadlinesAsync(schoolId, examIds)).ToDictionary(d => d.ExamId);
        // Extensions are looked up only for exams that have a deadline.
        var extensions = deadlines.Count == 0 ? [] : await _deadlines.GetExtensionsAsync(schoolId, deadlines.Keys.ToList());
        // Read once, so every entry in the batch is judged against the same instant.
        var now = _clock.Now;
        var refused = new Dictionary<long, List<long>>();
        var accepted = new List<(MarkUpdateEntry Entry, CourseEnrollment Row)>();
        foreach (var entry in updates)
        {
            if (!current.TryGetValue(entry.EnrollmentId, out var row)) continue;
            // The window depends on the writer's employee id, the late-writing permission and the
            // row's class, as well as the exam's deadline and its extensions. So the same exam can
            // be open for one writer and closed for another.
            var window = MarkWindow.For(deadlines.GetValueOrDefault(row.ExamId),
                extensions.Where(e => e.ExamId == row.ExamId).ToList(), now, writer.EmployeeId, row.ClassId, writer.MayWriteLate);
            // The ternary fetches or creates the exam's list, so refusals collect per exam as
            // lists of enrollment ids.
            if (window.IsOpen) accepted.Add((entry, row));
            else (refused.TryGetValue(row.ExamId, out var ids) ? ids : refused[row.ExamId] = new List<long>()).Add(row.Id);
        }

        // Only the mark and status decide a change. With 5 accepted entries of which 2 match the
        // stored mark and status, Written is 3 and Unchanged is 2. The unchanged 2 are not
        // written, even if their entry fields differ.
        var changed = accepted.Where(a => a.Entry.StudentMark != a.Row.StudentMark || a.Entry.MarkStatus != a.Row.MarkStatus).ToList();
        var outcome = new MarkSaveOutcome
        {
            Written = changed.Count,
            Unchanged = accepted.Count - changed.Count,
            Missing = missing,
            Refused = refused.Select(r => new MarkRefusal(r.Key, deadlines[r.Key].ClosesAt, r.Value.Count, r.Value)).ToList()
        };
        // With nothing changed, no BatchId is set, no transaction opens and nothing is sent to
        // sync.
        if (changed.Count == 0) return outcome;

        // One id shared by every history row of this save, so they can be found together in
        // markhistory.
        outcome.BatchId = Guid.NewGuid().ToString("N");
        // A single UTC timestamp for all history rows of the batch.
        var changedAt = DateTime.UtcNow;
        var history = new List<MarkHistoryEntry>(changed.Count);
        foreach (var (entry, row) in changed)
        {
            // History must be built before the row is overwritten below, because OldMark and
            // OldStatus are read from it. ChangedBy falls back from the entry's ChangedBy to
            // EnteredBy, then to the writer's user id.
            history.Add(new MarkHistoryEntry
            {
                Id = await _idGenerator.NextIdAsync(HistoryTable, schoolId),
                SchoolId = schoolId, EnrollmentId = row.Id, AcademicYearId = row.AcademicYearId, ClassId = row.ClassId,
                SubjectId = row.SubjectId, ExamId = row.ExamId, StudentId = row.StudentId,
                OldMark = row.StudentMark, NewMark = entry.StudentMark, OldStatus = row.MarkStatus, NewStatus = entry.MarkStatus,
                ChangedBy = entry.ChangedBy ?? entry.EnteredBy ?? writer.UserId, ChangedAt = changedAt,
                Source = MarkWriteSources.Canonical(source), BatchId = outcome.BatchId
            });
            // The in-memory row now carries the new values that the UPDATE binds. The entered and
            // approved fields are copied as sent, nulls included, replacing what was stored.
            row.StudentMark = entry.StudentMark;
            row.MarkStatus = entry.MarkStatus;
            row.EnteredBy = entry.EnteredBy;
            row.EnteredAt = entry.EnteredAt;
            row.ApprovedBy = entry.ApprovedBy;
            row.ApprovedAt = entry.ApprovedAt;
        }

        // Enrollment updates and their history rows are committed together, only after all of them
        // have succeeded. History ids were drawn before the transaction opened.
        await using (var transaction = _dataAccess.BeginTransaction(ConnName))
        {
            foreach (var (_, row) in changed)
                await _dataAccess.SaveDataAsync(@"UPDATE courseenrollment
                       SET StudentMark = @StudentMark, MarkStatus = @MarkStatus, EnteredBy = @EnteredBy, EnteredAt = @EnteredAt,
                           ApprovedBy = @ApprovedBy, ApprovedAt = @ApprovedAt
                     WHERE Id = @Id AND SchoolId = @SchoolId;", row, ConnName);
            foreach (var h in history)
                await _dataAccess.SaveDataAsync(@"INSERT INTO markhistory
                       (Id, SchoolId, EnrollmentId, AcademicYearId, ClassId, SubjectId, ExamId, StudentId,
                        OldMark, NewMark, OldStatus, NewStatus, ChangedBy, ChangedAt, Source, BatchId)
                     VALUES (@Id, @SchoolId, @EnrollmentId, @AcademicYearId, @ClassId, @SubjectId, @ExamId, @StudentId,
                        @OldMark, @NewMark, @OldStatus, @NewStatus, @ChangedBy, @ChangedAt, @Source, @BatchId);", h, ConnName);
            await transaction.CommitAsync();
        }

        // Updated enrollments and new history rows are reported separately; a failure in either is
        // only logged.
        await TrackAsync(() => _syncTracker.LogBatchChangeAsync(Table, "UPDATE", schoolId, changed.Select(c => c.Row).ToList()));
        await TrackAsync(() => _syncTracker.LogBatchChangeAsync(HistoryTable, "INSERT", schoolId, history));
        return outcome;
    }

    public async Task<List<PendingMarkGroupDto>> GetPendingMarkGroupsAsync(long schoolId, long academicYearId, long? departmentId = null)
    {
        // The department filter is appended only when a departmentId is given. The options join is
        // a LEFT JOIN, so without the filter, subjects with no option still appear; with it, they
        // drop out. EnteredBy is the largest user id in the group and EnteredAt the latest time,
        // and the two need not come from the same entry.
        string sql = @"
            SELECT ce.ClassId, c.ClassCode, c.ClassName, ce.SubjectId, s.SubjectCode, s.SubjectTitle,
                   ce.ExamId, e.ExamName, COALESCE(se.SessionName, '') AS SessionName,
                   COUNT(*) AS MarkCount, MAX(ce.EnteredBy) AS EnteredBy, MAX(ce.EnteredAt) AS EnteredAt
              FROM courseenrollment ce
              JOIN classes      c ON c.Id = ce.ClassId
              JOIN subjects     s ON s.Id = ce.SubjectId
              JOIN examinations e ON e.Id = ce.ExamId
              LEFT JOIN sessions se ON se.Id = e.SessionId
              LEFT JOIN options  o  ON o.Id  = s.OptionId
             WHERE ce.SchoolId = @SchoolId AND ce.AcademicYearId = @AcademicYearId
               AND ce.MarkStatus = @Pending AND ce.StudentMark IS NOT NULL"
            + (departmentId.HasValue ? " AND o.DepartmentId = @DepartmentId" : string.Empty) + @"
             GROUP BY ce.ClassId, c.ClassCode, c.ClassName, ce.SubjectId, s.SubjectCode, s.SubjectTitle,
                      ce.ExamId, e.ExamName, se.SessionName
             ORDER BY c.ClassName, s.SubjectTitle, e.ExamName;";
        // DepartmentId ?? 0 always supplies the parameter, even when the SQL does not use it.
        return await _dataAccess.LoadDataAsync<PendingMarkGroupDto, object>(sql, new
        {
            SchoolId = schoolId, AcademicYearId = academicYearId, Pending = MarkStatuses.Pending, DepartmentId = departmentId ?? 0
        }, ConnName);
    }

    /// <summary>
    /// Only rows holding a mark are returned, whatever their status.
    /// </summary>
    public async Task<List<MarkReviewRowDto>> GetMarkGroupForReviewAsync(
        long schoolId, long academicYearId, long classId, long subjectId, long examId)
    {
        const string sql = @"
            SELECT ce.Id AS EnrollmentId, st.StudentCode,
                   TRIM(COALESCE(st.FirstName, '') || ' ' || COALESCE(st.LastName, '')) AS StudentName,
                   ce.TotalMark, ce.StudentMark, ce.MarkStatus, ce.EnteredBy, ce.EnteredAt
              FROM courseenrollment ce
              JOIN students st ON st.Id = ce.StudentId
             WHERE ce.SchoolId = @SchoolId AND ce.AcademicYearId = @AcademicYearId AND ce.ClassId = @ClassId
               AND ce.SubjectId = @SubjectId AND ce.ExamId = @ExamId AND ce.StudentMark IS NOT NULL
             ORDER BY st.FirstName, st.LastName, ce.Id;";
        return await _dataAccess.LoadDataAsync<MarkReviewRowDto, object>(sql, new
        {
            SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, SubjectId = subjectId, ExamId = examId
        }, ConnName);
    }

    public async Task<int> ApproveMarkGroupAsync(long schoolId, long academicYearId, long classId, long subjectId, long examId,
        long approvedByUserId)
    {
        var group = new
        {
            SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, SubjectId = subjectId, ExamId = examId,
            Pending = MarkStatuses.Pending
        };
        // The ids are read first so the same set can be reloaded for sync after the update.
        var ids = await _dataAccess.LoadDataAsync<long, object>(@"SELECT Id FROM courseenrollment
             WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId AND ClassId = @ClassId
               AND SubjectId = @SubjectId AND ExamId = @ExamId AND MarkStatus = @Pending AND StudentMark IS NOT NULL;", group, ConnName);
        // With no pending marked rows, nothing is written or tracked, and 0 is returned.
        if (ids.Count == 0) return 0;

        // The status is checked again, so rows approved elsewhere in the meantime are not counted.
        int approved = await _dataAccess.SaveDataAsync(@"UPDATE courseenrollment
               SET MarkStatus = @Approved, ApprovedBy = @ApprovedBy, ApprovedAt = @ApprovedAt
             WHERE SchoolId = @SchoolId AND Id IN @Ids AND MarkStatus = @Pending;",
            new
            {
                SchoolId = schoolId, Ids = ids, Approved = MarkStatuses.Approved, Pending = MarkStatuses.Pending,
                ApprovedBy = approvedByUserId, ApprovedAt = DateTime.UtcNow
            }, ConnName);

        // Reloads every id selected, including any the UPDATE skipped, so sync receives each row
        // as it now stands.
        var approvedRows = await LoadAsync(schoolId, ids);
        await TrackAsync(() => _syncTracker.LogBatchChangeAsync(Table, "UPDATE", schoolId, approvedRows));
        // The count is rows the UPDATE actually changed, which can be fewer than ids.Count.
        return approved;
    }

    /// <summary>
    /// Null or empty ids return an empty list without a query. The ids are made distinct before
    /// they are bound.
    /// </summary>
    private async Task<List<CourseEnrollment>> LoadAsync(long schoolId, IReadOnlyCollection<long> ids)
    {
        if (ids is null || ids.Count == 0) return new List<CourseEnrollment>();
        return await _dataAccess.LoadDataAsync<CourseEnrollment, object>(
            "SELECT " + Columns + " FROM courseenrollment WHERE SchoolId = @SchoolId AND Id IN @Ids;",
            new { SchoolId = schoolId, Ids = ids.Distinct().ToList() }, ConnName);
    }

    /// <summary>Sync tracking must never fail the write it reports.</summary>
    private async Task TrackAsync(Func<Task> log)
    {
        // Any exception, cancellation included, is logged as a warning and not rethrown, so the
        // caller's result stands.
        try { await log(); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Could not record a change to the marks register for sync."); }
    }

    /// <summary>
    /// Receives existing register keys. Key must keep the same part order as the tuple built in
    /// BatchInsertAsync, or no duplicate would ever match.
    /// </summary>
    private sealed class EnrollmentKey
    {
        public long AcademicYearId { get; set; }
        public long ClassId { get; set; }
        public long SubjectId { get; set; }
        public long ExamId { get; set; }
        public long StudentId { get; set; }
        public (long, long, long, long, long) Key => (AcademicYearId, ClassId, SubjectId, ExamId, StudentId);
    }

    /// <summary>
    /// One flat enrollment cell of the mark-entry query, before it is pivoted per student.
    /// StudentMark is null for an enrollment with no mark yet.
    /// </summary>
    private sealed class MarkCell
    {
        public long Id { get; set; }
        public long StudentId { get; set; }
        public string StudentCode { get; set; } = string.Empty;
        public string StudentName { get; set; } = string.Empty;
        public string SubjectCode { get; set; } = string.Empty;
        public string SubjectTitle { get; set; } = string.Empty;
        public long ExamId { get; set; }
        public double TotalMark { get; set; }
        public double? StudentMark { get; set; }
    }
}
