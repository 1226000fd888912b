/*
 * Assembles transcript print data for the selected students and years from enrolment, session and
 * report-card data. GetTranscriptsAsync first resolves enrolments, then loads student identities
 * and the school's grade remarks. It groups enrolments by year and class and builds one year block
 * per student in each cohort through BuildYearBlocksAsync, which asks the report-card service once
 * for the annual figures and once per session. BuildSubjectRows recomputes each subject's annual
 * average from the regular sessions, and ApplyCumulative weights each year's average by its scored
 * coefficient total. The remark list loaded once per call is shared by every cohort and by the
 * cumulative step.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.ReportCard;
using ZalsaRen.Library.Models.DTOs.Transcript;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.ReportCard;

namespace ZalsaRen.Library.Services.Transcript;

/// <summary>
/// Drives the student transcript printing — the cumulative record of every annual average a student
/// has been awarded across the school years they were enrolled in.
///
/// <para>Reuses <see cref="IReportCardService"/> for the class-level report-card roster and the
/// per-session breakdown — both methods are the same ones the report-card print uses, so the
/// per-student per-subject numbers here always match the report cards exactly. The transcript layers
/// a per-student cumulative averages projection (avg of per-year averages, weighted by total
/// coefficient).</para>
///
/// <para>The transcript shows one table <i>per year</i> the student was enrolled in. Each year-table
/// repeats the per-session columns so a student can be compared across years at a glance — the
/// term-by-term shape of the school report card, but horizontal.</para>
/// </summary>
public sealed class TranscriptService : ITranscriptService
{
    /// <summary>
    /// Runs the raw queries for years, enrolments, session weights and identities.
    /// </summary>
    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Supplies the session picker and the class report-card rows that every year block is built
    /// from.
    /// </summary>
    private readonly IReportCardService _reportCards;
    /// <summary>
    /// Source of the school's grade remarks, loaded once per transcript run.
    /// </summary>
    private readonly IGradeRemarkRepository _remarkRepo;

    /// <summary>
    /// Connection name passed to every query this service runs.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>
    /// Each dependency is checked here, so a null one fails at construction rather than at the
    /// first query.
    /// </summary>
    public TranscriptService(
        IDataAccess dataAccess,
        IReportCardService reportCards,
        IGradeRemarkRepository remarkRepo)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _reportCards = reportCards ?? throw new ArgumentNullException(nameof(reportCards));
        _remarkRepo = remarkRepo ?? throw new ArgumentNullException(nameof(remarkRepo));
    }

    // ----------------------------------------------------------------------------------------------
    // Data projection — exposed for the ViewModel's selectors (year dropdown, student picker).
    // ----------------------------------------------------------------------------------------------

    /// <summary>
    /// Every academic year the school still has at least one student enrolled in. Drives the
    /// transcript's filter picker so users only get years that actually have transcript rows.
    /// </summary>
    public async Task<IReadOnlyList<TranscriptYearOption>> GetAcademicYearsAsync(
        long schoolId, CancellationToken ct = default)
    {
        // The join yields one row per registration, so DISTINCT collapses them to one row per
        // year; the newest YearStart comes first.
        const string sql = @"
            SELECT DISTINCT
                ay.Id,
                ay.AcademicYear,
                ay.IsCurrent,
                ay.YearStart
            FROM academicyears ay
            INNER JOIN studentregistration sr ON sr.AcademicYearId = ay.Id
            WHERE sr.SchoolId = @SchoolId
            ORDER BY ay.YearStart DESC;";

        var rows = await _dataAccess.LoadDataAsync<TranscriptYearOption, object>(
            sql, new { SchoolId = schoolId }, ConnName);
        return rows;
    }

    /// <summary>
    /// Resolves the class each student was registered in for every selected academic year, plus the
    /// year's display string and class identity — one row per (student, year) the student actually
    /// has an enrolment record for. The selected-students-not-enrolled-in-the-year case is filtered
    /// out: the transcript doesn't fabricate a missing year.
    /// </summary>
    public async Task<IReadOnlyList<TranscriptEnrolment>> GetEnrolmentsAsync(
        long schoolId,
        IReadOnlyCollection<long> studentIds,
        IReadOnlyCollection<long> academicYearIds,
        CancellationToken ct = default)
    {
        // Returning early on an empty selection also keeps the IN lists below from being empty.
        if (studentIds.Count == 0 || academicYearIds.Count == 0) return Array.Empty<TranscriptEnrolment>();

        // Duplicate ids are removed before being written into the IN lists as comma-separated
        // text.
        var sIds = string.Join(",", studentIds.Distinct());
        var yIds = string.Join(",", academicYearIds.Distinct());

        // Rows come back ordered by student and then YearStart; a selected year without a
        // registration row for a student simply yields no row for that pair.
        const string sqlBase = @"
            SELECT
                sr.StudentId,
                sr.AcademicYearId,
                ay.AcademicYear,
                ay.YearStart,
                sr.ClassId,
                c.ClassName,
                c.ClassCode
            FROM studentregistration sr
            INNER JOIN academicyears ay ON ay.Id = sr.AcademicYearId
            INNER JOIN classes       c  ON c.Id  = sr.ClassId
            WHERE sr.SchoolId = @SchoolId
              AND sr.StudentId      IN ({0})
              AND sr.AcademicYearId IN ({1})
            ORDER BY sr.StudentId, ay.YearStart;";

        var sql = string.Format(sqlBase, sIds, yIds);

        return await _dataAccess.LoadDataAsync<TranscriptEnrolment, object>(
            sql, new { SchoolId = schoolId }, ConnName);
    }

    // ----------------------------------------------------------------------------------------------
    // Print data — one TranscriptPrintData per input student, ready for the preview/print surface.
    // ----------------------------------------------------------------------------------------------

    public async Task<IReadOnlyList<TranscriptPrintData>> GetTranscriptsAsync(
        long schoolId,
        IReadOnlyCollection<long> studentIds,
        IReadOnlyCollection<long> academicYearIds,
        string lang,
        CancellationToken ct = default)
    {
        // Returns an empty list without running any query when either selection is empty.
        if (studentIds.Count == 0 || academicYearIds.Count == 0) return Array.Empty<TranscriptPrintData>();

        var enrolments = await GetEnrolmentsAsync(schoolId, studentIds, academicYearIds, ct);
        // Without enrolments, the identity and remark queries are skipped entirely.
        if (enrolments.Count == 0) return Array.Empty<TranscriptPrintData>();

        // Identities are loaded for every requested id, including students later dropped for
        // having no blocks.
        var identities = await LoadIdentitiesAsync(schoolId, studentIds, ct);
        // One remark list serves every class scale and the cumulative remark in this call.
        var remarks = await _remarkRepo.GetAllBySchoolAsync(schoolId);

        // Group the enrolments by (year, class) so the report-card service is asked for each year's cohort
        // once and shared by every student registered there.
        var blocksByStudent = new Dictionary<long, List<TranscriptYearBlock>>();
        foreach (var cohort in enrolments.GroupBy(e => (e.AcademicYearId, e.ClassId)))
        {
            // Cancellation is checked once per cohort, before its report-card calls start.
            ct.ThrowIfCancellationRequested();

            var (yearId, classId) = cohort.Key;
            var studentsInCohort = cohort.Select(e => e.StudentId).ToHashSet();

            // Any row of the group carries the same year, so cohort.First() is enough to supply
            // the year's display text.
            var yearBlocks = await BuildYearBlocksAsync(
                schoolId, yearId, classId, studentsInCohort, cohort.First(), remarks, lang, ct);

            // A student can collect several blocks here, one per cohort they appear in.
            foreach (var (sid, block) in yearBlocks)
            {
                if (!blocksByStudent.TryGetValue(sid, out var list))
                    blocksByStudent[sid] = list = new List<TranscriptYearBlock>();
                list.Add(block);
            }
        }

        // Order year-tables by year-start.
        var yearOrder = enrolments
            .GroupBy(e => e.AcademicYearId)
            .ToDictionary(g => g.Key, g => g.First().YearStart);

        var prints = new List<TranscriptPrintData>();
        // Output follows the caller's order of first occurrence; students without any block are
        // skipped, so the result can be shorter than the input.
        foreach (var studentId in studentIds.Distinct())
        {
            if (!blocksByStudent.TryGetValue(studentId, out var blocks) || blocks.Count == 0) continue;

            // Ordinal comparison of YearStart text, ascending, puts the earliest year first when
            // that text sorts chronologically; after this, blocks[0] and blocks[^1] are the first
            // and last years.
            blocks.Sort((a, b) => string.CompareOrdinal(
                yearOrder.GetValueOrDefault(a.AcademicYearId, string.Empty),
                yearOrder.GetValueOrDefault(b.AcademicYearId, string.Empty)));

            // A student with no identity row leaves id null, so the text fields below fall back to
            // empty strings and PhotoPath stays null.
            identities.TryGetValue(studentId, out var id);

            var print = new TranscriptPrintData
            {
                StudentId = studentId,
                StudentCode   = id?.StudentCode   ?? string.Empty,
                FullName      = id?.FullName      ?? string.Empty,
                Gender        = id?.Gender        ?? string.Empty,
                DateOfBirth   = id?.DateOfBirth   ?? string.Empty,
                PlaceOfBirth  = id?.PlaceOfBirth  ?? string.Empty,
                PhotoPath     = id?.PhotoPath,
                CurrentClassName = blocks[^1].ClassName,
                Years         = blocks,
                PeriodLabel   = blocks.Count == 1
                    ? blocks[0].AcademicYear
                    : $"{blocks[0].AcademicYear} — {blocks[^1].AcademicYear}"
            };

            // Sets the cumulative fields on print in place; when no year is scored they keep their
            // defaults.
            ApplyCumulative(print, remarks, lang);
            prints.Add(print);
        }
        return prints;
    }

    /// <summary>
    /// Builds the per-year blocks for a class cohort: every session the class was taught in, plus the
    /// annual average, position and remark from the class-level report card for each student in the cohort.
    /// </summary>
    private async Task<Dictionary<long, TranscriptYearBlock>> BuildYearBlocksAsync(
        long schoolId,
        long yearId,
        long classId,
        HashSet<long> studentIds,
        TranscriptEnrolment context,
        IReadOnlyList<GradeRemark> remarks,
        string lang,
        CancellationToken ct)
    {
        // The picker lists every session of the year; the "All sessions" entry is dropped so only the
        // real sessions become transcript columns.
        var pickerSessions = await _reportCards.GetSessionPickerItemsAsync(schoolId, yearId, "All", ct);
        // Every remaining entry becomes one transcript column, and the same list drives the
        // per-session calls below.
        var sessions = pickerSessions.Where(s => !s.IsAllSessions).ToList();

        // Weights are keyed by session id so each column can look up its ratio and regularity.
        var weights = await LoadSessionWeightsAsync(schoolId, yearId);
        // The call without a session id supplies the annual average, position, remark and class
        // size; it is filtered to the cohort, and ToDictionary requires one row per student.
        var annualRows = await _reportCards.GetReportCardPrintDataAsync(schoolId, yearId, classId, null, null, lang, ct);
        var annual = annualRows.Where(d => studentIds.Contains(d.StudentId)).ToDictionary(d => d.StudentId);

        var perSession
            = new List<(SessionPickerItem Picker, Dictionary<long, ReportCardPrintData> ByStudent)>();
        foreach (var session in sessions)
        {
            // Cancellation is also checked before each per-session report-card call.
            ct.ThrowIfCancellationRequested();
            var rows = await _reportCards.GetReportCardPrintDataAsync(
                schoolId, yearId, classId, null, session.Id, lang, ct);
            // Each entry pairs a session with that session's rows for the cohort, in picker order;
            // columns and session scores rely on this same index order.
            perSession.Add((session, rows.Where(d => studentIds.Contains(d.StudentId))
                                         .ToDictionary(d => d.StudentId)));
        }

        // Carry each session's weight and regularity into the transcript columns; a session without a
        // weight row counts as regular with ratio 1.
        var columns = perSession.Select(p => new TranscriptSessionColumn
        {
            SessionId   = p.Picker.Id,
            SessionName = p.Picker.DisplayName,
            SessionCode = p.ByStudent.Values.FirstOrDefault()?.SessionCode ?? string.Empty,
            SessionRatio = weights.TryGetValue(p.Picker.Id, out var r) ? r.SessionRatio : 1d,
            IsRegular   = !weights.TryGetValue(p.Picker.Id, out var rgl) || rgl.IsRegular,
            Exams       = FirstExamsOf(p.ByStudent),
        }).ToList();

        // Subject remarks use the scale returned for this class.
        var scale = GradeRemarkScale.ForClass(remarks, classId);

        var blocks = new Dictionary<long, TranscriptYearBlock>();
        foreach (var studentId in studentIds)
        {
            // A cohort student missing from the annual report card gets no block for this year.
            if (!annual.TryGetValue(studentId, out var byStudent)) continue;

            // Every block in the cohort shares the same columns list instance.
            var subjects = BuildSubjectRows(byStudent, perSession, columns, studentId, scale, lang);
            // Only subjects with an annual average count toward the year's totals.
            var scoredSubjects = subjects.Where(s => s.AnnualAverage.HasValue).ToList();

            // AnnualAverage, position and remark are copied from the report card, not recomputed
            // from the subject rows; they are only blanked when no subject scored. For example,
            // subjects with coefficients 2 and 3, where only the first is scored, give
            // TotalCoefficient 2.
            blocks[studentId] = new TranscriptYearBlock
            {
                AcademicYearId = yearId,
                AcademicYear = context.AcademicYear,
                ClassId = classId,
                ClassName = byStudent.ClassName,
                ClassCode = byStudent.ClassCode,
                OptionName = byStudent.OptionName,
                Sessions = columns,
                Subjects = subjects,
                AnnualAverage = scoredSubjects.Count > 0 ? byStudent.AnnualAverage : null,
                AnnualPosition = scoredSubjects.Count > 0 ? byStudent.AnnualPosition : null,
                ClassSize = byStudent.TotalStudents,
                AnnualRemark = scoredSubjects.Count > 0 ? byStudent.AnnualRemark : string.Empty,
                TotalCoefficient = scoredSubjects.Sum(s => s.Coefficient),
                TotalMarks = Math.Round(scoredSubjects.Sum(s => s.AnnualTotal ?? 0d), 2)
            };
        }
        return blocks;
    }

    /// <summary>Reads each session's weight + regularity in a single round trip per year.</summary>
    private async Task<Dictionary<long, SessionWeight>> LoadSessionWeightsAsync(long schoolId, long yearId)
    {
        // Only Id, SessionRatio and IsRegular are read, scoped to one school and year.
        const string sql = @"
            SELECT Id, SessionRatio, IsRegular
            FROM   sessions
            WHERE  SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId;";
        var rows = await _dataAccess.LoadDataAsync<SessionWeight, object>(
            sql, new { SchoolId = schoolId, AcademicYearId = yearId }, ConnName);
        // Keyed by session id; ToDictionary throws if the same id appears twice.
        return rows.ToDictionary(r => r.Id);
    }

    /// <summary>Picks the exam columns of the first student we see — identical Slot 1..5 setup across the cohort.</summary>
    private static IReadOnlyList<TranscriptExamColumn> FirstExamsOf(
        Dictionary<long, ReportCardPrintData> byStudent)
    {
        // The first row in dictionary order is used, so a session with no cohort rows yields no
        // exam columns.
        var first = byStudent.Values.FirstOrDefault();
        if (first is null) return Array.Empty<TranscriptExamColumn>();

        // Columns are ordered by SlotIndex.
        return first.Exams.OrderBy(e => e.SlotIndex)
            .Select(e => new TranscriptExamColumn
            {
                ExamId = e.ExamId, ExamName = e.ExamName, ExamCode = e.ExamCode, ExamTotal = e.ExamTotal
            }).ToList();
    }

    /// <summary>
    /// Per-subject rows for one student: the exam marks and mean for each in-year session, and the
    /// annual average recomputed from the regular sessions with its grade remark.
    /// </summary>
    private static List<TranscriptSubjectRow> BuildSubjectRows(
        ReportCardPrintData annual,
        List<(SessionPickerItem Picker, Dictionary<long, ReportCardPrintData> ByStudent)> perSession,
        IReadOnlyList<TranscriptSessionColumn> columns,
        long studentId,
        IReadOnlyList<GradeRemark> scale,
        string lang)
    {
        var rows = new List<TranscriptSubjectRow>();
        // Any lang beginning with "fr" in any case, such as "fr-CM", selects French remark text;
        // everything else, such as "de", selects English.
        var wordsLang = lang.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? "fr" : "en";
        // Rows follow the subjects of the annual report card, so a subject found only in a session
        // row does not appear.
        foreach (var subject in annual.SubjectRows)
        {
            // One slot per in-year session column, in the same order the transcript's header renders them.
            var sessionScores = new List<TranscriptSessionScore>();
            // The student's ratio-weighted mean of the REGULAR sessions: each regular session's mean
            // scaled by its session ratio (default 1), summed and divided by the summed ratios.
            double regularSum = 0d, regularRatioSum = 0d;

            for (var si = 0; si < perSession.Count; si++)
            {
                // Session scores are appended in perSession order, which matches the column order.
                var (picker, students) = perSession[si];
                // If the student has no row in this session, bySession stays null and the slot is
                // still added with empty marks.
                students.TryGetValue(studentId, out var bySession);
                // Subjects are matched by SubjectId; the first match wins.
                var sRow = bySession?.SubjectRows.FirstOrDefault(s => s.SubjectId == subject.SubjectId);

                // Without marks, the session average stays null even when the row exists, and that
                // session drops out of the annual mean.
                var sessionAverage = sRow?.HasMarks == true ? sRow.SubjectAverage : (double?)null;
                // ExamMarks holds five entries in ExamMark1 to ExamMark5 order, or is empty when
                // the session has no row for the subject.
                sessionScores.Add(new TranscriptSessionScore
                {
                    SessionId = picker.Id,
                    ExamMarks = sRow is null
                        ? Array.Empty<double?>()
                        : new double?[]
                        {
                            sRow.ExamMark1, sRow.ExamMark2, sRow.ExamMark3, sRow.ExamMark4, sRow.ExamMark5
                        },
                    SessionAverage = sessionAverage
                });

                // Irregular sessions still show their scores but never enter the annual mean.
                if (sessionAverage is double sv && si < columns.Count && columns[si].IsRegular)
                {
                    // A ratio of zero or below is treated as 1. For example, regular averages 12
                    // (ratio 1) and 15 (ratio 2) give (12 + 30) / 3 = 14.00.
                    var ratio = columns[si].SessionRatio > 0 ? columns[si].SessionRatio : 1d;
                    regularSum       += sv * ratio;
                    regularRatioSum  += ratio;
                }
            }

            // With no regular session carrying marks, the denominator stays 0 and the subject has
            // no annual average, total or remark.
            var annualAverage = regularRatioSum > 0 ? Math.Round(regularSum / regularRatioSum, 2) : (double?)null;
            // The remark is resolved from the rounded average.
            var gradeRemark   = annualAverage is { } a ? GradeRemarkScale.Resolve(scale, a) : null;

            // AnnualTotal is the rounded average times the coefficient; for example, 14.00 with
            // coefficient 3 gives 42.00.
            rows.Add(new TranscriptSubjectRow
            {
                SubjectId = subject.SubjectId,
                SubjectTitle = subject.SubjectTitle,
                SubjectCode = subject.SubjectCode,
                CategoryName = subject.CategoryName,
                CategoryOrder = subject.CategoryOrder,
                Coefficient = subject.Coefficient,
                SessionScores = sessionScores,
                AnnualAverage = annualAverage,
                AnnualTotal = annualAverage is { } avg ? Math.Round(avg * subject.Coefficient, 2) : (double?)null,
                Remark = GradeRemarkScale.TextOf(gradeRemark, wordsLang),
                RemarkCode = GradeRemarkScale.CodeOf(gradeRemark, wordsLang)
            });
        }
        return rows;
    }

    /// <summary>
    /// Computes the cumulative average over the academic years a student actually has rows for, using
    /// the year-average × total-coefficient weighted mean. A year with no scored subjects (coefficient
    /// 0) drops out so it doesn't poison the cumulative with a 0 denominator.
    /// </summary>
    private static void ApplyCumulative(TranscriptPrintData data, IReadOnlyList<GradeRemark> remarks, string lang)
    {
        // A year counts only if it has an annual average and a positive scored coefficient total.
        var scored = data.Years.Where(y => y.AnnualAverage.HasValue && y.TotalCoefficient > 0).ToList();
        // Returns without setting the cumulative fields, so they keep their defaults.
        if (scored.Count == 0) return;

        var weightSum = scored.Sum(y => (double)y.TotalCoefficient);
        // For example, 12.5 over a coefficient of 20 and 14 over 30 give (250 + 420) / 50 = 13.40.
        var weighted  = Math.Round(scored.Sum(y => y.AnnualAverage!.Value * y.TotalCoefficient) / weightSum, 2);

        data.CumulativeAverage = weighted;

        // Same language rule as the subject remarks: "fr" prefixes give French, everything else
        // English.
        var wordsLang = lang.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? "fr" : "en";
        // The cumulative remark uses the scale ForClass returns with no class, not any single
        // year's class scale.
        var resolved = GradeRemarkScale.Resolve(GradeRemarkScale.ForClass(remarks, null), weighted);
        data.CumulativeRemark = GradeRemarkScale.TextOf(resolved, wordsLang);
    }

    private async Task<Dictionary<long, StudentIdentity>> LoadIdentitiesAsync(
        long schoolId, IReadOnlyCollection<long> studentIds, CancellationToken ct)
    {
        // Duplicate ids are removed before being written into the IN list as text.
        var ids = string.Join(",", studentIds.Distinct());
        // FullName is FirstName, followed by a space and LastName only when LastName is non-empty.
        var sql = @"
            SELECT
                s.Id AS StudentId,
                s.StudentCode,
                (s.FirstName || CASE WHEN s.LastName IS NOT NULL AND s.LastName != '' THEN ' ' || s.LastName ELSE '' END) AS FullName,
                s.Gender,
                s.DateOfBirth,
                s.PlaceOfBirth,
                s.ImageUrl AS PhotoPath
            FROM students s
            WHERE s.SchoolId = @SchoolId AND s.Id IN (" + ids + ");";

        var rows = await _dataAccess.LoadDataAsync<StudentIdentity, object>(
            sql, new { SchoolId = schoolId }, ConnName);
        // Keyed by StudentId for lookup while building prints; ToDictionary throws on a repeated
        // id.
        return rows.ToDictionary(r => r.StudentId);
    }

    /// <summary>A compact subset of the session row — just what the transcript service actually consumes.</summary>
    private sealed class SessionWeight
    {
        /// <summary>
        /// Session id, matched against SessionPickerItem.Id when columns are built.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Multiplier for this session in the annual mean; values of zero or below are treated as
        /// 1.
        /// </summary>
        public double SessionRatio { get; set; }
        /// <summary>
        /// When false, the session is shown in the transcript but left out of the annual mean.
        /// </summary>
        public bool IsRegular { get; set; }
    }

    /// <summary>Only what the print renderer reads off the identity row — kept narrow on purpose.</summary>
    private sealed class StudentIdentity
    {
        /// <summary>
        /// Key for the identity dictionary, aliased from students.Id in the query.
        /// </summary>
        public long StudentId { get; set; }
        public string StudentCode { get; set; } = string.Empty;
        /// <summary>
        /// Built in SQL from the first name and an optional last name.
        /// </summary>
        public string FullName { get; set; } = string.Empty;
        public string? Gender { get; set; }
        public string? DateOfBirth { get; set; }
        public string? PlaceOfBirth { get; set; }
        /// <summary>
        /// Read from students.ImageUrl and passed through to the print unchanged, possibly null.
        /// </summary>
        public string? PhotoPath { get; set; }
    }
}
