/*
 * Orders a term's exams for listing and defines the rows the exam setup screen works with. Sorted
 * numbers each term by where it first appears, then sorts exams by that term number, then by code
 * and name through a digit-aware comparer, with the id as the last tie-break. The screen records
 * carry exam and term rows, where a term sums its active exams' ratios. They also carry a ratio
 * plan judged against a fixed tolerance around 1, and the results of creating an exam and
 * registering classes for it.
 *
 * Sets up one school's exams for an academic year, using raw SQL through IDataAccess and three
 * repositories, with every query and call scoped by schoolId. Reading builds a tree of sessions
 * from a single joined query, grouping rows by session and putting each session's papers into
 * ExamOrder's order. Paper writes trim the name and code and must pass CheckAsync before any
 * insert or update; a failed check comes back as a problem code rather than an exception.
 * Reweighting reads a session's active papers, either to preview totals or to write an even split.
 * Class registration reads the existing registrations first, so only new classes are inserted.
 */
namespace ZalsaRen.Library.Services.Academics;

using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;

/// <summary>Puts exams into the one order in which they are listed.</summary>
public static class ExamOrder
{
    /// <summary>Compares dotted codes such as <c>"1.4"</c> or <c>"2.1.3"</c> by their numbers, so 1.2, 1.4, 1.10 sort in that order rather than as the strings 1.10, 1.2, 1.4.</summary>
    public static IComparer<string> Natural { get; } = new NaturalComparer();

    /// <summary>Every exam in one list, one order: by term, then by its own code, then by its name, then by its id.</summary>
    /// <remarks>Terms keep the order in which they first appear in <paramref name="exams"/>; a term's code is only unique inside its own year, so it is not used to order terms.</remarks>
    public static List<Examination> Sorted(IEnumerable<Examination> exams)
    {
        ArgumentNullException.ThrowIfNull(exams);
        // The input is read into a list once because it is walked twice, first to number the terms
        // and then to sort.
        var list = exams.ToList();
        var termOrder = new Dictionary<long, int>();
        foreach (var exam in list)
        {
            // The map's current size is the next free position, so the first term met gets 0 and
            // the next new one gets 1, while a term seen again keeps its first number.
            if (!termOrder.ContainsKey(exam.SessionId)) { termOrder[exam.SessionId] = termOrder.Count; }
        }
        return list
            .OrderBy(e => termOrder[e.SessionId])
            .ThenBy(e => e.ExamCode ?? string.Empty, Natural)
            .ThenBy(e => e.ExamName ?? string.Empty, Natural)
            .ThenBy(e => e.Id)
            .ToList();
    }

    /// <summary>Compares runs of digits as numbers and every other character on its own, ignoring case.</summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        public int Compare(string? left, string? right)
        {
            // This check also covers two nulls, so null sorts before every string.
            if (ReferenceEquals(left, right)) { return 0; }
            if (left is null) { return -1; }
            if (right is null) { return 1; }
            var li = 0;
            var ri = 0;
            while (li < left.Length && ri < right.Length)
            {
                if (char.IsDigit(left[li]) && char.IsDigit(right[ri]))
                {
                    // All of the left's digits against all of the right's, as numbers — "10" against "9" is 10 against 9.
                    var l = DigitsFrom(left, ref li);
                    var r = DigitsFrom(right, ref ri);
                    var numbers = l.CompareTo(r);
                    if (numbers != 0) { return numbers; }
                    // Both indexes already sit past their digit runs, so the loop resumes at the
                    // next character; "01" and "1" count as equal here.
                    continue;
                }
                // Non-digit characters, and a digit facing a non-digit, compare by their
                // upper-cased character codes, so "a" and "A" tie.
                var letters = char.ToUpperInvariant(left[li]).CompareTo(char.ToUpperInvariant(right[ri]));
                if (letters != 0) { return letters; }
                li++;
                ri++;
            }

            // Once one side runs out, the remaining lengths decide: after "1.2" is consumed from
            // both "1.2" and "1.2.3", 0 characters remain against 2, so the shorter code sorts
            // first.
            return (left.Length - li).CompareTo(right.Length - ri);
        }

        private static double DigitsFrom(string text, ref int index)
        {
            double number = 0;
            while (index < text.Length && char.IsDigit(text[index]))
            {
                // Builds the value digit by digit, so "10" gives 1 and then 1×10+0 = 10.
                number = (number * 10) + (text[index] - '0');
                index++;
            }

            return number;
        }
    }
}

