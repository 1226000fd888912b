/*
 * Builds a class results sheet by running five independent database reads in parallel (subjects,
 * enrolled students, approved marks, subject teachers and the school level), then turning them
 * into columns, per-student rows, ranks, per-subject footers and class figures. GetBroadsheetAsync
 * drives the whole path: BuildSubjectColumns fixes the column order, ComputeRows fills each
 * student's cells in that same order, and AssignPositions, FillSubjectFooters and ComputeKpis then
 * read and update those rows in place. Passing an examId switches from cumulative session averages
 * to single-exam marks, and examId wins when both ids are given. GetExamPickerItemsAsync stands
 * apart and lists a session's active exams behind an all-exams entry.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs.Broadsheet;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Services.Broadsheet;

/// <summary>
/// Loads, computes and returns a BroadsheetResult for one class + academic year + exam/session.
///
/// ── How data is loaded ────────────────────────────────────────────────────
///
///   1. subjectregistration  → ordered list of subjects for this class
///                             (category, coefficient, total mark)
///   2. studentregistration  → ordered list of students for this class and year
///   3. courseenrollment JOIN examinations
///      → one query covers both exam mode (filter by examId) and cumulative
///        mode (filter by sessionId).  Only approved marks are returned; absent
///        students simply have no rows and therefore receive empty cells in the
///        Marks collection.
///   4. subject teachers and the school's mark weighting.
///
/// ── Mode detection ────────────────────────────────────────────────────────
///
///   examId null →  cumulative mode, sessionId is set.
///                  Subject mark: the session average on 20.
///                  Pass: mark ≥ 10  |  Cell highlight: mark &lt; 10
///                  All exams in the session contribute to the subject average.
///
///   examId set  →  exam mode, examId is the exam's own Id.
///                  Subject mark: the raw exam mark.
///                  Pass: mark ≥ total × 50 %  |  Cell highlight: below that
///
/// ── Weighted average (identical formula in both modes) ────────────────────
///
///   Average = ∑[mark on 20 × coef] / ∑ coef
///
/// ── Teacher names ─────────────────────────────────────────────────────────
///
///   Sourced from subjectteachers → employees → userschools → users.
///   Several teachers of one subject are joined with commas.
/// </summary>
public class BroadsheetService : IBroadsheetService
{
    /// <summary>
    /// Every loader goes through this one data-access object, always with the connection name
    /// below.
    /// </summary>
    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Connection name handed to every LoadDataAsync call in this class.
    /// </summary>
    private const string ConnName = "Default";

    public BroadsheetService(IDataAccess dataAccess)
    {
        // A null dependency fails here at construction instead of at the first query.
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    // ════════════════════════════════════════════════════════════════════════
    public async Task<BroadsheetResult> GetBroadsheetAsync(
        long  schoolId,
        long  academicYearId,
        long  classId,
        long? sessionId,
        long? examId,
        CancellationToken ct = default)
    {
        // The token is not passed to the loaders, so cancellation is only observed here and again
        // after all queries have finished.
        ct.ThrowIfCancellationRequested();

        // With neither a session nor an exam there is nothing to filter marks by, so an empty
        // result is returned without touching the database.
        if (!sessionId.HasValue && !examId.HasValue)
            return new BroadsheetResult();

        // The five reads do not depend on each other and are started together; none is awaited
        // until WhenAll below.
        var subjectTask    = LoadSubjectsAsync    (schoolId, academicYearId, classId);
        var studentTask    = LoadStudentsAsync    (schoolId, academicYearId, classId);
        var scoreTask      = LoadScoresAsync      (schoolId, academicYearId, classId, sessionId, examId);
        var teacherTask    = LoadSubjectTeachersAsync(schoolId, academicYearId, classId);
        var weightTask     = LoadWeightingAsync   (schoolId);

        // If any query throws, this await rethrows, so the .Result reads that follow only run on
        // completed tasks and do not block.
        await Task.WhenAll(
            subjectTask, studentTask, scoreTask, teacherTask, weightTask);

        ct.ThrowIfCancellationRequested();

        var subjects   = subjectTask.Result;
        var students   = studentTask.Result;
        var allScores  = scoreTask.Result;
        var subjectTeachers = teacherTask.Result;
        // examId decides the mode; LoadScoresAsync also filters by exam alone when both ids are
        // set, so mode and query stay consistent.
        var isExamMode = examId.HasValue;

        // The exam total comes from the first approved score row of that exam; with no approved
        // marks yet it stays null, and every column receives this same value.
        int? examTotalForBroadsheet = isExamMode
            ? allScores.FirstOrDefault(s => s.ExamId == examId)?.ExamTotal
            : null;

        var weighting    = weightTask.Result;
        var subjectCols  = BuildSubjectColumns(subjects, examTotalForBroadsheet, weighting);

        // Attach teacher names to each column
        foreach (var col in subjectCols)
        {
            // Subjects with no assigned teacher have no key in the dictionary and keep the
            // column's default TeacherNames.
            if (subjectTeachers.TryGetValue(col.SubjectId, out var names))
                col.TeacherNames = names;
        }

        // Order matters: rows must exist before ranking and footers, and footers read each row's
        // Marks by column index, so subjectCols must not be reordered after ComputeRows.
        var rows = ComputeRows(students, allScores, subjectCols, isExamMode, examId);
        AssignPositions(rows);
        FillSubjectFooters(subjectCols, rows, isExamMode);

        var kpis = ComputeKpis(rows);

        return new BroadsheetResult { Subjects = subjectCols, Rows = rows, Kpis = kpis };
    }

    // ════════════════════════════════════════════════════════════════════════
    // Exam picker items: "All exams" pseudo-row (Id = 0) followed by real exams
    public async Task<IReadOnlyList<BroadsheetExamPickerItem>> GetExamPickerItemsAsync(
        long   schoolId,
        long   sessionId,
        string allExamsLabel,
        CancellationToken ct = default)
    {
        // Highest ExamRatio first, then by name, so the most heavily weighted exams lead the list
        // after the all-exams entry.
        const string sql = """
            SELECT e.Id, e.ExamName AS DisplayName, e.ExamCode, e.ExamTotal
            FROM   examinations e
            WHERE  e.SchoolId   = @SchoolId
              AND  e.SessionId  = @SessionId
              AND  e.IsActive   = 1
            ORDER BY e.ExamRatio DESC, e.ExamName;
            """;

        var rows = await _dataAccess.LoadDataAsync<ExamRow, dynamic>(
            sql, new { SchoolId = schoolId, SessionId = sessionId }, ConnName);

        ct.ThrowIfCancellationRequested();

        // Capacity covers the exams plus the pseudo-row; the pseudo-row carries Id 0 with
        // IsAllExams set, marking it as the cumulative choice rather than a real exam.
        var items = new List<BroadsheetExamPickerItem>(rows.Count + 1)
        {
            new() { Id = 0, DisplayName = allExamsLabel, IsAllExams = true }
        };
        items.AddRange(rows.Select(r => new BroadsheetExamPickerItem
        {
            Id          = r.Id,
            DisplayName = r.DisplayName,
            ExamCode    = r.ExamCode,
            ExamTotal   = r.ExamTotal,
            IsAllExams  = false
        }));
        return items;
    }

    // ════════════════════════════════════════════════════════════════════════
    // Data loaders
    // ════════════════════════════════════════════════════════════════════════

    private async Task<List<SubjectRow>> LoadSubjectsAsync(
        long schoolId, long academicYearId, long classId)
    {
        // The sheet's column order is this query's order, since BuildSubjectColumns keeps it.
        // Missing coefficients count as 1, uncategorised subjects get an empty name and order 999,
        // and TotalMark is left nullable.
        const string sql = """
            SELECT sr.SubjectId,
                   sub.SubjectCode,
                   sub.SubjectTitle,
                   COALESCE(sr.Coefficient, 1)       AS Coefficient,
                   sr.TotalMark,
                   COALESCE(sc.CategoryName, '')     AS CategoryName,
                   COALESCE(sc.CategoryOrder, 999)   AS CategoryOrder
            FROM   subjectregistration  sr
            JOIN   subjects             sub ON sub.Id = sr.SubjectId
            LEFT JOIN subjectcategories sc  ON sc.Id  = sr.CategoryId
                                           AND sc.SchoolId = sr.SchoolId
            WHERE  sr.SchoolId = @SchoolId
              AND  sr.ClassId   = @ClassId
              AND  sr.IsActive  = 1
            ORDER BY sc.CategoryOrder, sub.SubjectTitle;
            """;

        return await _dataAccess.LoadDataAsync<SubjectRow, dynamic>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId }, ConnName);
    }

    private async Task<List<StudentRow>> LoadStudentsAsync(
        long schoolId, long academicYearId, long classId)
    {
        // Only active registrations of this class in the given year are read, ordered by last then
        // first name; that order becomes the row order of the sheet, since ranking sets Position
        // without re-sorting.
        const string sql = """
            SELECT st.Id          AS StudentId,
                   st.StudentCode,
                   (st.FirstName || ' ' || COALESCE(st.LastName, '')) AS FullName,
                   c.ClassCode
            FROM   studentregistration sr
            JOIN   students st ON st.Id = sr.StudentId
            JOIN   classes  c  ON c.Id  = sr.ClassId
            WHERE  sr.SchoolId       = @SchoolId
              AND  sr.AcademicYearId = @AcademicYearId
              AND  sr.ClassId        = @ClassId
              AND  sr.IsActive       = 1
            ORDER BY st.LastName, st.FirstName;
            """;

        return await _dataAccess.LoadDataAsync<StudentRow, dynamic>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId }, ConnName);
    }

    /// <summary>
    /// Exam mode returns only that exam's rows; cumulative mode returns every exam of the session,
    /// so one student and subject can have several rows.
    /// </summary>
    private async Task<List<ScoreRow>> LoadScoresAsync(
        long schoolId, long academicYearId, long classId,
        long? sessionId, long? examId)
    {
        // Build the exam filter clause dynamically.
        //   exam mode     → e.Id = @ExamId
        //   cumulative    → e.SessionId = @SessionId
        var sb = new System.Text.StringBuilder("""
            SELECT ce.StudentId,
                   ce.SubjectId,
                   COALESCE(sr.Coefficient, 1) AS Coefficient,
                   e.Id          AS ExamId,
                   e.ExamRatio,
                   e.ExamTotal,
                   ce.TotalMark,
                   ce.StudentMark
            FROM   courseenrollment    ce
            JOIN   examinations         e  ON e.Id  = ce.ExamId
            JOIN   subjectregistration sr  ON sr.SchoolId  = ce.SchoolId
                                         AND sr.ClassId   = ce.ClassId
                                         AND sr.SubjectId = ce.SubjectId
                                         AND sr.IsActive  = 1
            WHERE  ce.SchoolId       = @SchoolId
              AND  ce.AcademicYearId = @AcademicYearId
              AND  ce.ClassId        = @ClassId
              -- Approved marks only. A mark still waiting on a head of department
              -- or an administrator is treated exactly as one never entered, which
              -- the absent-student handling below already copes with. Without this
              -- line an unapproved mark would reach a parent's report card.
              AND  ce.MarkStatus     = 'Approved'
            """);

        // Exactly one filter is appended, with the exam taking precedence. With neither id the
        // query would span the whole year, but GetBroadsheetAsync returns early before this method
        // is reached in that case.
        if (examId.HasValue)
        {
            // A specific exam selected in the picker
            sb.Append(" AND e.Id = @ExamId");
        }
        else if (sessionId.HasValue)
        {
            // "All exams" — filter by session only
            sb.Append(" AND e.SessionId = @SessionId");
        }

        // Keeps each student's rows together; ComputeRows regroups them through dictionaries
        // anyway.
        sb.Append(" ORDER BY ce.StudentId, ce.SubjectId;");

        // Both optional ids are always sent as parameters; only the one named in the appended
        // clause is referenced by the SQL.
        return await _dataAccess.LoadDataAsync<ScoreRow, dynamic>(
            sb.ToString(),
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId,
                  SessionId = sessionId, ExamId = examId },
            ConnName);
    }

    private async Task<MarkWeighting> LoadWeightingAsync(long schoolId)
    {
        // An unknown school id yields no row, so ForLevel receives null.
        var levels = await _dataAccess.LoadDataAsync<string, dynamic>(
            "SELECT Level FROM schools WHERE Id = @SchoolId", new { SchoolId = schoolId }, ConnName);

        return MarkWeightingPolicy.ForLevel(levels.FirstOrDefault());
    }

    private async Task<Dictionary<long, string>> LoadSubjectTeachersAsync(
        long schoolId, long academicYearId, long classId)
    {
        const string sql = """
            SELECT   sr.SubjectId,
                     (u.FirstName || ' ' || COALESCE(u.LastName, '')) AS TeacherName
            FROM     subjectteachers stt
            JOIN     employees emp ON emp.Id = stt.EmployeeId
            JOIN     userschools us  ON us.Id = emp.UserSchoolId
            JOIN     users u         ON u.Id  = us.UserId
            JOIN     subjectregistration sr
                         ON sr.Id      = stt.SubjectRegistrationId
                        AND sr.ClassId = @ClassId
                        AND sr.IsActive = 1
            WHERE    stt.SchoolId = @SchoolId;
            """;

        var rows = await _dataAccess.LoadDataAsync<TeacherRow, dynamic>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId }, ConnName);

        // Teachers are grouped per subject; names are trimmed before Distinct, so entries
        // differing only in surrounding spaces count once, and the remaining names are joined with
        // a comma and a space.
        return rows
            .GroupBy(r => r.SubjectId)
            .ToDictionary(
                g => g.Key,
                g => string.Join(", ", g.Select(r => r.TeacherName.Trim()).Distinct()));
    }

    // ════════════════════════════════════════════════════════════════════════
    // Computation
    // ════════════════════════════════════════════════════════════════════════

    private static List<BroadsheetSubjectColumn> BuildSubjectColumns(
        List<SubjectRow> subjects, int? examTotal, MarkWeighting weighting)
    {
        // One column per subject row, in the same order; Coefficient and TotalMark are resolved
        // through MarkCalculator, and every column shares the one exam total, which is null in
        // cumulative mode.
        return subjects.Select(s => new BroadsheetSubjectColumn
        {
            SubjectId     = s.SubjectId,
            SubjectCode   = s.SubjectCode,
            SubjectTitle  = s.SubjectTitle,
            Coefficient   = MarkCalculator.WeightOf(s.Coefficient, weighting),
            CategoryName  = s.CategoryName,
            CategoryOrder = s.CategoryOrder,
            TotalMark     = MarkCalculator.TotalOrDefault(s.TotalMark),
            ExamTotal     = examTotal
        }).ToList();
    }

    private static List<BroadsheetStudentRow> ComputeRows(
        List<StudentRow>             students,
        List<ScoreRow>               allScores,
        List<BroadsheetSubjectColumn> subjects,
        bool                         isExamMode,
        long?                        examId)
    {
        // Scores are bucketed per student once, so each student's lookup is a dictionary hit
        // instead of a scan of the whole class.
        var scoresByStudent = allScores
            .GroupBy(s => s.StudentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Maps SubjectId to column position; ToDictionary throws if the same subject appears twice
        // in the column list.
        var columnIndex = subjects
            .Select((s, i) => (s.SubjectId, Index: i))
            .ToDictionary(x => x.SubjectId, x => x.Index);

        var result = new List<BroadsheetStudentRow>(students.Count);

        foreach (var student in students)
        {
            // A student with no approved marks gets an empty list and ends up with all-empty
            // cells, a zero average and zero papers.
            scoresByStudent.TryGetValue(student.StudentId, out var studentScores);
            studentScores ??= new List<ScoreRow>();

            var scoresBySubject = studentScores
                .GroupBy(s => s.SubjectId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Every column gets a cell up front, so Marks always has subjects.Count entries
            // aligned with the columns, even where a subject has no mark.
            var marks = new BroadsheetMarkCell[subjects.Count];
            for (int i = 0; i < subjects.Count; i++)
                marks[i] = new BroadsheetMarkCell { SubjectId = subjects[i].SubjectId };

            // weightedSum collects mark on 20 × coef and coefSum collects coef, both only for
            // subjects that have a mark, so a missing subject neither lowers the average nor adds
            // to the divisor.
            double weightedSum = 0d;
            double coefSum     = 0d;
            int    written     = 0;
            int    passed      = 0;

            foreach (var col in subjects)
            {
                if (!columnIndex.TryGetValue(col.SubjectId, out var idx))
                    continue;

                scoresBySubject.TryGetValue(col.SubjectId, out var scores);
                scores ??= new List<ScoreRow>();

                if (isExamMode)
                {
                    // A score row with a null StudentMark counts as no mark and leaves the empty
                    // cell in place.
                    var score = scores.FirstOrDefault(e => e.ExamId == examId && e.StudentMark.HasValue);
                    if (score == null)
                    {
                        marks[idx] = new BroadsheetMarkCell { SubjectId = col.SubjectId };
                        continue;
                    }

                    double mark   = score.StudentMark!.Value;
                    double total  = MarkCalculator.TotalOrDefault(score.TotalMark);
                    // A pass needs half the total or more: 12 of 20 gives 0.6 and passes, 18 of 40
                    // gives 0.45 and fails.
                    bool   isPass = mark / total >= 0.5;

                    marks[idx] = new BroadsheetMarkCell
                    {
                        SubjectId     = col.SubjectId,
                        MarkText      = $"{mark:0.##}",
                        Value         = mark,
                        IsFailingMark = !isPass,
                        HasMark       = true
                    };

                    // Exam marks are rescaled to 20, so subjects with different totals differ in
                    // weight only by coefficient: 18 of 40 becomes 9, 12 of 20 stays 12.
                    double onTwenty = mark / total * 20d;
                    int    coef     = col.Coefficient;
                    weightedSum += onTwenty * coef;
                    coefSum     += coef;
                    written++;
                    if (isPass) passed++;
                }
                else
                {
                    // The subject mark over all of the session's exams comes from MarkCalculator;
                    // a null result means no usable mark, and the cell stays empty.
                    var subjectAverage = MarkCalculator.SubjectAverage(
                        scores.Select(e => new AssessmentMark(e.StudentMark, e.TotalMark, e.ExamRatio)));

                    if (!subjectAverage.HasValue)
                    {
                        marks[idx] = new BroadsheetMarkCell { SubjectId = col.SubjectId };
                        continue;
                    }

                    double mark   = subjectAverage.Value;
                    // The session mark is compared with 10, half of 20, so 9.99 fails and 10.00
                    // passes.
                    bool   isPass = mark >= 10d;

                    // F2 always shows two decimals (12.5 as "12.50"), while the exam branch uses
                    // 0.## (12.5 as "12.5", 14 as "14"). Value is rounded to two places, but
                    // weightedSum takes the unrounded mark.
                    marks[idx] = new BroadsheetMarkCell
                    {
                        SubjectId     = col.SubjectId,
                        MarkText      = $"{mark:F2}",
                        Value         = Math.Round(mark, 2),
                        IsFailingMark = !isPass,
                        HasMark       = true
                    };

                    int coef = col.Coefficient;
                    weightedSum += mark * coef;
                    coefSum     += coef;
                    written++;
                    if (isPass) passed++;
                }
            }

            // Example: subjects at 12 with coef 4 and at 8 with coef 2 give (48 + 16) / 6 = 10.67.
            // When coefSum is zero the average is set to 0 instead of dividing by zero.
            double average = coefSum > 0d ? Math.Round(weightedSum / coefSum, 2) : 0d;

            result.Add(new BroadsheetStudentRow
            {
                StudentId     = student.StudentId,
                StudentCode   = student.StudentCode,
                FullName      = student.FullName.Trim(),
                ClassCode     = student.ClassCode,
                Average       = average,
                PapersWritten = written,
                PapersPassed  = passed,
                Marks         = marks
            });
        }

        return result;
    }

    // Students without any mark are unranked (position 0). Ties share a position
    // and the next distinct average skips accordingly (1, 2, 2, 4).
    private static void AssignPositions(List<BroadsheetStudentRow> rows)
    {
        // Rows that HasMarks reports as empty get position 0 and are left out of the ranking
        // below.
        foreach (var row in rows.Where(r => !r.HasMarks))
            row.Position = 0;

        var ranked = rows
            .Where(r => r.HasMarks)
            .OrderByDescending(r => r.Average)
            .ToList();

        // Trace for averages 15, 12, 12, 9: i=0 gives 1, i=1 is below 15 so position becomes 2,
        // i=2 equals 12 and keeps 2, i=3 is lower so position jumps to i+1 = 4. Averages are
        // already rounded to two places, so only equal rounded values tie.
        int position = 1;
        for (int i = 0; i < ranked.Count; i++)
        {
            if (i > 0 && ranked[i].Average < ranked[i - 1].Average)
                position = i + 1;
            ranked[i].Position = position;
        }
    }

    private static void FillSubjectFooters(
        List<BroadsheetSubjectColumn> subjects, List<BroadsheetStudentRow> rows, bool isExamMode)
    {
        // For each column, counts the students with a mark and how many of those are not failing;
        // indexing by i works because every row's Marks follows the column order.
        for (int i = 0; i < subjects.Count; i++)
        {
            int passCount     = 0;
            int totalWithMark = 0;

            foreach (var row in rows)
            {
                // Skips rows with fewer cells than columns; ComputeRows builds exactly one cell
                // per column, so this only matters for rows built elsewhere.
                if (i >= row.Marks.Count)
                    continue;

                var cell = row.Marks[i];
                if (!cell.HasMark)
                    continue;

                totalWithMark++;
                if (!cell.IsFailingMark)
                    passCount++;
            }

            subjects[i].PassCount     = passCount;
            subjects[i].TotalWithMark = totalWithMark;
        }
    }

    private static BroadsheetKpis ComputeKpis(List<BroadsheetStudentRow> rows)
    {
        // Only rows with marks feed the class figures, so unmarked students affect neither
        // ClassAverage nor PassRate but still count in TotalStudents.
        var averages = rows
            .Where(r => r.HasMarks)
            .Select(r => r.Average)
            .ToList();

        // With nothing ranked, only TotalStudents is set and the other figures keep their
        // defaults; Average and Max would throw on an empty list.
        if (averages.Count == 0)
            return new BroadsheetKpis { TotalStudents = rows.Count };

        // PassRate is a fraction, not a percent: 3 of 4 averages at 10 or above gives 0.75. The
        // threshold of 10 fits both modes because averages are on 20 in each.
        return new BroadsheetKpis
        {
            TotalStudents  = rows.Count,
            RankedStudents = averages.Count,
            ClassAverage   = Math.Round(averages.Average(), 2),
            PassRate       = (double)averages.Count(a => a >= 10d) / averages.Count,
            TopScore       = Math.Round(averages.Max(), 2)
        };
    }

    /// <summary>
    /// Dapper maps query columns onto these properties by name; TotalMark is nullable because the
    /// subject query does not default it.
    /// </summary>
    private sealed class SubjectRow
    {
        public long   SubjectId     { get; set; }
        public string SubjectCode   { get; set; } = string.Empty;
        public string SubjectTitle  { get; set; } = string.Empty;
        public int    Coefficient   { get; set; }
        public double? TotalMark    { get; set; }
        public string CategoryName  { get; set; } = string.Empty;
        public int    CategoryOrder { get; set; }
    }

    /// <summary>
    /// One row of the student query; FullName is trimmed when copied into the sheet row.
    /// </summary>
    private sealed class StudentRow
    {
        public long   StudentId   { get; set; }
        public string StudentCode { get; set; } = string.Empty;
        public string FullName    { get; set; } = string.Empty;
        public string ClassCode   { get; set; } = string.Empty;
    }

    /// <summary>
    /// One approved mark for one student, subject and exam; in exam mode a null StudentMark is
    /// treated as no mark.
    /// </summary>
    private sealed class ScoreRow
    {
        public long    StudentId    { get; set; }
        public long    SubjectId    { get; set; }
        public int     Coefficient  { get; set; }
        public long    ExamId       { get; set; }
        public double  ExamRatio    { get; set; }
        public int     ExamTotal    { get; set; }
        public double  TotalMark    { get; set; }
        public double? StudentMark  { get; set; }
    }

    /// <summary>
    /// One exam row of the picker query, copied into a BroadsheetExamPickerItem.
    /// </summary>
    private sealed class ExamRow
    {
        public long   Id          { get; set; }
        public int    ExamTotal   { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string ExamCode    { get; set; } = string.Empty;
    }

    /// <summary>
    /// One teacher and subject pair; several pairs for the same subject are merged in
    /// LoadSubjectTeachersAsync.
    /// </summary>
    private sealed class TeacherRow
    {
        public long   SubjectId   { get; set; }
        public string TeacherName { get; set; } = string.Empty;
    }
}
