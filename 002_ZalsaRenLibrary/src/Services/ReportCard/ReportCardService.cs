/*
 * Loads a class's approved marks, pupils, sessions, grading scale and the school's mark weighting,
 * and turns them into ranked rows and printable report cards. GetClassReportCardAsync builds one
 * row per registered pupil, with a weighted average, a remark and a shared-rank position for each
 * session and for the year. GetReportCardPrintDataAsync first calls GetClassReportCardAsync for
 * the rankings. It then loads print-level marks, subjects, teachers, competences, personal details
 * and fee balances, and assembles one card per pupil with subject, category and session figures.
 * All queries go through IDataAccess on the same named connection.
 */
using System.Globalization;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.ReportCard;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Services.ReportCard;

/// <summary>
/// Holds no state between calls apart from the three injected collaborators, so each public call
/// reloads everything it needs from the database.
/// </summary>
public class ReportCardService : IReportCardService
{
    /// <summary>
    /// Runs every SQL query in the class, always with ConnName.
    /// </summary>
    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Supplies the grade remark rows; GradeRemarkScale.ForClass narrows them to the requested
    /// class before any remark is resolved.
    /// </summary>
    private readonly IGradeRemarkRepository _remarkRepo;
    /// <summary>
    /// Used only when printing, to fetch the competence text per subject registration.
    /// </summary>
    private readonly ISubjectCompetenceRepository _competenceRepo;
    /// <summary>
    /// Connection name passed to every query, so all reads of one report go to the same database.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>
    /// Rejects null collaborators at construction, so later methods can use the fields without
    /// checks.
    /// </summary>
    public ReportCardService(
        IDataAccess dataAccess,
        IGradeRemarkRepository remarkRepo,
        ISubjectCompetenceRepository competenceRepo)
    {
        _dataAccess    = dataAccess    ?? throw new ArgumentNullException(nameof(dataAccess));
        _remarkRepo    = remarkRepo    ?? throw new ArgumentNullException(nameof(remarkRepo));
        _competenceRepo = competenceRepo ?? throw new ArgumentNullException(nameof(competenceRepo));
    }

    // ── Class ranking (UI list) ───────────────────────────────────────────────

    public async Task<ClassReportCardResult> GetClassReportCardAsync(
        long schoolId, long academicYearId, long classId,
        string lang, CancellationToken ct = default)
    {
        // The token is only checked here and after the loads; it is never handed to the queries,
        // so a cancelled call still waits for all five loads to finish.
        ct.ThrowIfCancellationRequested();

        // The five loads are independent of each other and all start before the single await, so
        // they run concurrently.
        var scoreTask   = LoadScoresAsync(schoolId, academicYearId, classId);
        var studentTask = LoadStudentNamesAsync(schoolId, academicYearId, classId);
        var remarkTask  = _remarkRepo.GetByClassAsync(schoolId, classId);
        var sessionTask = LoadSessionMetaAsync(schoolId, academicYearId);
        var weightTask  = LoadWeightingAsync(schoolId);

        await Task.WhenAll(scoreTask, studentTask, remarkTask, sessionTask, weightTask);
        ct.ThrowIfCancellationRequested();

        var allScores   = scoreTask.Result;
        var students    = studentTask.Result;
        // Picks out of the school-wide remark rows the scale that applies to this class; the rest
        // of the method works only with this narrowed scale.
        var scale       = GradeRemarkScale.ForClass(remarkTask.Result, classId);
        var sessionMeta = sessionTask.Result;

        // Session columns come from the scores actually found, not from the session list, so a
        // session with no approved marks in this class gets no column and no ranking.
        var sessions = BuildSessionList(allScores, sessionMeta);
        var rows     = ComputeRows(allScores, students, sessions, scale, lang, weightTask.Result);

        // The class code is read from the first pupil; a class with no active registrations
        // returns an empty name and no rows.
        var firstStudent = students.FirstOrDefault();
        return new ClassReportCardResult
        {
            ClassId   = classId,
            ClassName = firstStudent?.ClassCode ?? string.Empty,
            Sessions  = sessions,
            Rows      = rows
        };
    }

    // ── Session dropdown (UI picker) ──────────────────────────────────────────

    public async Task<IReadOnlyList<SessionPickerItem>> GetSessionPickerItemsAsync(
        long schoolId, long academicYearId,
        string allSessionsLabel, CancellationToken ct = default)
    {
        // Unlike the ranking, the picker lists every active session of the year, regular or not,
        // whether or not it has marks.
        var sessionMeta = await LoadSessionMetaAsync(schoolId, academicYearId);
        ct.ThrowIfCancellationRequested();

        // The first entry has id 0 and its flag set, standing for all sessions; the real sessions
        // follow it.
        var items = new List<SessionPickerItem>(sessionMeta.Count + 1)
        {
            new(0, allSessionsLabel, true)
        };
        // Sessions are ordered by their Start text, so the dropdown order follows string
        // comparison of the stored start values.
        items.AddRange(sessionMeta.Values
            .OrderBy(m => m.Start)
            .Select(m => new SessionPickerItem(m.Id, m.SessionName, false)));
        return items;
    }

    private async Task<Academics.MarkWeighting> LoadWeightingAsync(long schoolId)
    {
        // Reads the school's level, which decides whether subject coefficients weigh in the
        // averages.
        const string sql = "SELECT Level FROM schools WHERE Id = @SchoolId";
        var levels = await _dataAccess.LoadDataAsync<string, object>(
            sql, new { SchoolId = schoolId }, ConnName);
        // A missing school yields no row, so ForLevel receives null and its own default applies.
        return Academics.MarkWeightingPolicy.ForLevel(levels.FirstOrDefault());
    }

    /// <summary>
    /// The active promotion rules of a class, plus the name of the class a pupil
    /// would move up to. An unknown next class gives an empty name.
    /// </summary>
    private async Task<(List<PromotionRule> Rules, string NextClassName)> LoadPromotionAsync(
        long schoolId, long classId)
    {
        // Only active rules of this class are read, in RuleOrder and then Id, so
        // PromotionPolicy.Decide sees them in a fixed order even when two rules share an order
        // number.
        const string rulesSql = @"SELECT Id, SchoolId, ClassId, RuleOrder, MinAverage, MinSubjectsPassed, Combine, Outcome, Comment, IsActive
                FROM promotionrules
               WHERE SchoolId = @SchoolId AND ClassId = @ClassId AND IsActive = 1
               ORDER BY RuleOrder, Id;";

        // The next class must belong to the same school; a class without a next class, or one
        // pointing elsewhere, returns no row and hence an empty name.
        const string nextSql = @"SELECT n.ClassName
                FROM classes c
                JOIN classes n ON n.Id = c.NextClassId AND n.SchoolId = c.SchoolId
               WHERE c.SchoolId = @SchoolId AND c.Id = @ClassId;";

        var rules = await _dataAccess.LoadDataAsync<PromotionRule, object>(
            rulesSql, new { SchoolId = schoolId, ClassId = classId }, ConnName);

        // This second query starts only after the first has finished, unlike the parallel loads of
        // the public methods.
        var next = await _dataAccess.LoadDataAsync<string, object>(
            nextSql, new { SchoolId = schoolId, ClassId = classId }, ConnName);

        return (rules, next.FirstOrDefault() ?? string.Empty);
    }