/// <summary>One exam as the setup screen sees it: its code, its name, its total, its weight, whether it is active and how many classes take it.</summary>
public sealed record ExamSetupExam(long Id, string ExamCode, string ExamName, int ExamTotal, double ExamRatio, bool IsActive, int Classes);

/// <summary>One term as the setup screen sees it: its own fields and its exams in the order they are shown — never a <see cref="Session"/>.</summary>
public sealed record ExamSetupSession(long Id, string SessionName, string SessionCode, double SessionRatio, DateTime SessionStart, DateTime SessionEnd, bool IsActive, IReadOnlyList<ExamSetupExam> Exams)
{
    /// <summary>The sum of the ratios of the term's active exams.</summary>
    public double RatioSum => Exams.Where(e => e.IsActive).Sum(e => e.ExamRatio);
}

/// <summary>A proposed ratio next to the current one, with the even share per exam and how many exams it covers.</summary>
public sealed record ExamRatioPlan(double Current, double Proposed, double EvenShare, int ExamCount)
{
    /// <summary>How far from 1 the proposed ratio may be and still count as balanced.</summary>
    public const double Tolerance = 0.001;

    /// <summary>Balanced, or no exams at all — nothing to report.</summary>
    public bool NothingToSay => IsBalanced || ExamCount == 0;

    /// <summary>Whether the proposed ratio lies within <see cref="Tolerance"/> of 1.</summary>
    public bool IsBalanced => Math.Abs(Proposed - 1d) <= Tolerance;
}

/// <summary>The outcome of creating an exam: the new exam's id, or the problem that stopped it.</summary>
public sealed record ExamCreateResult(long ExamId, ExamSetupProblem Problem)
{
    /// <summary>True when there was no problem and the exam got an id.</summary>
    public bool Created => Problem == ExamSetupProblem.None && ExamId > 0;

    /// <summary>A result for an exam that was not created, carrying the problem that stopped it.</summary>
    public static ExamCreateResult Refused(ExamSetupProblem problem) => new(0, problem);
}

/// <summary>How many classes were just registered for an exam (<c>Registered</c>) and how many already had it (<c>AlreadyThere</c>).</summary>
public sealed record ExamRegisterResult(int Registered, int AlreadyThere)
{
    /// <summary>
    /// A shared zero result; because records compare by value, it equals any new(0, 0).
    /// </summary>
    public static ExamRegisterResult Nothing { get; } = new(0, 0);
}


/// <summary>
/// Work on the academic year's exams: list the sessions and their papers,
/// add sessions, add, edit and deactivate papers, preview a reweighting, even
/// out the paper ratios, and put classes onto an existing paper.
/// </summary>
public sealed class ExamSetupService : IExamSetupService
{
    /// <summary>
    /// Connection name used for every IDataAccess call; the same string is also stored as
    /// GradingSystem on each new registration.
    /// </summary>
    private const string ConnName = "Default";

    private readonly IDataAccess _dataAccess;
    private readonly ISessionRepository _sessions;
    private readonly IExaminationRepository _exams;
    private readonly IExamRegistrationRepository _registrations;

    public ExamSetupService(
        IDataAccess dataAccess,
        ISessionRepository sessions,
        IExaminationRepository exams,
        IExamRegistrationRepository registrations)
    {
        // Each dependency is checked once here, so no method below tests them for null.
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _exams = exams ?? throw new ArgumentNullException(nameof(exams));
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
    }

    // ----- Tree ---------------------------------------------------------------

