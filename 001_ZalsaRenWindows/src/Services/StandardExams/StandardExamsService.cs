/*
 * Builds the standard exam schedule of StandardExamTemplate for the school's level over an
 * academic year, the sessions splitting the year's dates evenly. Sessions and exams the school
 * already has (same code) are carried with their ids. Applying inserts what is new and registers
 * every exam of the plan to the chosen classes that do not have it yet.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Windows.Services.StandardExams;

public sealed class StandardExamsService : IStandardExamsService
{
    private readonly ISchoolRepository _schools;
    private readonly IClassRepository _classes;
    private readonly ISessionRepository _sessions;
    private readonly IExaminationRepository _exams;
    private readonly IExamRegistrationRepository _registrations;

    public StandardExamsService(
        ISchoolRepository schools, IClassRepository classes, ISessionRepository sessions,
        IExaminationRepository exams, IExamRegistrationRepository registrations)
    {
        _schools = schools ?? throw new ArgumentNullException(nameof(schools));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _exams = exams ?? throw new ArgumentNullException(nameof(exams));
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
    }

    public async Task<string?> GetSchoolLevelAsync(long schoolId) =>
        (await _schools.GetSchoolByIdAsync(schoolId))?.Level;

    /// <summary>
    /// Inactive classes are left out and the rest are ordered by code for the class picker.
    /// </summary>
    public async Task<IReadOnlyList<Class>> GetActiveClassesAsync(long schoolId) =>
        (await _classes.GetClassesAsync(schoolId)).Where(c => c.IsActive).OrderBy(c => c.ClassCode).ToList();

    /// <summary>
    /// Returns one plan session per template session, in template order, taking each session's and
    /// exam's values from the school's data when a match exists and from the template otherwise.
    /// </summary>
    public async Task<List<StandardExamPlanSession>> BuildPlanAsync(
        long schoolId, long academicYearId, DateTime yearStart, DateTime yearEnd)
    {
        var template = StandardExamTemplate.For(await GetSchoolLevelAsync(schoolId));
        var existing = await _sessions.GetSessionsByYearAsync(schoolId, academicYearId);
        var yearExams = await _exams.GetExaminationsByYearAsync(schoolId, academicYearId);
        // Fractional days per session. For example, a year 302 days long split into three terms
        // gives 100.67, so the starts fall at day offsets 0, 101 and 201.
        var length = (yearEnd.Date - yearStart.Date).TotalDays / template.Count;

        var plan = new List<StandardExamPlanSession>();
        for (int i = 0; i < template.Count; i++)
        {
            var standard = template[i];
            // Sessions are matched by code, ignoring case; when several share a code, the first
            // one listed is used.
            var session = existing.FirstOrDefault(s => s.SessionCode.Equals(standard.Code, StringComparison.OrdinalIgnoreCase));
            // An existing session keeps all its own values. A new one gets ratio 1 and dates that
            // end the day before the next session starts, so sessions do not overlap. The last
            // session ends on yearEnd itself, which absorbs the rounding; in the example above the
            // ends are offsets 100, 200 and the year's end.
            plan.Add(new StandardExamPlanSession
            {
                SessionCode = session?.SessionCode ?? standard.Code,
                SessionName = session?.SessionName ?? standard.Name,
                SessionRatio = session?.SessionRatio ?? 1,
                SessionStart = session?.SessionStart ?? yearStart.Date.AddDays(Math.Round(length * i)),
                SessionEnd = session?.SessionEnd ?? (i == template.Count - 1 ? yearEnd.Date : yearStart.Date.AddDays(Math.Round(length * (i + 1)) - 1)),
                ExistingSessionId = session?.Id,
                Exams = standard.Exams.Select(e =>
                {
                    // Exams are looked up only inside the matched session, by code ignoring case;
                    // every exam of a new session is therefore new.
                    var exam = session is null ? null : yearExams.FirstOrDefault(x =>
                        x.SessionId == session.Id && x.ExamCode.Equals(e.Code, StringComparison.OrdinalIgnoreCase));
                    return new StandardExamPlanExam
                    {
                        ExamCode = exam?.ExamCode ?? e.Code,
                        ExamName = exam?.ExamName ?? e.Name,
                        ExamTotal = exam?.ExamTotal ?? StandardExamTemplate.ExamTotal,
                        ExamRatio = exam?.ExamRatio ?? e.Ratio,
                        ExistingExamId = exam?.Id,
                    };
                }).ToList(),
            });
        }
        return plan;
    }

    /// <summary>
    /// Each session is written before its exams, because a new exam needs the id the session insert
    /// returns. examIds gathers every exam of the plan, existing and new alike, in plan order.
    /// </summary>
    public async Task<StandardExamsResult> ApplyAsync(
        long schoolId, long academicYearId, IReadOnlyList<StandardExamPlanSession> plan, IReadOnlyList<long> classIds)
    {
        int sessionsCreated = 0, examsCreated = 0;
        var examIds = new List<long>();
        foreach (var planned in plan)
        {
            // An existing session keeps its id; otherwise the insert supplies the id used by the
            // exams below.
            var sessionId = planned.ExistingSessionId ?? await _sessions.InsertSessionAsync(schoolId, new Session
            {
                SchoolId = schoolId,
                AcademicYearId = academicYearId,
                SessionCode = planned.SessionCode,
                SessionName = planned.SessionName,
                SessionRatio = planned.SessionRatio,
                SessionStart = planned.SessionStart,
                SessionEnd = planned.SessionEnd,
            });
            // Only inserted sessions are counted, so applying an unchanged plan again reports
            // zero.
            if (planned.ExistingSessionId is null) sessionsCreated++;

            foreach (var exam in planned.Exams)
            {
                // Same pattern as the session: an existing id is reused, and only otherwise is a
                // row inserted and counted.
                var examId = exam.ExistingExamId ?? await _exams.InsertExaminationAsync(schoolId, new Examination
                {
                    SchoolId = schoolId,
                    SessionId = sessionId,
                    ExamCode = exam.ExamCode,
                    ExamName = exam.ExamName,
                    ExamTotal = exam.ExamTotal,
                    ExamRatio = exam.ExamRatio,
                });
                if (exam.ExistingExamId is null) examsCreated++;
                examIds.Add(examId);
            }
        }

        // Each class's current registrations are read once, and only the plan exams it does not
        // already hold are registered, so an exam the class already has is not added again.
        foreach (var classId in classIds)
        {
            var registered = (await _registrations.GetByClassAsync(schoolId, classId)).Select(r => r.ExamId).ToHashSet();
            foreach (var examId in examIds.Where(id => !registered.Contains(id)))
                await _registrations.InsertExamRegistrationAsync(schoolId,
                    new ExamRegistration { SchoolId = schoolId, ClassId = classId, ExamId = examId });
        }

        // ExamIds lists all plan exams, not only the ones created here.
        return new StandardExamsResult(sessionsCreated, examsCreated, examIds);
    }
}
