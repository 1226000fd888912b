/*
 * Finds enrolment slots (class, subject, assessment, student) that the registers imply but that
 * have no enrolment row, no exemption and no unrestored drop. It tallies them per class for a
 * scan, lists them per class for a preview, and inserts them for a run. Every query is built from
 * the same two SQL fragments, OwedSlots and NotTaken, so the three can only differ in scope and
 * filtering. The teaching scope is resolved first on each call: null means unrestricted, an empty
 * set means nothing is reachable. The run writes one batch per class through the enrolment
 * repository and reports progress after each class.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// The quick path - see <see cref="IQuickEnrolmentService"/>. This is the only place that enumerates
/// "which students in this class are short of which subject's assessments", and the only place that
/// turns that into <c>courseenrollment</c> rows, so the scan, the preview, and the write can never
/// disagree about what is missing.
/// </summary>
public sealed class QuickEnrolmentService : IQuickEnrolmentService
{
    private readonly IDataAccess _dataAccess;
    private readonly ITeachingScopeService _scopes;
    private readonly ICourseEnrollmentRepository _enrolments;

    /// <summary>
    /// Connection name passed to every LoadDataAsync call in this class.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>One row per enrolment slot the register holds: an active subject registration, joined
    /// with the class's registered assessments and its active student registrations for the year.</summary>
    private const string OwedSlots = """
        SELECT DISTINCT
               sr.ClassId    AS ClassId,
               sr.SubjectId  AS SubjectId,
               er.ExamId     AS ExamId,
               st.StudentId  AS StudentId,
               sr.TotalMark  AS RegistrationTotal
          FROM subjectregistration sr
          JOIN examregistration    er ON er.SchoolId       = @SchoolId
                                     AND er.ClassId        = sr.ClassId
          JOIN examinations        e  ON e.Id              = er.ExamId
          JOIN studentregistration st ON st.SchoolId       = @SchoolId
                                     AND st.ClassId        = sr.ClassId
                                     AND st.AcademicYearId = @AcademicYearId
                                     AND st.IsActive       = 1
         WHERE sr.SchoolId = @SchoolId
           AND sr.IsActive = 1
        """;

    /// <summary>
    /// The filter that turns "the register holds this slot" into "and nothing has answered it" - the one
    /// predicate that scan, preview and write all share: no enrolment row, no exemption, and no drop
    /// that has not been restored.
    /// </summary>
    /// <remarks>
    /// An exemption is a slot someone already answered, so it is never taken again. A drop keeps its
    /// slot out until it is restored.
    /// </remarks>
    private const string NotTaken = """
        LEFT JOIN courseenrollment ce
               ON ce.SchoolId       = @SchoolId
              AND ce.AcademicYearId = @AcademicYearId
              AND ce.ClassId        = g.ClassId
              AND ce.SubjectId      = g.SubjectId
              AND ce.ExamId         = g.ExamId
              AND ce.StudentId      = g.StudentId
        LEFT JOIN subjectexemptions ex
               ON ex.SchoolId       = @SchoolId
              AND ex.AcademicYearId = @AcademicYearId
              AND ex.ClassId        = g.ClassId
              AND ex.SubjectId      = g.SubjectId
              AND ex.StudentId      = g.StudentId
        LEFT JOIN enrolmentdrops dr
               ON dr.SchoolId       = @SchoolId
              AND dr.AcademicYearId = @AcademicYearId
              AND dr.ClassId        = g.ClassId
              AND dr.SubjectId      = g.SubjectId
              AND dr.ExamId         = g.ExamId
              AND dr.StudentId      = g.StudentId
              AND dr.RestoredAt IS NULL
         WHERE ce.Id IS NULL
           AND ex.Id IS NULL
           AND dr.Id IS NULL
        """;

    public QuickEnrolmentService(IDataAccess dataAccess, ITeachingScopeService scopes, ICourseEnrollmentRepository enrolments)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _enrolments = enrolments ?? throw new ArgumentNullException(nameof(enrolments));
    }

    // ---------------------------------------------------------------- Scan

    /// <summary>One join, one tally. The slots are what the register holds, so what is missing is
    /// slots with no enrolment, exemption or live drop carrying their key.</summary>
    public async Task<QuickEnrolScan> ScanAsync(long schoolId, long academicYearId, TeachingScope scope, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // A scope without reach returns the empty scan before any query runs.
        if (!scope.HasReach)
            return QuickEnrolScan.Nothing;

        // The class/subject pairs this scope may reach; null means no restriction. Resolved once, up
        // front, and applied to every count below.
        var allowed = await _scopes.GetAllowedClassSubjectsAsync(scope, schoolId, academicYearId);

        // True only for a non-null, empty set; a null set means no restriction and falls through
        // to the full scan.
        if (allowed?.Count == 0)
            return QuickEnrolScan.Nothing;

        // Cancellation is checked only between queries, because the token is never passed into
        // LoadDataAsync.
        ct.ThrowIfCancellationRequested();

        // The property names must match the @SchoolId and @AcademicYearId parameters used in both
        // OwedSlots and NotTaken.
        var args = new { SchoolId = schoolId, AcademicYearId = academicYearId };

        // Counts untaken slots for the whole school, per class and subject, summed over
        // assessments and students; scope filtering happens afterwards in memory. Example: 2
        // subjects, 3 assessments and 10 students with no rows give two pairs of 30 each. Because
        // the NotTaken filter keeps only unmatched rows, existing enrolments cannot inflate a
        // count.
        var missing = await _dataAccess.LoadDataAsync<MissingRow, object>($"""
            SELECT g.ClassId, g.SubjectId, COUNT(*) AS Missing
              FROM ({OwedSlots}) g
            {NotTaken}
             GROUP BY g.ClassId, g.SubjectId;
            """, args, ConnName);

        ct.ThrowIfCancellationRequested();

        // One summary per active class: distinct active students for the year, active subject
        // registrations, and registered assessments that join to an examination. The
        // option-then-code order is kept in the candidate and blocked lists built below.
        var summaries = await _dataAccess.LoadDataAsync<ClassSummaryRow, object>("""
            SELECT c.Id                        AS ClassId,
                   c.ClassCode                 AS ClassCode,
                   c.ClassName                 AS ClassName,
                   COALESCE(o.OptionName, '')  AS OptionName,
                   COALESCE(stu.N, 0)          AS Students,
                   COALESCE(sub.N, 0)          AS Subjects,
                   COALESCE(exr.N, 0)          AS Assessments
              FROM classes c
              LEFT JOIN options o ON o.Id = c.OptionId AND o.SchoolId = @SchoolId

              LEFT JOIN (SELECT ClassId, COUNT(DISTINCT StudentId) AS N
                           FROM studentregistration
                          WHERE SchoolId       = @SchoolId
                            AND AcademicYearId = @AcademicYearId
                            AND IsActive       = 1
                          GROUP BY ClassId) stu ON stu.ClassId = c.Id

              LEFT JOIN (SELECT ClassId, COUNT(*) AS N
                           FROM subjectregistration
                          WHERE SchoolId = @SchoolId AND IsActive = 1
                          GROUP BY ClassId) sub ON sub.ClassId = c.Id

              LEFT JOIN (SELECT er.ClassId AS ClassId, COUNT(*) AS N
                           FROM examregistration er
                           JOIN examinations e ON e.Id = er.ExamId
                          WHERE er.SchoolId = @SchoolId
                          GROUP BY er.ClassId) exr ON exr.ClassId = c.Id

             WHERE c.SchoolId = @SchoolId
               AND c.IsActive = 1
             ORDER BY COALESCE(o.OptionName, ''), c.ClassCode;
            """, args, ConnName);

        // Collapse the pairs to one set of reachable subjects per class. A class absent here has
        // nothing in reach, and then belongs in neither list.
        Dictionary<long, HashSet<long>>? reachByClass = allowed is null
            ? null
            : allowed.GroupBy(p => p.ClassId)
                     .ToDictionary(g => g.Key, g => g.Select(p => p.SubjectId).ToHashSet());

        // Drops out-of-reach pairs, then sums per class. In the example above, if only one of the
        // two pairs is allowed, the class needs 30, not 60.
        var missingByClass = missing
            .Where(m => allowed is null || allowed.Contains((m.ClassId, m.SubjectId)))
            .GroupBy(m => m.ClassId).ToDictionary(g => g.Key, g => g.Sum(m => m.Missing));

        var candidates = new List<QuickEnrolClass>();
        var blocked = new List<QuickEnrolClass>();
        var closed = 0;

        foreach (var r in summaries)
        {
            // Used only as a containment test; the set itself is read again below.
            if (reachByClass is not null && !reachByClass.TryGetValue(r.ClassId, out _))
                continue;                                   // nothing in this class is in reach

            // Classes with no active students are left out entirely: they are neither blocked nor
            // counted as closed.
            if (r.Students == 0)
                continue;   // no students - not ours to enrol

            // Under a restriction, this counts the reachable subjects taken from the allowed
            // pairs. Unrestricted, it is the active subject-registration count from the summary.
            var owedSubjects = reachByClass is not null && reachByClass.TryGetValue(r.ClassId, out var owed) ? owed.Count : r.Subjects;

            // NoSubjects takes precedence, so a class with neither subjects nor assessments
            // reports NoSubjects.
            var block = owedSubjects == 0 ? QuickEnrolBlock.NoSubjects
                      : r.Assessments == 0 ? QuickEnrolBlock.NoAssessments
                      : QuickEnrolBlock.None;

            // A blocked class always shows a need of 0, even when missing slots exist for it. A
            // class absent from missingByClass also gets 0.
            var need = block == QuickEnrolBlock.None && missingByClass.TryGetValue(r.ClassId, out var n) ? n : 0;
            var q = new QuickEnrolClass(r.ClassId, r.ClassCode, r.ClassName, r.OptionName,
                                        r.Students, owedSubjects, r.Assessments, need, block);

            // Each class that survives the filters lands in exactly one place: blocked,
            // candidates, or the closed count.
            if (block != QuickEnrolBlock.None) blocked.Add(q);
            else if (need > 0) candidates.Add(q);
            else closed++;
        }

        return new QuickEnrolScan(candidates, blocked, closed);
    }

    /// <summary>The given classes' assessments, each with the number of those classes that registered
    /// it.</summary>
    public async Task<IReadOnlyList<QuickEnrolExam>> ExamsForAsync(long schoolId, IReadOnlyCollection<long> classIds, CancellationToken ct = default)
    {
        // A null or empty class list returns an empty list without touching the database.
        if (classIds is null || classIds.Count == 0)
            return Array.Empty<QuickEnrolExam>();

        // Returns one row per class-assessment registration. Dapper expands the IN @ClassIds list,
        // and Distinct keeps repeated ids out of it. The SQL ORDER BY is superseded by ExamOrder
        // below.
        var rows = await _dataAccess.LoadDataAsync<ExamRow, object>("""
            SELECT er.ClassId AS ClassId,
                   e.Id        AS Id,
                   e.SchoolId  AS SchoolId,
                   e.SessionId AS SessionId,
                   e.ExamCode  AS ExamCode,
                   e.ExamName  AS ExamName,
                   e.ExamRatio AS ExamRatio,
                   e.ExamTotal AS ExamTotal,
                   e.IsActive  AS IsActive
              FROM examregistration er
              JOIN examinations e  ON e.Id = er.ExamId
              LEFT JOIN sessions s ON s.Id = e.SessionId
             WHERE er.SchoolId = @SchoolId
               AND er.ClassId IN @ClassIds
             ORDER BY s.SessionStart, e.ExamName;
            """, new { SchoolId = schoolId, ClassIds = classIds.Distinct().ToList() }, ConnName);

        ct.ThrowIfCancellationRequested();

        // Counts distinct classes per assessment: an exam registered for classes 4 and 7 counts 2,
        // even if class 4 holds two registrations for it.
        var classCounts = rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.Select(r => r.ClassId).Distinct().Count());
        // Keeps one Examination per exam id, taking its fields from the first row;
        // ToList<Examination> upcasts each ExamRow.
        var exams = rows.GroupBy(r => r.Id).Select(g => g.First()).ToList<Examination>();

        // Assessment order, as ExamOrder defines it, not the database's order.
        var list = new List<QuickEnrolExam>();
        list.AddRange(ExamOrder.Sorted(exams).Select(e => new QuickEnrolExam(e.Id, e.ExamName, classCounts[e.Id])));
        return list;
    }

    // ---------------------------------------------------------------- Preview / Run

    public async Task<IReadOnlyList<QuickEnrolClassResult>> PreviewAsync(QuickEnrolRequest request, TeachingScope scope, CancellationToken ct = default)
    {
        // Uses the same gap enumeration as RunAsync, so the counts shown are the rows a run at
        // this moment would offer to insert.
        var (gaps, names) = await GapsAsync(request, scope, ct);

        var list = new List<QuickEnrolClassResult>();
        // Only classes with at least one gap appear. A class whose name was not found shows an
        // empty name, and the list is sorted by name ignoring case.
        list.AddRange(gaps
            .GroupBy(g => g.ClassId)
            .Select(g => new QuickEnrolClassResult(g.Key, names.TryGetValue(g.Key, out var n) ? n : string.Empty, g.Count()))
            .OrderBy(r => r.ClassName, StringComparer.OrdinalIgnoreCase));
        return list;
    }

    public async Task<QuickEnrolOutcome> RunAsync(QuickEnrolRequest request, TeachingScope scope,
                                                  IProgress<QuickEnrolClassResult>? progress = null, CancellationToken ct = default)
    {
        // The gaps are recomputed rather than reused from a preview, so anything enrolled since
        // then is no longer a gap.
        var (gaps, names) = await GapsAsync(request, scope, ct);

        if (gaps.Count == 0)
            return QuickEnrolOutcome.Nothing;

        // Per class, not per call: each class's gaps are written as one batch, and progress is
        // reported per class while it runs.
        var results = new List<QuickEnrolClassResult>();
        // Summed from what BatchInsertAsync reports, not from the gap count.
        var written = 0;

        // Classes are processed in the order they first appear in the query result, not in the
        // preview's name order.
        foreach (var byClass in gaps.GroupBy(g => g.ClassId))
        {
            // Checked before each class. A cancellation after some batches leaves those classes'
            // rows written; this method does not remove them.
            ct.ThrowIfCancellationRequested();

            var name = names.TryGetValue(byClass.Key, out var n) ? n : string.Empty;

            // One slot per gap, tagged with the request's academic year. TotalOrDefault receives
            // the registration total, which may be null.
            var slots = byClass
                .Select(g => new EnrolmentSlot(request.AcademicYearId, g.ClassId, g.SubjectId, g.ExamId, g.StudentId,
                                               CourseEnrolmentRows.TotalOrDefault(g.RegistrationTotal)))
                .ToList();

            var rows = CourseEnrolmentRows.ForSlots(request.SchoolId, slots);
            // One insert call per class.
            var inserted = await _enrolments.BatchInsertAsync(request.SchoolId, rows, null);

            written += inserted;
            var result = new QuickEnrolClassResult(byClass.Key, name, inserted);
            results.Add(result);
            // Reported after each class's batch, carrying that class's inserted count.
            progress?.Report(result);
        }

        return new QuickEnrolOutcome(written, results);
    }

    // ---------------------------------------------------------------- The gaps

    /// <summary>
    /// The same enumeration the scan's count is taken over, one row per gap: the slots of the asked-for
    /// classes (and assessments, when any are given), minus those already taken, limited to what the
    /// scope may reach. Preview and write both rest on this query.
    /// </summary>
    /// <returns>The gaps, and the names of the asked-for classes.</returns>
    private async Task<(List<GapRow> Gaps, Dictionary<long, string> ClassNames)> GapsAsync(QuickEnrolRequest request, TeachingScope scope, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(scope);

        // No reach or no classes yields empty gaps, so PreviewAsync returns an empty list and
        // RunAsync returns Nothing.
        if (!scope.HasReach || request.ClassIds is null || request.ClassIds.Count == 0)
            return (new List<GapRow>(), new Dictionary<long, string>());

        // Same reach as the scan: a gap outside it is never written.
        var allowed = await _scopes.GetAllowedClassSubjectsAsync(scope, request.SchoolId, request.AcademicYearId);
        // Same null and empty rule as the scan: null is unrestricted, empty means nothing.
        if (allowed?.Count == 0)
            return (new List<GapRow>(), new Dictionary<long, string>());

        var classIds = request.ClassIds.Distinct().ToList();
        // A null ExamIds is treated as empty, which means every registered assessment.
        var examIds = request.ExamIds?.Distinct().ToList() ?? new List<long>();
        ct.ThrowIfCancellationRequested();

        // Appends conditions to the WHERE clause that OwedSlots ends with. The exam filter is
        // added only when ids were given, so an empty selection means all assessments rather than
        // none.
        var owed = OwedSlots
                 + "\n           AND sr.ClassId IN @ClassIds"
                 + (examIds.Count > 0 ? "\n           AND er.ExamId IN @ExamIds" : string.Empty);

        var sql = $"""
            SELECT g.ClassId, g.SubjectId, g.ExamId, g.StudentId, g.RegistrationTotal
              FROM ({owed}) g
            {NotTaken};
            """;

        // ExamIds is always supplied, even when the SQL does not reference it.
        var gaps = await _dataAccess.LoadDataAsync<GapRow, object>(sql, new
        {
            SchoolId = request.SchoolId,
            AcademicYearId = request.AcademicYearId,
            ClassIds = classIds,
            ExamIds = examIds
        }, ConnName);

        // The scope is applied in memory after the fetch, by the same class-subject pair test the
        // scan uses.
        if (allowed is not null)
            gaps = gaps.Where(g => allowed.Contains((g.ClassId, g.SubjectId))).ToList();

        ct.ThrowIfCancellationRequested();

        // This set is a display aid only - the write is already decided.
        var names = await _dataAccess.LoadDataAsync<ClassNameRow, object>("""
            SELECT Id AS ClassId, ClassName
              FROM classes
             WHERE SchoolId = @SchoolId AND Id IN @ClassIds;
            """, new { SchoolId = request.SchoolId, ClassIds = classIds }, ConnName);

        return (gaps, names.ToDictionary(r => r.ClassId, r => r.ClassName));
    }

    // ---------------------------------------------------------------- Models

    private sealed class MissingRow
    {
        /// <summary>
        /// Dapper maps columns to these properties by name, using the aliases in the tally query.
        /// </summary>
        public long ClassId { get; set; }
        public long SubjectId { get; set; }
        public int Missing { get; set; }
    }

    /// <summary>
    /// String properties default to empty, so a mapped row never carries a null name.
    /// </summary>
    private sealed class ClassSummaryRow
    {
        public long ClassId { get; set; }
        public string ClassCode { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public string OptionName { get; set; } = string.Empty;
        public int Students { get; set; }
        public int Subjects { get; set; }
        public int Assessments { get; set; }
    }

    /// <summary>
    /// An Examination plus the class it was read through, so one query row maps directly;
    /// ExamsForAsync then collapses these to one exam per id.
    /// </summary>
    private sealed class ExamRow : Examination
    {
        public long ClassId { get; set; }
    }

    private sealed class ClassNameRow
    {
        public long ClassId { get; set; }
        public string ClassName { get; set; } = string.Empty;
    }

    /// <summary>One untaken slot: a student owing a subject's assessment, with the subject
    /// registration's total mark, if any.</summary>
    private sealed class GapRow
    {
        public long ClassId { get; set; }
        public long SubjectId { get; set; }
        public long ExamId { get; set; }
        public long StudentId { get; set; }
        /// <summary>
        /// Nullable, so a missing subject total reaches TotalOrDefault as null.
        /// </summary>
        public int? RegistrationTotal { get; set; }
    }
}
