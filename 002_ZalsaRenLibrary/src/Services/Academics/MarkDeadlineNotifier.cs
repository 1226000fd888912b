/*
 * Sweeps the mark-entry deadlines the repository reports as still owing a notice, and texts the
 * teachers who owe marks on each one's exam. For every deadline not yet closed, it finds the exam
 * within the current academic year and asks the mark-progress service which teachers owe marks. It
 * then sends the announcement if one is still due, and a reminder to teachers with marks missing
 * once the close falls inside the reminder window. Each notice is recorded on the deadline so that
 * later sweeps do not repeat it, and the counts are summed into one result.
 */
namespace ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.MarkCompletion;

/// <summary>
/// What one sweep of the deadlines did — for the audit trail ("announced 1, sent
/// 24 notices, 3 teachers unreached") and a test to pin.
/// </summary>
public sealed record MarkDeadlineNoticeResult(int Announced, int Reminded, int NoticesSent, int Unreachable)
{
    /// <summary>
    /// A shared zero result used by every early return; its DidAnything is false.
    /// </summary>
    public static MarkDeadlineNoticeResult Nothing { get; } = new(0, 0, 0, 0);
    /// <summary>
    /// Counts deadlines acted on, not messages sent, so this can be true even when no notice was
    /// delivered.
    /// </summary>
    public bool DidAnything => Announced > 0 || Reminded > 0;
}

/// <summary>
/// Walks the deadlines a school has set, and announces the ones whose mark-entry
/// window has just opened and reminds the ones it is about to shut.
///
/// ADR-0017 three: where the teacher uses the school's messaging, a deadline asks the
/// teacher to enter marks by a time, SMS them that, and SMS them again when it is close
/// and the marks are not in.  The deadline is just row two of that contract.
/// </summary>
public sealed class MarkDeadlineNotifier : IMarkDeadlineNotifier
{
    /// <summary>How close the close must be before the reminder fires.</summary>
    public static readonly TimeSpan DefaultRemindWithin = TimeSpan.FromDays(3);

    private readonly IMarkDeadlineRepository _deadlines;
    private readonly IExaminationRepository _exams;
    private readonly IAcademicYearRepository _years;
    private readonly ISchoolClock _clock;
    /// <summary>
    /// Nullable; SweepAsync returns early when it is null, which is why later uses carry the
    /// null-forgiving operator.
    /// </summary>
    private readonly IMarkProgressService? _progress;

    /// <summary>
    /// <paramref name="progress"/> is optional — it is what reaches the teachers
    /// when a school chases from the marksheet, and the sweep no-ops without it.
    /// </summary>
    public MarkDeadlineNotifier(
        IMarkDeadlineRepository deadlines,
        IExaminationRepository exams,
        IAcademicYearRepository years,
        ISchoolClock clock,
        IMarkProgressService? progress = null)
    {
        _deadlines = deadlines ?? throw new ArgumentNullException(nameof(deadlines));
        _exams = exams ?? throw new ArgumentNullException(nameof(exams));
        _years = years ?? throw new ArgumentNullException(nameof(years));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _progress = progress;
    }