    private async Task<Dictionary<long, SessionMeta>> LoadSessionMetaAsync(long schoolId, long academicYearId)
    {
        // Only active sessions of the year are read; SessionStart is aliased to Start so it maps
        // onto SessionMeta.
        const string sql = @"SELECT Id, SessionName, SessionCode, SessionRatio, IsRegular, SessionStart AS Start
                    FROM sessions
                    WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId AND IsActive = 1";
        var rows = await _dataAccess.LoadDataAsync<SessionMeta, object>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
        // Keyed by session id for the lookups in BuildSessionList and the print path; ToDictionary
        // throws if the query ever returns the same Id twice.
        return rows.ToDictionary(r => r.Id);
    }

    /// <summary>
    /// Returns one row per pupil, subject and exam with the mark, the exam's ratio and total, and
    /// the session's ratio and regular flag. The inner join to an active subject registration drops
    /// marks for subjects no longer registered to the class, and a null coefficient counts as 1.
    /// </summary>
    private async Task<List<SubjectSessionScore>> LoadScoresAsync(
        long schoolId, long academicYearId, long classId)
    {
        // Join chain: examinations → sessions (SessionRatio); subjectregistration
        // provides the coefficient (it lives there, not on the subjects catalog row)
        const string sql = @"
            SELECT ce.StudentId,
                   ce.SubjectId,
                   e.SessionId,
                   s.SessionRatio,
                   s.IsRegular,
                   COALESCE(sr.Coefficient, 1) AS Coefficient,
                   ce.ExamId,
                   e.ExamRatio,
                   e.ExamTotal,
                   ce.TotalMark,
                   ce.StudentMark
            FROM   courseenrollment    ce
            JOIN   examinations         e  ON e.Id  = ce.ExamId
            JOIN   sessions             s  ON s.Id  = e.SessionId
            JOIN   subjectregistration sr  ON  sr.SchoolId  = ce.SchoolId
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
            ORDER BY ce.StudentId, ce.SubjectId, ce.ExamId;";

        // Rows come ordered by pupil, subject and exam, which keeps the later groupings in a
        // stable order.
        return await _dataAccess.LoadDataAsync<SubjectSessionScore, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId },
            ConnName);
    }

    /// <summary>
    /// Returns the pupils actively registered in the class for the year; this list, not the marks,
    /// decides which rows the ranking has.
    /// </summary>
    private async Task<List<StudentNameRow>> LoadStudentNamesAsync(
        long schoolId, long academicYearId, long classId)
    {
        // Names are ordered by last name then first name, and that order is kept as the tie order
        // when positions are shared.
        const string sql = @"
            SELECT st.Id        AS StudentId,
                   st.StudentCode,
                   (st.FirstName || ' ' || COALESCE(st.LastName,'')) AS FullName,
                   c.ClassCode
            FROM   studentregistration sr
            JOIN   students st ON st.Id = sr.StudentId
            JOIN   classes  c  ON c.Id  = sr.ClassId
            WHERE  sr.SchoolId       = @SchoolId
              AND  sr.AcademicYearId = @AcademicYearId
              AND  sr.ClassId        = @ClassId
              AND  sr.IsActive       = 1
            ORDER BY st.LastName, st.FirstName;";

        // FullName may end in a space when LastName is null, which ComputeRows trims.
        return await _dataAccess.LoadDataAsync<StudentNameRow, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId },
            ConnName);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static IReadOnlyList<SessionInfo> BuildSessionList(
        List<SubjectSessionScore> scores,
        Dictionary<long, SessionMeta> meta)
    {
        // One entry per distinct session found in the marks, in first-seen order before the final
        // sort.
        return scores
            .Select(s => s.SessionId).Distinct()
            .Select(sid =>
            {
                // A session with marks but no active metadata still gets an entry, with empty name
                // and code and marked not regular.
                meta.TryGetValue(sid, out var m);
                // Missing metadata makes the session non-regular, so it is shown and ranked but
                // never enters the annual average.
                return new SessionInfo(sid, m?.SessionName ?? string.Empty,
                    m?.SessionCode ?? string.Empty, m?.IsRegular ?? false);
            })
            .OrderBy(s => meta.TryGetValue(s.SessionId, out var m) ? m.Start : string.Empty)
            .ToList();
    }

    /// <summary>
    /// For every pupil and every session found, builds subject averages from that session's exams,
    /// combines them with MarkCalculator.Average under the school's weighting, and records a
    /// rounded average, a remark and an absent flag. It then derives the annual average from
    /// regular sessions only, and finally ranks every session and the year across all rows.
    /// </summary>
    private static List<StudentReportCardRow> ComputeRows(
        List<SubjectSessionScore> allScores,
        List<StudentNameRow> students,
        IReadOnlyList<SessionInfo> sessions,
        IReadOnlyList<GradeRemark> remarks,
        string lang,
        Academics.MarkWeighting weighting)
    {
        // Every pupil is evaluated for every session in this set, even a session with none of that
        // pupil's marks.
        var sessionIds    = sessions.Select(s => s.SessionId).ToHashSet();
        // Grouping once by pupil avoids scanning all scores for each pupil.
        var scoresByStudent = allScores.GroupBy(s => s.StudentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var rows = new List<StudentReportCardRow>(students.Count);

        foreach (var student in students)
        {
            var row = new StudentReportCardRow
            {
                StudentId   = student.StudentId,
                StudentCode = student.StudentCode,
                FullName    = student.FullName.Trim(),
                ClassCode   = student.ClassCode
            };

            // A pupil without any approved mark gets an empty list, so every session average comes
            // out 0 and the pupil ranks last.
            scoresByStudent.TryGetValue(student.StudentId, out var studentScores);
            studentScores ??= new List<SubjectSessionScore>();

            var sessionAverages = new Dictionary<long, double>();

            // The inner work for one session: group that session's marks by subject, average each
            // subject, then combine the subjects.
            foreach (var sessionId in sessionIds)
            {
                // The session's marks for this pupil are filtered from the pupil's own list, not
                // from allScores.
                var sessionScores = studentScores.Where(s => s.SessionId == sessionId).ToList();
                bool hasAbsent    = false;
                var subjectResults = new List<SubjectResult>();

                foreach (var subjectGroup in sessionScores.GroupBy(s => s.SubjectId))
                {
                    // One exam with no mark in any subject flags the whole session as having
                    // absent marks; the averages still use whatever marks there are.
                    if (subjectGroup.Any(e => e.StudentMark == null)) hasAbsent = true;

                    var assessments = subjectGroup
                        .Select(e => new AssessmentMark(
                            e.StudentMark,
                            e.TotalMark,
                            e.ExamRatio));

                    double? subAvg   = MarkCalculator.SubjectAverage(assessments);
                    // All rows of a subject share its registration coefficient, so the first row's
                    // value stands for the group.
                    int     subCoeff = subjectGroup.First().Coefficient;
                    subjectResults.Add(new SubjectResult(subAvg, subCoeff));
                }

                // Weighted (or not, depending on the school's level): each
                // subject counts by its coefficient. Kept as doubles all the way
                // so the decimals survive until the average is rounded below.
                double avgWeighted = MarkCalculator.Average(subjectResults, weighting) ?? 0d;

                // The unrounded session average is kept for the annual calculation below, so
                // rounding happens once on each figure.
                sessionAverages[sessionId] = avgWeighted;
                // The lookup always finds a match because sessionIds was built from the same list.
                var sessionInfo = sessions.First(s => s.SessionId == sessionId);

                // Each session entry is replaced outright per pupil, so Position stays unset until
                // AssignPositions runs after all rows exist.
                row.SessionResults[sessionId] = new SessionResult
                {
                    // Rounded once, here, for display only; the remark is
                    // resolved from the unrounded average.
                    Average         = Math.Round(avgWeighted, 2),
                    Remark          = ResolveRemark(remarks, avgWeighted, lang),
                    HasAbsentMarks  = hasAbsent
                };
            }

            // Annual = ratio-weighted average of regular-only sessions
            var regularSessionIds = sessions.Where(s => s.IsRegular).Select(s => s.SessionId).ToHashSet();
            // A regular session counts towards the year only if the pupil has at least one
            // non-null mark in it, so a term the pupil missed entirely does not pull the annual
            // average down to zero.
            var activeRegular = studentScores
                .Where(s => s.StudentId == student.StudentId && regularSessionIds.Contains(s.SessionId) && s.StudentMark != null)
                .Select(s => s.SessionId)
                .Distinct()
                .ToList();

            double annualAvg = 0;
            // With no active regular session the annual average stays 0 and the remark is resolved
            // for 0.
            if (activeRegular.Count > 0)
            {
                double totalRatio    = 0;
                double weightedSum   = 0;
                foreach (var sessionId in activeRegular)
                {
                    // The session ratio is read from any score row of that session, since every
                    // row of a session carries the same value from the sessions join.
                    var sInfo = allScores.First(s => s.SessionId == sessionId);
                    double ratio = sInfo.SessionRatio;
                    // For example, averages 12 with ratio 1 and 14 with ratio 2 give (12×1 + 14×2)
                    // / 3 = 13.33.
                    if (sessionAverages.TryGetValue(sessionId, out double avg))
                    {
                        weightedSum  += avg * ratio;
                        totalRatio   += ratio;
                    }
                }
                // Ratios that sum to zero or less give 0 instead of a division by zero.
                annualAvg = totalRatio > 0 ? weightedSum / totalRatio : 0;
            }

            // The remark on the next line uses the unrounded annual average, the same rule as the
            // session remarks.
            row.AnnualAverage = Math.Round(annualAvg, 2);
            row.AnnualRemark  = ResolveRemark(remarks, annualAvg, lang);
            rows.Add(row);
        }

        // A row without the session gets -1, which sorts below any real average, and only rows
        // that have the session receive a position.
        foreach (var sessionId in sessionIds)
            AssignPositions(rows, r => r.SessionResults.TryGetValue(sessionId, out var sr) ? sr.Average : -1,
                (r, pos) => { if (r.SessionResults.TryGetValue(sessionId, out var sr)) sr.Position = pos; });

        // The annual ranking runs last over the same rows, with the rounded annual averages.
        AssignPositions(rows, r => r.AnnualAverage, (r, pos) => r.AnnualPosition = pos);
        return rows;
    }

    // Both the annual rows and the per-session results are ranked on the same
    // rule: equal averages share a position.
    private static void AssignPositions(List<StudentReportCardRow> rows,
        Func<StudentReportCardRow, double> getAvg,
        Action<StudentReportCardRow, int> setPos)
    {
        // Sorted on the rounded averages, highest first; LINQ ordering is stable, so equal
        // averages keep the pupils' name order.
        var sorted = rows.OrderByDescending(getAvg).ToList();
        int rank   = 1;
        for (int i = 0; i < sorted.Count; i++)
        {
            // The rank only moves on a strictly lower average, and then jumps to the row's place,
            // so 15, 12, 12, 9 become positions 1, 2, 2, 4.
            if (i > 0 && getAvg(sorted[i]) < getAvg(sorted[i - 1])) rank = i + 1;
            setPos(sorted[i], rank);
        }
    }

    /// <summary>
    /// Resolves the band of the average on the given scale and returns its text in the requested
    /// language.
    /// </summary>
    private static string ResolveRemark(IReadOnlyList<GradeRemark> scale, double average, string lang) =>
        GradeRemarkScale.TextOf(GradeRemarkScale.Resolve(scale, average), lang);

    /// <summary>
    /// Same band lookup as ResolveRemark, returning the band's code instead of its text.
    /// </summary>
    private static string ResolveRemarkCode(IReadOnlyList<GradeRemark> scale, double average, string lang) =>
        GradeRemarkScale.CodeOf(GradeRemarkScale.Resolve(scale, average), lang);

    // ── Print data (full official report card) ────────────────────────────────

    public async Task<IReadOnlyList<ReportCardPrintData>> GetReportCardPrintDataAsync(
        long schoolId, long academicYearId, long classId,
        long? studentId, long? sessionId, string lang,
        CancellationToken ct = default)
    {
        // Builds one card per pupil, or for a single pupil when studentId is set; sessionId null
        // asks for the annual card, a value asks for that session's card.
        ct.ThrowIfCancellationRequested();

        // The class ranking runs alongside the other loads; its own inner loads repeat the session
        // and remark queries made here.
        var resultTask    = GetClassReportCardAsync(schoolId, academicYearId, classId, lang, ct);
        var sessionTask   = LoadSessionMetaAsync(schoolId, academicYearId);
        var remarkTask    = _remarkRepo.GetByClassAsync(schoolId, classId);
        var teacherTask   = LoadTeachersBySubjectRegAsync(schoolId, academicYearId, classId);
        var feeBalTask    = LoadFeeBalancesAsync(schoolId, academicYearId, classId, studentId);
        var weightTask    = LoadWeightingAsync(schoolId);
        await Task.WhenAll(resultTask, sessionTask, remarkTask, teacherTask, feeBalTask, weightTask);
        ct.ThrowIfCancellationRequested();

        var classResult    = resultTask.Result;
        var sessionMeta    = sessionTask.Result;
        var scale          = GradeRemarkScale.ForClass(remarkTask.Result, classId);
        var teachersBySubj = teacherTask.Result;
        var feeBalances    = feeBalTask.Result;
        var weighting      = weightTask.Result;

        // Regular sessions ordered chronologically
        var regularSessions = sessionMeta.Values
            .Where(s => s.IsRegular)
            .OrderBy(s => s.Start)
            .ToList();

        // The annual report card (sessionId == null) lists every regular session.
        // A picked session lists the regular sessions up to and including it.
        List<SessionMeta> sessionsToShow;
        bool isAnnual;
        // With no session picked, every regular session is shown and the annual figures are
        // printed.
        if (!sessionId.HasValue)
        {
            sessionsToShow = regularSessions;
            isAnnual = true;
        }
        else
        {
            // With regular sessions A, B, C: picking B gives A and B and no annual figures;
            // picking C gives all three with annual figures; a non-regular or unknown session
            // gives index -1, all regular sessions, and no annual figures.
            int idx = regularSessions.FindIndex(s => s.Id == sessionId.Value);
            sessionsToShow = idx >= 0
                ? regularSessions.Take(idx + 1).ToList()
                : regularSessions;
            // Annual figures are shown only when the picked session is the
            // last regular session of the year.
            isAnnual = idx >= 0 && idx == regularSessions.Count - 1;
        }

        // Session whose exam columns feed the detail table.
        // Annual (null)   → the most recent regular session.
        // Specific session → that session's own exams (NOT forced to the latest
        // regular session, which would ignore the user's selection).
        bool showAllExams = !sessionId.HasValue;
        // A year without regular sessions falls back to 0, which matches no session and leaves the
        // detail table empty.
        long examSessionId = sessionId
            ?? regularSessions.LastOrDefault()?.Id
            ?? 0L;

        // Detail table columns = exams of the displayed sessions.
        // Annual (null) → one column per regular session, ordered chronologically.
        // Picked session → the exams INSIDE that session (up to 5), ordered by ratio.
        var annualColumns = showAllExams;
        // The annual card reads marks of every regular session so BuildTermSlots can average each
        // one; a picked session reads only its own marks.
        var includeSessionFilterList = showAllExams
            ? regularSessions.Select(s => s.Id).ToList()
            : (IReadOnlyList<long>)new List<long> { examSessionId };

        // Unlike the ranking scores, these rows keep unapproved marks with an empty value, so
        // every subject with an enrolment still shows its line.
        var printScores = await LoadPrintScoresAsync(
            schoolId, academicYearId, classId, studentId,
            includeSessionFilterList);
        ct.ThrowIfCancellationRequested();

        // Detail table columns (≤5):
        //   Annual  → one per session  (SlotIndex 1..N)
        //   Picked  → one per exam      (SlotIndex 1..N)
        var examSlots = annualColumns
            ? BuildTermSlots(regularSessions)
            : BuildExamSlots(printScores, examSessionId);

        // Class subject layout (coefficients, categories)
        var classSubjects = await LoadClassSubjectsAsync(schoolId, classId);

        // Student personal details
        var studentHeaders = await LoadStudentHeadersAsync(
            schoolId, academicYearId, classId, studentId);
        // Keyed by pupil; a pupil in the ranking without a header row is skipped below.
        var headerById = studentHeaders.ToDictionary(h => h.StudentId);
        ct.ThrowIfCancellationRequested();

        // Subject competence/appreciation
        var allSubjRegIds = classSubjects.Select(s => s.SubjectRegistrationId).Distinct();
        // The session id is passed as given, null on the annual card, so the competence text
        // follows the card's own session.
        var competenceMap = await _competenceRepo.GetCompetenceMapAsync(
            schoolId, sessionId, allSubjRegIds);

        // On the annual card the key is 0, so unless a session has that id, session stays null and
        // the card's session name and code are empty.
        sessionMeta.TryGetValue(sessionId ?? 0L, out var session);

        // Class average for display
        double classAvg = ComputeClassAverage(classResult, sessionId);
        // OutOf counts every ranked pupil in the class, even when only one pupil's card is built.
        int totalStudents = classResult.Rows.Count;

        // Index the print scores once by student (O(n) instead of O(n×k)).
        var printScoresByStudent = printScores
            .GroupBy(s => s.StudentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Filter rows to the target student
        var targetRows = studentId.HasValue
            ? classResult.Rows.Where(r => r.StudentId == studentId.Value)
            : classResult.Rows;

        // Only the annual card is decided by the promotion rules; a term card
        // carries no promotion decision and no next class.
        var (promotionRules, nextClassName) = sessionId == null
            ? await LoadPromotionAsync(schoolId, classId)
            : (new List<PromotionRule>(), string.Empty);

        // Cards come out in ranking-row order, which is the pupils' name order.
        var printData = new List<ReportCardPrintData>();

        // Each pupil's marks come from the print rows, while session averages, positions and the
        // annual figures come from the class ranking row.
        foreach (var row in targetRows)
        {
            printScoresByStudent.TryGetValue(row.StudentId, out var studentScores);
            studentScores ??= new List<PrintScoreRow>();

            // Pupils whose header no longer matches the active registration get no card.
            if (!headerById.TryGetValue(row.StudentId, out var hdr))
                continue;

            var subjectRows = BuildSubjectRows(
                classSubjects, studentScores, examSlots,
                teachersBySubjRegId: teachersBySubj,
                competenceMap: competenceMap,
                remarks: scale,
                lang: lang,
                weighting: weighting);

            // Subjects without any mark are left out of the totals, the pass count and the
            // promotion decision, though they still appear in SubjectRows.
            var subjectsWithMarks = subjectRows.Where(r => r.HasMarks).ToList();
            int grandTotalCoeff = subjectsWithMarks.Sum(r => r.Coefficient);
            double grandTotalMarks = subjectsWithMarks.Sum(r => r.SubjectTotal);
            int markedSubjectCount = subjectsWithMarks.Count;
            // A subject counts as passed at a rounded average of 10 or more; IsFailingAverage in
            // BuildSubjectRows uses the unrounded value.
            int subjectsPassed     = subjectsWithMarks.Count(r => r.SubjectAverage >= 10);

            var sessionSummaries = new List<ReportCardSessionSummary>(sessionsToShow.Count);
            // One summary per shown session, numbered from 1 in chronological order; a session the
            // pupil has no result for shows 0 with an empty remark.
            for (int i = 0; i < sessionsToShow.Count; i++)
            {
                var s = sessionsToShow[i];
                row.SessionResults.TryGetValue(s.Id, out var sr);
                sessionSummaries.Add(new ReportCardSessionSummary
                {
                    SessionId    = s.Id,
                    SessionCode  = s.SessionCode,
                    SessionName  = s.SessionName,
                    Average      = sr?.Average ?? 0,
                    Position     = sr?.Position ?? 0,
                    OutOf        = totalStudents,
                    Remark       = sr?.Remark ?? string.Empty,
                    DisplayOrder = i + 1
                });
            }

            // The overall remark uses the picked session's rounded average, or the rounded annual
            // average on the annual card, rather than the unrounded figures the ranking used.
            double overallAvg = sessionId.HasValue
                ? (row.SessionResults.TryGetValue(sessionId.Value, out var picked)
                    ? picked.Average : 0)
                : row.AnnualAverage;

            // Personal fields come from the header row, while names and averages come from the
            // ranking row; empty fields become empty strings and a blank photo path becomes null.
            printData.Add(new ReportCardPrintData
            {
                StudentId   = row.StudentId,
                StudentCode = row.StudentCode,
                FullName    = row.FullName,
                Gender      = hdr?.Gender ?? string.Empty,
                DateOfBirth = hdr?.DateOfBirth?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
                PlaceOfBirth = hdr?.PlaceOfBirth ?? string.Empty,
                Address      = hdr?.Address ?? string.Empty,
                GovUniqueIdentifier = hdr?.GovId ?? string.Empty,
                PhotoPath   = string.IsNullOrWhiteSpace(hdr?.ImageUrl) ? null : hdr!.ImageUrl,
                ClassName   = hdr?.ClassName ?? string.Empty,
                ClassCode   = hdr?.ClassCode ?? string.Empty,
                OptionName  = hdr?.OptionName ?? string.Empty,
                SessionId   = sessionId,
                SessionName = session?.SessionName ?? string.Empty,
                SessionCode = session?.SessionCode ?? string.Empty,
                Exams       = examSlots,
                SubjectRows = subjectRows,
                GrandTotalCoef   = grandTotalCoeff,
                GrandTotalMarks  = Math.Round(grandTotalMarks, 2),
                MarkedSubjectCount = markedSubjectCount,
                SubjectsPassed   = subjectsPassed,
                Promotion        = sessionId == null
                                        ? PromotionPolicy.Decide(
                                              promotionRules,
                                              subjectsWithMarks.Count > 0
                                                  ? (double?)row.AnnualAverage
                                                  : null,
                                              subjectsPassed)
                                        : null,
                NextClassName    = nextClassName,
                SessionSummaries = sessionSummaries,
                AnnualAverage    = isAnnual ? (double?)row.AnnualAverage : null,
                // No annual rank before the last regular session is reached.
                AnnualPosition   = isAnnual ? (int?)row.AnnualPosition : null,
                AnnualRemark     = isAnnual ? row.AnnualRemark : string.Empty,
                ClassAverage     = classAvg,
                TotalStudents    = totalStudents,
                OverallRemark    = subjectsWithMarks.Count > 0
                                        ? ResolveRemark(scale, overallAvg, lang)
                                        : string.Empty,
                OverallRemarkCode = subjectsWithMarks.Count > 0
                                        ? ResolveRemarkCode(scale, overallAvg, lang)
                                        : string.Empty,
                RemarkScale      = GradeRemarkScale.Bands(scale, lang),
                QrContent        = string.Empty,
                FeeBalance       = feeBalances.GetValueOrDefault(row.StudentId, 0)
            });
        }

        // An empty list results when the class has no ranked rows or the requested pupil is not
        // among them.
        return printData;
    }

    /// <summary>
    /// Returns the exam-level rows for the cards, limited to the given sessions and optionally to
    /// one pupil.
    /// </summary>
    private async Task<List<PrintScoreRow>> LoadPrintScoresAsync(
        long schoolId, long academicYearId, long classId,
        long? studentId,
        IReadOnlyList<long> sessionIds)
    {
        // Without any session id the IN list would be empty, so no query is run.
        if (sessionIds.Count == 0) return new List<PrintScoreRow>();

        // Ids are joined as plain numbers, for example 3, 7 and 9 become "3,7,9".
        var sessionFilter = string.Join(",", sessionIds);

        // The session ids are numbers, so they are written into the IN list directly.
        var studentFilter = studentId.HasValue ? " AND ce.StudentId = @StudentId" : string.Empty;

        // Only pupils actively registered in the class for the year are returned, and only
        // subjects with an active registration; the ordering puts a pupil's rows together, by
        // category, subject and highest exam ratio first.
        var sql = $@"
            SELECT st.Id          AS StudentId,
                   st.StudentCode,
                   (st.FirstName || ' ' || COALESCE(st.LastName, '')) AS FullName,
                   COALESCE(st.Gender, '')       AS Gender,
                   -- Raw, not formatted: strftime is SQLite's and MySQL has no such
                   -- function, so this query threw on every server-backed school.
                   -- The shaping happens in C# below, where both engines agree.
                   st.DateOfBirth,
                   COALESCE(st.PlaceOfBirth, '') AS PlaceOfBirth,
                   COALESCE(st.Address, '')      AS Address,
                   COALESCE(st.ImageUrl, '')     AS ImageUrl,
                   c.ClassCode,
                   c.ClassName,
                   COALESCE(o.OptionName, '')    AS OptionName,
                   sub.Id          AS SubjectId,
                   sub.SubjectTitle,
                   sub.SubjectCode,
                   sr.Id           AS SubjectRegistrationId,
                   COALESCE(sr.Coefficient, 1)  AS Coefficient,
                   COALESCE(sc.CategoryName, '') AS CategoryName,
                   COALESCE(sc.CategoryOrder, 999) AS CategoryOrder,
                   e.Id            AS ExamId,
                   e.ExamName,
                   e.ExamCode,
                   e.ExamRatio,
                   e.ExamTotal,
                   ce.TotalMark,
                   se.Id           AS SessionId,
                   -- Approved marks only, as for the averages: a mark awaiting approval must not
                   -- reach the card beside an average that leaves it out. The row stays, so the
                   -- subject keeps its line with an empty cell.
                   CASE WHEN ce.MarkStatus = 'Approved' THEN ce.StudentMark ELSE NULL END AS StudentMark
            FROM   courseenrollment    ce
            JOIN   examinations         e   ON e.Id  = ce.ExamId
            JOIN   sessions             se  ON se.Id = e.SessionId
            JOIN   subjects             sub ON sub.Id = ce.SubjectId
            JOIN   subjectregistration  sr
                       ON sr.SchoolId  = ce.SchoolId
                      AND sr.ClassId   = ce.ClassId
                      AND sr.SubjectId = ce.SubjectId
                      AND sr.IsActive  = 1
            LEFT JOIN subjectcategories sc ON sc.Id = sr.CategoryId AND sc.SchoolId = ce.SchoolId
            JOIN   studentregistration  streg
                       ON streg.StudentId      = ce.StudentId
                      AND streg.SchoolId       = ce.SchoolId
                      AND streg.AcademicYearId = ce.AcademicYearId
                      AND streg.ClassId        = ce.ClassId
                      AND streg.IsActive       = 1
            JOIN   students st ON st.Id = ce.StudentId AND st.SchoolId = ce.SchoolId
            JOIN   classes  c  ON c.Id  = ce.ClassId   AND c.SchoolId = ce.SchoolId
            LEFT JOIN options o ON o.Id = c.OptionId   AND o.SchoolId = ce.SchoolId
            WHERE  ce.SchoolId       = @SchoolId
              AND  ce.AcademicYearId = @AcademicYearId
              AND  ce.ClassId        = @ClassId
              AND  se.Id             IN ({sessionFilter})"
            + studentFilter
            + " ORDER BY st.Id, sc.CategoryOrder, sub.SubjectTitle, e.ExamRatio DESC;";

        // StudentId is always bound, even when the filter is absent and the query does not use it.
        return await _dataAccess.LoadDataAsync<PrintScoreRow, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, StudentId = studentId },
            ConnName);
    }

    /// <summary>
    /// Maps each active subject registration of the class to its teachers' names, joined into one
    /// string.
    /// </summary>
    private async Task<Dictionary<long, string>> LoadTeachersBySubjectRegAsync(
        long schoolId, long academicYearId, long classId)
    {
        // Every teacher assignment of the school is read and then narrowed to the class through
        // the subject registration join.
        const string sql = @"
            SELECT sr.Id AS SubjectRegistrationId,
                   (u.FirstName || ' ' || COALESCE(u.LastName, '')) AS TeacherName
            FROM   subjectteachers     stt
            JOIN   employees           emp ON emp.Id = stt.EmployeeId
            JOIN   userschools         us  ON us.Id  = emp.UserSchoolId
            JOIN   users               u   ON u.Id   = us.UserId
            JOIN   subjectregistration sr
                       ON sr.Id       = stt.SubjectRegistrationId
                      AND sr.SchoolId = stt.SchoolId
                      AND sr.ClassId  = @ClassId
                      AND sr.IsActive = 1
            WHERE  stt.SchoolId = @SchoolId;";

        var rows = await _dataAccess.LoadDataAsync<SubjectTeacherNameRow, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId },
            ConnName);

        // Several teachers on one subject are joined with a comma, and names repeated after
        // trimming appear once; a registration without a teacher has no key and prints empty.
        return rows
            .GroupBy(r => r.SubjectRegistrationId)
            .ToDictionary(g => g.Key,
                          g => string.Join(", ", g.Select(r => r.TeacherName.Trim()).Distinct()));
    }

    /// <summary>
    /// Annual report card → one detail-table column per regular session (up to 5),
    /// in the chronological order the caller passes them.
    /// </summary>
    private static IReadOnlyList<ReportCardExamInfo> BuildTermSlots(
        IReadOnlyList<SessionMeta> terms)
    {
        // A sixth regular session or later gets no column. Each slot carries the session's ratio
        // in ExamRatio, which YearAverage reads as the term weight, and a SessionId, which marks
        // the slots as annual columns.
        return terms
            .Take(5)
            .Select((t, i) => new ReportCardExamInfo
            {
                SessionId = t.Id,
                ExamId = 0,
                ExamName = t.SessionName,
                ExamCode = t.SessionCode,
                ExamRatio = t.SessionRatio,      // term weight
                ExamTotal = 20,                  // composite /20
                SlotIndex = i + 1
            })
            .ToList();
    }

    /// <summary>
    /// Picked-session report card → one detail-table column per EXAM inside that
    /// session (up to 5), ordered by ratio.
    /// </summary>
    private static IReadOnlyList<ReportCardExamInfo> BuildExamSlots(
        List<PrintScoreRow> printScores,
        long examSessionId)
    {
        // The exams are collected across every pupil's rows of that session, so all cards of the
        // class share the same columns, even when one pupil has no mark in an exam.
        var slots = printScores
            .Where(s => s.SessionId == examSessionId)
            .GroupBy(s => s.ExamId)
            .Select(g => new ReportCardExamInfo
            {
                ExamId    = g.Key,
                ExamName  = g.First().ExamName,
                ExamCode  = g.First().ExamCode,
                ExamRatio = g.First().ExamRatio,
                ExamTotal = g.First().ExamTotal
            })
            .OrderByDescending(e => e.ExamRatio)
            .Take(5)
            .ToList();

        // Slot numbers follow the ratio order after the cut to five, so slot 1 is always the
        // heaviest exam shown.
        for (int i = 0; i < slots.Count; i++)
            slots[i].SlotIndex = i + 1;

        return slots;
    }

    /// <summary>
    /// Tells the two layouts apart by whether the first slot carries a SessionId, which only
    /// BuildTermSlots sets; with no slots at all the per-session layout is used.
    /// </summary>
    private static bool AnnualColumns(
        IReadOnlyList<ReportCardExamInfo> slots)
        => slots.Count > 0 && slots[0].SessionId != null;

    /// <summary>
    /// Annual subject average = over all sessions grouped subject-by-subject:
    ///   SubjectAverage(session) = Σ(ExamMark × ExamRatio) / Σ(ExamRatio)
    ///   Annual = Σ(SubjectAverage(session) × SessionRatio) / Σ(SessionRatio)
    ///
    /// Returns null when the student has no marks in any session.
    /// </summary>
    private static double? YearAverage(
        List<PrintScoreRow> subjectGroup,
        IReadOnlyList<ReportCardExamInfo> terms)
    {
        // For example, term averages 12 with ratio 1, none in the second term, and 15 with ratio 2
        // give (12 + 30) / 3 = 14, because a term without marks is skipped instead of counted as
        // zero.
        double weightedSum = 0;   // Σ (session average × session ratio)
        double ratioSum    = 0;   // Σ (session ratio)

        foreach (var term in terms)
        {
            double? sessionAvg = MarkCalculator.SubjectAverage(
                subjectGroup
                    .Where(e => e.SessionId == term.SessionId)
                    .Select(e => new AssessmentMark(
                        e.StudentMark,
                        e.TotalMark,
                        e.ExamRatio)));

            if (sessionAvg != null)
            {
                // A negative session ratio is treated as 0, so it can neither subtract from the
                // sum nor shrink the divisor.
                double ratio = Math.Max(0, term.ExamRatio);
                weightedSum += sessionAvg.Value * ratio;
                ratioSum    += ratio;
            }
        }

        // Null also results when every term with marks has a zero ratio.
        return ratioSum > 0 ? weightedSum / ratioSum : null;
    }

    /// <summary>
    /// Builds one row per active subject of the class, whether or not the pupil has marks in it. It
    /// fills the detail columns from the slots, then adds category totals to every row of a
    /// category from the subjects that have marks.
    /// </summary>
    private static IReadOnlyList<ReportCardSubjectRow> BuildSubjectRows(
        List<ClassSubjectRow> classSubjects,
        List<PrintScoreRow> studentScores,
        IReadOnlyList<ReportCardExamInfo> examSlots,
        Dictionary<long, string> teachersBySubjRegId,
        Dictionary<long, string> competenceMap,
        IReadOnlyList<GradeRemark> remarks,
        string lang,
        Academics.MarkWeighting weighting)
    {
        var rows = new List<ReportCardSubjectRow>();
        // Keyed by category name; subjects without a category share the empty name and are
        // totalled together.
        var catTotals = new Dictionary<string, (double TotalMarks, int TotalCoef)>();

        // A lookup returns an empty sequence for a subject with no rows, so subjects without marks
        // need no special case.
        var scoresBySubjReg = studentScores.ToLookup(s => s.SubjectRegistrationId);

        // Subjects without a category get order 999 from the query, which sorts them after every
        // category with a lower order.
        foreach (var subj in classSubjects.OrderBy(s => s.CategoryOrder).ThenBy(s => s.SubjectTitle))
        {
            var subjScores = scoresBySubjReg[subj.SubjectRegistrationId].ToList();

            // Weighted by the school's level.
            int coeff = MarkCalculator.WeightOf(subj.Coefficient, weighting);

            // Annual report card: SUBJECT average = Σ(session avg × session ratio) / Σ(session ratio)
            //   where session avg = Σ(exam mark × exam ratio) / Σ(exam ratio) — one per session
            // Per-session view: the weighted average of that session's exams.
            double? subjAvgNullable = AnnualColumns(examSlots)
                ? YearAverage(subjScores, examSlots)
                : MarkCalculator.SubjectAverage(
                    subjScores.Select(e => new AssessmentMark(
                        e.StudentMark, e.TotalMark, e.ExamRatio)));
            // A subject without any usable mark is kept with average 0 and HasMarks false, so it
            // prints without remark and stays out of every total.
            bool hasMarks = subjAvgNullable.HasValue;
            double subjAvg = subjAvgNullable ?? 0;

            // Subject total = average × coefficient
            double subjTotal = subjAvg * coeff;

            // The subject total is the unrounded average times the weighted coefficient, for
            // example 13.5 × 3 = 40.5, rounded to two places only when stored.
            var reportRow = new ReportCardSubjectRow
            {
                SubjectId       = subj.SubjectId,
                SubjectTitle    = subj.SubjectTitle,
                SubjectCode     = subj.SubjectCode,
                Coefficient     = coeff,
                CategoryName    = subj.CategoryName,
                CategoryOrder   = subj.CategoryOrder,
                TeacherName     = teachersBySubjRegId.TryGetValue(subj.SubjectRegistrationId, out var tName) ? tName : string.Empty,
                SubjectCompetence = competenceMap.GetValueOrDefault(subj.SubjectRegistrationId, string.Empty),
                SubjectAverage  = Math.Round(subjAvg, 2),
                SubjectTotal    = Math.Round(subjTotal, 2),
                Remark          = hasMarks ? ResolveRemark(remarks, subjAvg, lang) : string.Empty,
                RemarkCode      = hasMarks ? ResolveRemarkCode(remarks, subjAvg, lang) : string.Empty,
                IsFailingAverage = hasMarks && subjAvg < 10,
                HasMarks        = hasMarks,
                TotalMark   = MarkCalculator.TotalOrDefault(subjScores.Count > 0 ? subjScores[0].TotalMark : subj.TotalMark)
            };

            // Detail columns (≤5): for annual = one per session; per-session = its exams.
            foreach (var slot in examSlots)
            {
                // Fills each detail column either with a session's subject average or with a
                // single exam mark.
                double? mark;
                if (slot.SessionId != null)
                {
                    var term = slot.SessionId.Value;
                    // Same rule as the subject average above: a mark that is not
                    // approved arrives empty and is left out.
                    mark = MarkCalculator.SubjectAverage(
                        subjScores.Where(e => e.SessionId == term)
                            .Select(e => new AssessmentMark(
                                e.StudentMark, e.TotalMark, e.ExamRatio)));
                }
                else
                {
                    // An exam column shows the raw mark as entered, not scaled to 20, and stays
                    // empty when the pupil has no row for that exam or the mark awaits approval.
                    mark = subjScores.FirstOrDefault(e => e.ExamId == slot.ExamId)?.StudentMark;
                }
                // Slot numbers outside 1 to 5 fill no column.
                switch (slot.SlotIndex)
                {
                    case 1: reportRow.ExamMark1 = mark; break;
                    case 2: reportRow.ExamMark2 = mark; break;
                    case 3: reportRow.ExamMark3 = mark; break;
                    case 4: reportRow.ExamMark4 = mark; break;
                    case 5: reportRow.ExamMark5 = mark; break;
                }
            }

            // Only marked subjects feed their category, so an unmarked subject neither adds marks
            // nor coefficient.
            if (hasMarks)
            {
                var cat = subj.CategoryName;
                if (!catTotals.TryGetValue(cat, out var ctAccum))
                    ctAccum = (0, 0);
                // The rounded subject total is summed, so the category figures add up to what is
                // printed on each subject line.
                catTotals[cat] = (ctAccum.TotalMarks + reportRow.SubjectTotal, ctAccum.TotalCoef + coeff);
            }

            rows.Add(reportRow);
        }

        // Populate category totals on each row
        foreach (var row in rows)
        {
            // Every row of a category gets the same figures; a category with no marked subject
            // keeps the row's default values.
            if (catTotals.TryGetValue(row.CategoryName, out var ct))
            {
                row.CategoryTotalCoef  = ct.TotalCoef;
                row.CategoryTotalMarks = Math.Round(ct.TotalMarks, 2);
                row.CategoryAverage    = ct.TotalCoef > 0
                    ? Math.Round(ct.TotalMarks / ct.TotalCoef, 2)
                    : 0;
                // For example, totals 30 and 45 with coefficients 2 and 3 give 75 / 5 = 15, and
                // the remark is resolved from that rounded 15.
                row.CategoryRemark     = ResolveRemark(remarks, row.CategoryAverage, lang);
                row.CategoryRemarkCode = ResolveRemarkCode(remarks, row.CategoryAverage, lang);
            }
        }

        return rows;
    }

    /// <summary>
    /// Averages the pupils' rounded figures and rounds again, so pupils without marks pull the mean
    /// down: 12, 14 and 0 give 8.67.
    /// </summary>
    private static double ComputeClassAverage(ClassReportCardResult classResult,
        long? sessionId)
    {
        // The class average mirrors the student's own figure: per-session → that
        // session's average; annual → the annual average.
        var values = (sessionId.HasValue
            ? classResult.Rows.Where(r => r.SessionResults.ContainsKey(sessionId.Value))
                              .Select(r => r.SessionResults[sessionId.Value].Average)
            : classResult.Rows.Select(r => r.AnnualAverage)).ToList();
        // A class with no rows, or no row for the picked session, shows 0.
        return values.Count > 0 ? Math.Round(values.Average(), 2) : 0;
    }

    /// <summary>
    /// Returns every active subject registration of the class, so subjects without any enrolment
    /// still get a line on the cards.
    /// </summary>
    private async Task<List<ClassSubjectRow>> LoadClassSubjectsAsync(long schoolId, long classId)
    {
        // The coefficient defaults to 1 and the category order to 999, matching the defaults of
        // the print score query so both lists sort the same way.
        const string sql = @"
            SELECT sr.Id                           AS SubjectRegistrationId,
                   sub.Id                          AS SubjectId,
                   sub.SubjectTitle,
                   sub.SubjectCode,
                   COALESCE(sr.Coefficient, 1)     AS Coefficient,
                   COALESCE(sc.CategoryName, '')   AS CategoryName,
                   COALESCE(sc.CategoryOrder, 999) AS CategoryOrder,
                   sr.TotalMark
            FROM   subjectregistration sr
            JOIN   subjects sub ON sub.Id = sr.SubjectId
            LEFT JOIN subjectcategories sc ON sc.Id = sr.CategoryId AND sc.SchoolId = sr.SchoolId
            WHERE  sr.SchoolId = @SchoolId
              AND  sr.ClassId  = @ClassId
              AND  sr.IsActive = 1
            ORDER BY CategoryOrder, sub.SubjectTitle;";

        return await _dataAccess.LoadDataAsync<ClassSubjectRow, object>(
            sql, new { SchoolId = schoolId, ClassId = classId }, ConnName);
    }

    /// <summary>
    /// Loads the personal details shown on the cards, one row per actively registered pupil, or
    /// only the requested pupil.
    /// </summary>
    private async Task<List<StudentHeaderRow>> LoadStudentHeadersAsync(
        long schoolId, long academicYearId, long classId, long? studentId)
    {
        // The pupil filter is appended as text, while its value goes in as a bound parameter.
        var studentFilter = studentId.HasValue ? " AND streg.StudentId = @StudentId" : string.Empty;

        var sql = @"
            SELECT st.Id                          AS StudentId,
                   COALESCE(st.Gender, '')        AS Gender,
                   st.DateOfBirth,
                   COALESCE(st.PlaceOfBirth, '')  AS PlaceOfBirth,
                   COALESCE(st.Address, '')       AS Address,
                   COALESCE(st.GovUniqueIdentifier, '') AS GovId,
                   COALESCE(st.ImageUrl, '')      AS ImageUrl,
                   c.ClassCode,
                   c.ClassName,
                   COALESCE(o.OptionName, '')     AS OptionName
            FROM   studentregistration streg
            JOIN   students st ON st.Id = streg.StudentId AND st.SchoolId = streg.SchoolId
            JOIN   classes  c  ON c.Id  = streg.ClassId   AND c.SchoolId  = streg.SchoolId
            LEFT JOIN options o ON o.Id = c.OptionId      AND o.SchoolId  = streg.SchoolId
            WHERE  streg.SchoolId       = @SchoolId
              AND  streg.AcademicYearId = @AcademicYearId
              AND  streg.ClassId        = @ClassId
              AND  streg.IsActive       = 1" + studentFilter + ";";

        return await _dataAccess.LoadDataAsync<StudentHeaderRow, object>(
            sql, new { SchoolId = schoolId, AcademicYearId = academicYearId,
                       ClassId = classId, StudentId = studentId }, ConnName);
    }

    /// <summary>
    /// Returns what each pupil still owes for the year: the class's fees minus the pupil's payments
    /// and discounts.
    /// </summary>
    private async Task<Dictionary<long, long>> LoadFeeBalancesAsync(
        long schoolId, long academicYearId, long classId, long? studentId)
    {
        // Fees are CLASS-level: a student's total due = Σ schoolfees for his registered class,
        // and payments (Collections) + discounts are per student.
        var studentFilter = studentId.HasValue
            ? " WHERE sf.StudentId = @StudentId" : string.Empty;

        // For example, fees of 100000, payments of 60000 and a discount of 10000 leave 30000;
        // payments above what is due give a negative balance. Pupils of a class without any fee
        // rows drop out of the inner join and read as 0 on the card.
        var sql = @"
            WITH StudentFees AS (
                SELECT sr.StudentId,
                       COALESCE(SUM(sf.FeeAmount), 0) AS TotalDue
                FROM studentregistration sr
                INNER JOIN schoolfees sf ON sf.ClassId = sr.ClassId
                                          AND sf.SchoolId = sr.SchoolId
                                          AND sf.AcademicYearId = sr.AcademicYearId
                WHERE sr.SchoolId = @SchoolId 
                  AND sr.AcademicYearId = @AcademicYearId
                  AND sr.ClassId = @ClassId
                GROUP BY sr.StudentId
            ),
            StudentPayments AS (
                SELECT c.StudentId,
                       COALESCE(SUM(c.AmountReceived), 0) AS TotalPaid
                FROM collections c
                WHERE c.SchoolId = @SchoolId 
                  AND c.AcademicYearId = @AcademicYearId
                  AND c.StudentId IS NOT NULL
                GROUP BY c.StudentId
            ),
            StudentDiscounts AS (
                SELECT d.StudentId,
                       COALESCE(SUM(d.DiscountAmount), 0) AS TotalDiscount
                FROM discounts d
                WHERE d.SchoolId = @SchoolId 
                  AND d.AcademicYearId = @AcademicYearId
                GROUP BY d.StudentId
            )
            SELECT sf.StudentId,
                   (sf.TotalDue - COALESCE(sp.TotalPaid, 0) - COALESCE(sd.TotalDiscount, 0)) AS Balance
            FROM StudentFees sf
            LEFT JOIN StudentPayments sp ON sp.StudentId = sf.StudentId
            LEFT JOIN StudentDiscounts sd ON sd.StudentId = sf.StudentId" + studentFilter;

        // The unfiltered branch binds StudentId as 0, which the query does not read because no
        // filter text is added.
        var fbParams = studentId.HasValue
            ? (object)new { SchoolId = schoolId, AcademicYearId = academicYearId,
                            ClassId = classId, StudentId = studentId.Value }
            : (object)new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, StudentId = 0L };

        var rows = await _dataAccess.LoadDataAsync<FeeBalanceRow, object>(sql, fbParams, ConnName);
        // Keyed by pupil for GetValueOrDefault in the card loop.
        return rows.ToDictionary(r => r.StudentId, r => r.Balance);
    }

    // ── Private support types ─────────────────────────────────────────────────

    private sealed class SessionMeta
    {
        /// <summary>
        /// Session metadata as read by LoadSessionMetaAsync, used for names, codes, ratios, the
        /// regular flag and ordering.
        /// </summary>
        public long    Id           { get; set; }
        public string  SessionName  { get; set; } = string.Empty;
        public string  SessionCode  { get; set; } = string.Empty;
        public double  SessionRatio { get; set; }
        public bool    IsRegular    { get; set; }
        /// <summary>
        /// Kept as text, so every sort on it is a string comparison of the stored start values.
        /// </summary>
        public string  Start        { get; set; } = string.Empty;
    }

    /// <summary>
    /// One pupil of the class as used to build the ranking rows.
    /// </summary>
    private sealed class StudentNameRow
    {
        public long   StudentId   { get; set; }
        public string StudentCode { get; set; } = string.Empty;
        public string FullName    { get; set; } = string.Empty;
        public string ClassCode   { get; set; } = string.Empty;
    }

    /// <summary>
    /// One active subject registration of the class with its weighting and category layout.
    /// </summary>
    private sealed class ClassSubjectRow
    {
        public long    SubjectRegistrationId { get; set; }
        public long    SubjectId             { get; set; }
        public string  SubjectTitle          { get; set; } = string.Empty;
        public string  SubjectCode           { get; set; } = string.Empty;
        public int     Coefficient           { get; set; }
        public string  CategoryName          { get; set; } = string.Empty;
        public int     CategoryOrder         { get; set; }
        /// <summary>
        /// Used for a subject's TotalMark only when the pupil has no score row for it.
        /// </summary>
        public double? TotalMark             { get; set; }
    }

    /// <summary>
    /// Personal and class details for the card header.
    /// </summary>
    private sealed class StudentHeaderRow
    {
        public long            StudentId    { get; set; }
        public string          Gender       { get; set; } = string.Empty;
        public DateTime?       DateOfBirth  { get; set; }
        public string          PlaceOfBirth { get; set; } = string.Empty;
        public string          Address      { get; set; } = string.Empty;
        public string          GovId        { get; set; } = string.Empty;
        public string          ImageUrl     { get; set; } = string.Empty;
        public string          ClassCode    { get; set; } = string.Empty;
        public string          ClassName    { get; set; } = string.Empty;
        public string          OptionName   { get; set; } = string.Empty;
    }

    /// <summary>
    /// One exam mark of one pupil with its subject, category, exam and session context.
    /// </summary>
    private sealed class PrintScoreRow
    {
        public long    StudentId           { get; set; }
        public string  StudentCode         { get; set; } = string.Empty;
        public string  FullName            { get; set; } = string.Empty;
        public string  Gender              { get; set; } = string.Empty;
        public DateTime? DateOfBirth        { get; set; }
        public string  PlaceOfBirth        { get; set; } = string.Empty;
        public string  Address             { get; set; } = string.Empty;
        public string  ImageUrl            { get; set; } = string.Empty;
        public string  ClassCode           { get; set; } = string.Empty;
        public string  ClassName           { get; set; } = string.Empty;
        public string  OptionName          { get; set; } = string.Empty;
        public long    SubjectId           { get; set; }
        public string  SubjectTitle        { get; set; } = string.Empty;
        public string  SubjectCode         { get; set; } = string.Empty;
        public long    SubjectRegistrationId { get; set; }
        public int     Coefficient         { get; set; }
        public string  CategoryName        { get; set; } = string.Empty;
        public int     CategoryOrder       { get; set; }
        public long    ExamId              { get; set; }
        public string  ExamName            { get; set; } = string.Empty;
        public string  ExamCode            { get; set; } = string.Empty;
        public double  ExamRatio           { get; set; }
        public int     ExamTotal           { get; set; }
        public double  TotalMark           { get; set; }
        public long    SessionId           { get; set; }
        /// <summary>
        /// Null both for a missing mark and for one not yet approved.
        /// </summary>
        public double? StudentMark         { get; set; }
    }

    /// <summary>
    /// One teacher assigned to one subject registration; several rows can share a registration.
    /// </summary>
    private sealed class SubjectTeacherNameRow
    {
        public long   SubjectRegistrationId { get; set; }
        public string TeacherName           { get; set; } = string.Empty;
    }

    /// <summary>
    /// Remaining balance of one pupil, as returned by the fee query.
    /// </summary>
    private sealed class FeeBalanceRow
    {
        public long StudentId { get; set; }
        /// <summary>
        /// Whole amounts only, read from the difference between fees, payments and discounts.
        /// </summary>
        public long Balance   { get; set; }
    }
}