    public async Task<IReadOnlyList<ExamSetupSession>> SessionsForYearAsync(
        long schoolId, long academicYearId, CancellationToken ct = default)
    {
        // The LEFT JOIN keeps sessions that have no papers; such a session comes back as one row
        // whose exam columns are all null. Classes is a correlated count of registration rows for
        // each paper. Ordering by SessionStart and then Id keeps sessions in date order, with a
        // stable order when two start together.
        const string sql = @"
            SELECT s.Id           AS SessionId,
                   s.SessionName  AS SessionName,
                   s.SessionCode  AS SessionCode,
                   s.SessionRatio AS SessionRatio,
                   s.SessionStart AS SessionStart,
                   s.SessionEnd   AS SessionEnd,
                   s.IsActive     AS SessionActive,
                   e.Id           AS ExamId,
                   e.ExamCode     AS ExamCode,
                   e.ExamName     AS ExamName,
                   e.ExamTotal    AS ExamTotal,
                   e.ExamRatio    AS ExamRatio,
                   e.IsActive     AS ExamActive,
                   (SELECT COUNT(*) FROM examregistration er
                     WHERE er.SchoolId = s.SchoolId AND er.ExamId = e.Id) AS Classes
              FROM sessions s
              LEFT JOIN examinations e
                     ON e.SessionId = s.Id AND e.SchoolId = s.SchoolId
             WHERE s.SchoolId = @SchoolId
               AND s.AcademicYearId = @AcademicYearId
             ORDER BY s.SessionStart, s.Id;";

        var rows = await _dataAccess.LoadDataAsync<SessionExamRow, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId },
            ConnName);

        ct.ThrowIfCancellationRequested();

        var sessions = new List<ExamSetupSession>();
        // GroupBy yields groups in the order their keys first appear, so the SQL order of sessions
        // carries through to the result.
        foreach (var group in rows.GroupBy(r => r.SessionId))
        {
            var first = group.First();
            // The ExamId filter drops the all-null row of a paperless session, which leaves that
            // session with an empty Exams list. The remaining nullable columns fall back to empty
            // text, 0 or false.
            var papers = group
                .Where(r => r.ExamId is > 0)
                .Select(r => new ExamSetupExam(
                    Id: r.ExamId!.Value,
                    ExamCode: r.ExamCode ?? string.Empty,
                    ExamName: r.ExamName ?? string.Empty,
                    ExamTotal: r.ExamTotal ?? 0,
                    ExamRatio: r.ExamRatio ?? 0d,
                    IsActive: r.ExamActive ?? false,
                    Classes: r.Classes))
                .ToList();

            // Papers are listed in the shared exam order.
            var model = ExamOrder.Sorted(papers
                .Select(AsExamination)
                .ToList());

            // AsExamination carries no Classes count, so each sorted Examination is matched back
            // to its ExamSetupExam by Id to keep that count.
            sessions.Add(new ExamSetupSession(
                Id: first.SessionId,
                SessionName: first.SessionName,
                SessionCode: first.SessionCode,
                SessionRatio: first.SessionRatio,
                SessionStart: first.SessionStart,
                SessionEnd: first.SessionEnd,
                IsActive: first.SessionActive,
                Exams: model.Select(e => papers.First(p => p.Id == e.Id)).ToList()));
        }

        return sessions;
    }

    public async Task<IReadOnlyCollection<long>> ClassesForExamAsync(
        long schoolId, long examId, CancellationToken ct = default)
    {
        const string sql = @"SELECT ClassId FROM examregistration WHERE SchoolId = @SchoolId AND ExamId = @ExamId;";

        var rows = await _dataAccess.LoadDataAsync<long, object>(
            sql, new { SchoolId = schoolId, ExamId = examId }, ConnName);

        // The token is checked only after the query has finished, so a cancelled call still runs
        // its SELECT.
        ct.ThrowIfCancellationRequested();
        return rows;
    }

    // ----- Sessions -----------------------------------------------------------

    public async Task<long> CreateSessionAsync(long schoolId, long academicYearId, Session session)
    {
        // The caller's Session object is changed in place, so after the call it holds the school,
        // the year and the trimmed values.
        ArgumentNullException.ThrowIfNull(session);
        session.SchoolId = schoolId;
        session.AcademicYearId = academicYearId;
        session.SessionName = session.SessionName?.Trim() ?? string.Empty;
        session.SessionCode = session.SessionCode?.Trim() ?? string.Empty;
        // An end date earlier than the start is not rejected; the session is saved as a
        // zero-length span that ends on its start date.
        if (session.SessionEnd < session.SessionStart) session.SessionEnd = session.SessionStart;
        return await _sessions.InsertSessionAsync(schoolId, session);
    }

    // ----- Papers -------------------------------------------------------------

    public async Task<ExamCreateResult> CreateExamAsync(long schoolId, long sessionId, Examination exam)
    {
        ArgumentNullException.ThrowIfNull(exam);
        exam.SchoolId = schoolId;
        exam.SessionId = sessionId;
        exam.ExamName = exam.ExamName?.Trim() ?? string.Empty;
        exam.ExamCode = exam.ExamCode?.Trim() ?? string.Empty;

        // Creating passes 0 as the id to ignore, so the new paper is compared against every paper
        // in the session that has a real id.
        var problem = await CheckAsync(schoolId, sessionId, exam, ignoreExamId: 0);
        if (problem != ExamSetupProblem.None) return ExamCreateResult.Refused(problem);

        var newId = await _exams.InsertExaminationAsync(schoolId, exam);
        return new ExamCreateResult(newId, ExamSetupProblem.None);
    }

    public async Task<ExamCreateResult> UpdateExamAsync(long schoolId, Examination exam)
    {
        ArgumentNullException.ThrowIfNull(exam);
        exam.SchoolId = schoolId;
        exam.ExamName = exam.ExamName?.Trim() ?? string.Empty;
        exam.ExamCode = exam.ExamCode?.Trim() ?? string.Empty;

        // The paper's own row is skipped, so saving it unchanged does not clash with itself. The
        // session used for the check is whatever SessionId the caller supplies.
        var problem = await CheckAsync(schoolId, exam.SessionId, exam, ignoreExamId: exam.Id);
        if (problem != ExamSetupProblem.None) return ExamCreateResult.Refused(problem);

        await _exams.UpdateExaminationAsync(schoolId, exam);
        return new ExamCreateResult(exam.Id, ExamSetupProblem.None);
    }

    public async Task<bool> SetExamActiveAsync(long schoolId, long examId, bool active)
    {
        const string sql = @"SELECT Id, SchoolId, SessionId, ExamCode, ExamName, ExamRatio, ExamTotal, IsActive
                FROM examinations WHERE SchoolId = @SchoolId AND Id = @ExamId;";

        var exam = (await _dataAccess.LoadDataAsync<Examination, object>(
            sql, new { SchoolId = schoolId, ExamId = examId }, ConnName)).FirstOrDefault();

        // Returns false when no paper with this id exists for this school. Returns true without
        // writing anything when the paper is already in the requested state.
        if (exam is null) return false;
        if (exam.IsActive == active) return true;

        // Only the active flag changes here, and CheckAsync is not run, so reactivating a paper is
        // not checked for duplicates.
        exam.IsActive = active;
        return await _exams.UpdateExaminationAsync(schoolId, exam);
    }

    /// <summary>
    /// Every rule a paper must satisfy, in the order they are reported.
    ///
    /// <para>Duplicates are refused both ways: the same name or code cannot
    /// appear twice under one session.</para>
    /// </summary>
    private async Task<ExamSetupProblem> CheckAsync(
        long schoolId, long sessionId, Examination exam, long ignoreExamId)
    {
        // The checks run in a fixed order and the first failure is returned. For example, a paper
        // with a blank name and a negative ratio reports only NameMissing. A ratio of exactly 0
        // passes.
        if (string.IsNullOrWhiteSpace(exam.ExamName)) return ExamSetupProblem.NameMissing;
        if (string.IsNullOrWhiteSpace(exam.ExamCode)) return ExamSetupProblem.CodeMissing;
        if (exam.ExamTotal <= 0) return ExamSetupProblem.TotalNotPositive;
        if (exam.ExamRatio < 0) return ExamSetupProblem.RatioNegative;

        var papers = await _exams.GetExaminationsBySessionAsync(schoolId, sessionId);
        foreach (var paper in papers)
        {
            if (paper.Id == ignoreExamId) continue;
            // Stored values are trimmed before comparing and case is ignored. A stored code "mt1 "
            // therefore clashes with a new code "MT1", and the code check runs before the name
            // check for each paper.
            if (string.Equals(paper.ExamCode?.Trim(), exam.ExamCode, StringComparison.OrdinalIgnoreCase))
                return ExamSetupProblem.DuplicateCode;
            if (string.Equals(paper.ExamName?.Trim(), exam.ExamName, StringComparison.OrdinalIgnoreCase))
                return ExamSetupProblem.DuplicateName;
        }

        return ExamSetupProblem.None;
    }

    // ----- Reweighting --------------------------------------------------------

    public async Task<ExamRatioPlan> RatioPlanAsync(
        long schoolId, long sessionId, double addedRatio, CancellationToken ct = default)
    {
        var papers = await _exams.GetExaminationsBySessionAsync(schoolId, sessionId);
        ct.ThrowIfCancellationRequested();

        // Inactive papers count neither toward the current total nor toward the number of shares.
        var active = papers.Where(p => p.IsActive).ToList();
        var current = active.Sum(p => p.ExamRatio);
        // Only a positive addedRatio adds a slot for the new paper. For example, two active papers
        // at 0.4 each with addedRatio 0.3 give current 0.8, a projected total of 1.1, 3 shares and
        // an even share of about 0.3333.
        var missing = active.Count + (addedRatio > 0 ? 1 : 0);
        var even = missing > 0 ? 1d / missing : 0d;

        return new ExamRatioPlan(current, current + addedRatio, even, missing);
    }

    public async Task<int> EvenSplitAsync(long schoolId, long sessionId)
    {
        var papers = await _exams.GetExaminationsBySessionAsync(schoolId, sessionId);
        var active = papers.Where(p => p.IsActive).ToList();
        if (active.Count == 0) return 0;

        // Fractions are rounded and whatever is left over goes onto the last
        // paper, so the split adds up to exactly one.
        var share = Math.Round(1d / active.Count, 4);
        var written = 0;
        for (var i = 0; i < active.Count; i++)
        {
            var exam = active[i];
            // With three active papers, share is 0.3333, so the first two get 0.3333 and the last
            // gets round(1 - 0.6666, 4) = 0.3334, which brings the total to 1.0000.
            var want = i == active.Count - 1
                ? Math.Round(1d - share * (active.Count - 1), 4)
                : share;

            // A paper is skipped only when its stored ratio already equals the wanted value, so
            // rerunning the split writes nothing and returns 0.
            if (Math.Abs(exam.ExamRatio - want) < double.Epsilon) continue;

            exam.ExamRatio = want;
            await _exams.UpdateExaminationAsync(schoolId, exam);
            written++;
        }
        return written;
    }

    // ----- Class registration -------------------------------------------------

    public async Task<ExamRegisterResult> RegisterToClassesAsync(
        long schoolId, long examId, IReadOnlyCollection<long> classIds, CancellationToken ct = default)
    {
        // A missing exam id, a null list or an empty list returns Nothing before any query is
        // made.
        if (examId <= 0 || classIds is null || classIds.Count == 0)
            return ExamRegisterResult.Nothing;

        var already = await ClassesForExamAsync(schoolId, examId, ct);
        var alreadySet = already.ToHashSet();

        var registered = 0;
        var skipped = 0;
        // Distinct removes repeated ids from the input, so a class listed twice is inserted at
        // most once and is not counted as skipped.
        foreach (var classId in classIds.Distinct())
        {
            ct.ThrowIfCancellationRequested();

            // HashSet.Add returns false for a class that is already registered, which counts it as
            // skipped. For a new class it also adds the id to the set.
            if (!alreadySet.Add(classId)) { skipped++; continue; }

            await _registrations.InsertExamRegistrationAsync(schoolId, new ExamRegistration
            {
                SchoolId = schoolId,
                ClassId = classId,
                ExamId = examId,
                GradingSystem = ConnName,
                IsActive = true
            });
            registered++;
        }

        return new ExamRegisterResult(registered, skipped);
    }

    private static Examination AsExamination(ExamSetupExam e) => new()
    {
        Id = e.Id, ExamCode = e.ExamCode, ExamName = e.ExamName,
        ExamTotal = e.ExamTotal, ExamRatio = e.ExamRatio, IsActive = e.IsActive
    };

    /// <summary>
    /// Flat row for the joined query. The exam columns are nullable because the LEFT JOIN returns
    /// nulls for a session that has no papers.
    /// </summary>
    private sealed class SessionExamRow
    {
        public long SessionId { get; set; }
        public string SessionName { get; set; } = string.Empty;
        public string SessionCode { get; set; } = string.Empty;
        public double SessionRatio { get; set; }
        public DateTime SessionStart { get; set; }
        public DateTime SessionEnd { get; set; }
        public bool SessionActive { get; set; }

        public long? ExamId { get; set; }
        public string? ExamCode { get; set; }
        public string? ExamName { get; set; }
        public int? ExamTotal { get; set; }
        public double? ExamRatio { get; set; }
        public bool? ExamActive { get; set; }
        public int Classes { get; set; }
    }
}