    /// <summary>
    /// A null remindWithin means three days. The token is checked between deadlines and passed to
    /// the repository and progress calls.
    /// </summary>
    public async Task<MarkDeadlineNoticeResult> SweepAsync(
        TimeSpan? remindWithin = null, CancellationToken ct = default)
    {
        // Marks are reached through the sheet a deadline chases from, which is
        // what reads the school's messaging credentials (ADR-0017).  Without
        // that service this sweep has nothing to do.
        if (_progress is null) return MarkDeadlineNoticeResult.Nothing;

        // One query to find out whether there is anything to do.  Deadlines vastly
        // outnumber the ones still open and still needing a notice, and this sweep
        // runs on an interval inside the job host — so the per-deadline filter must
        // not run against every deadline ever set, ending and ended ones included.
        var owed = await _deadlines.GetDeadlinesNeedingNoticeAsync(ct);
        // Returns before the year lookup, so a sweep with nothing owed makes only this one query.
        if (owed.Count == 0) return MarkDeadlineNoticeResult.Nothing;

        // No current year means nothing to enter against; the due dates stay
        // as they are and the next sweep — with a year set — does the work.
        var year = await _years.GetCurrentAsync();
        if (year is null) return MarkDeadlineNoticeResult.Nothing;

        var within = remindWithin ?? DefaultRemindWithin;
        // Comparisons run on the clock this service reads — the same one the
        // deadline was stamped against — so the window holds on the box too.
        var now = _clock.Now;

        // Running totals across all the deadlines in this sweep.
        int announced = 0, reminded = 0, sent = 0, unreached = 0;

        foreach (var deadline in owed)
        {
            // Cancelling between deadlines keeps the notices already recorded for earlier ones, so
            // a later sweep does not send them again.
            ct.ThrowIfCancellationRequested();

            // The closing time was passed: nothing left to announce or chase.
            if (now > deadline.ClosesAt) continue;

            // An exam not found in the current year is skipped with nothing recorded, so the
            // deadline stays owed for later sweeps.
            var exam = await ExamAsync(deadline.SchoolId, year.Id, deadline.ExamId);
            if (exam is null) continue;

            var teachers = await TeachersForAsync(deadline, year.Id, exam.SessionId, ct);
            // No teachers means no message; the deadline is also left unrecorded.
            if (teachers.Count == 0) continue;

            // Day first on a 24-hour clock; in a custom .NET format, the "/" and ":" are replaced
            // by the current culture's separators.
            var closes = deadline.ClosesAt.ToString("dd/MM/yyyy HH:mm");

            // The announcement goes to every teacher on the exam, including those who have already
            // finished.
            if (deadline.NeedsAnnouncing)
            {
                // The note is trimmed and added after a space; a blank or whitespace note adds
                // nothing.
                var announcement = await _progress!.ChaseAsync(
                    deadline.SchoolId, year.Id,
                    teachers.Select(t => new MarkChaseRequest(
                        t.EmployeeId,
                        "Mark entry deadline",
                        $"Marks for {exam.ExamName} are due by {closes}." +
                            (string.IsNullOrWhiteSpace(deadline.Note) ? "" : " " + deadline.Note.Trim())))
                        .ToList(),
                    ct);

                // Recorded only after the send returns and whatever number was reached, so an
                // exception thrown by the send leaves the deadline due for the next sweep.
                await _deadlines.MarkAnnouncedAsync(deadline.SchoolId, deadline.Id, deadline.ClosesAt, ct);
                announced++;
                sent += announcement.Sent;
                unreached += announcement.UnreachableCount;
            }

            // ClosesAt - now is never negative here because closed deadlines were skipped. If a
            // deadline first seen closes in 2 days with a 3-day window, it gets both notices in
            // this one sweep. At 4 days away, it waits for a later sweep.
            if (deadline.NeedsReminding && (deadline.ClosesAt - now) <= within)
            {
                var outstanding = teachers.Where(t => t.Missing > 0).ToList();
                if (outstanding.Count > 0)
                {
                    // Each message carries that teacher's own count of missing marks.
                    var chase = await _progress!.ChaseAsync(
                        deadline.SchoolId, year.Id,
                        outstanding.Select(t => new MarkChaseRequest(
                            t.EmployeeId,
                            "Marks still outstanding",
                            $"Mark entry for {exam.ExamName} closes on {closes}. " +
                                $"You still have {t.Missing} mark(s) to enter.")).ToList(),
                        ct);
                    sent += chase.Sent;
                    unreached += chase.UnreachableCount;
                }

                // Mark it regardless of whether anyone was outstanding — a reminder
                // is due or it is not, and re-checking every deadline every hour for
                // the rest of its life is the waste this exists to avoid.
                await _deadlines.MarkRemindedAsync(deadline.SchoolId, deadline.Id, deadline.ClosesAt, ct);
                // Counted even when no teacher was outstanding, matching the recording just above.
                reminded++;
            }
        }

        return new MarkDeadlineNoticeResult(announced, reminded, sent, unreached);
    }

    /// <summary>
    /// Loads every exam of the year and filters by id, which is one repository call per deadline.
    /// </summary>
    private async Task<Models.Examination?> ExamAsync(long schoolId, long yearId, long examId)
    {
        var exams = await _exams.GetExaminationsByYearAsync(schoolId, yearId);
        return exams.FirstOrDefault(e => e.Id == examId);
    }

    /// <summary>
    /// Asks at school reach, so the set of teachers returned is the marksheet's own for the exam's
    /// session.
    /// </summary>
    private async Task<IReadOnlyList<MarkProgressTeacher>> TeachersForAsync(
        MarkDeadline deadline, long yearId, long sessionId, CancellationToken ct)
    {
        // Who owes marks on this exam is exactly who the marksheet says owes them —
        // the same subject-taught rule, so a reminder and the screen cannot disagree
        // about whether a teacher has finished.  A closing time is only a reminder
        // aimed at people who have work to do, so it does not attract a teacher the
        // head could not otherwise point at the exam.
        var view = await _progress!.GetProgressAsync(
            deadline.SchoolId, yearId, sessionId,
            new TeachingScope(TeachingReach.School, true, null, null), deadline.ExamId, ct);
        // These entries supply the EmployeeId and Missing count that the sweep messages by.
        return view.ByTeacher;
    }
}
