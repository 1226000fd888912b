/*
 * Builds and previews one mark-completion report for the ambient school and academic year.
 * PreviewAsync reads the session scope first and stops early on an empty scope, or on a letter
 * with no teachers. The suspicious-marks digest then takes its own path, while the other three
 * reports share the completion rows and are picked by report code. ReminderRows reshapes those
 * rows into one letter line per responsible teacher, and the outcome is left in LastRowCount and
 * Obstacle for the caller to read after the await.
 */
using ZalsaRen.Library.Models.DTOs.MarkCompletion;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.MarkCompletion;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Reports;

/// <summary>
/// Drives the mark-completion reports from their toolbar: builds the report over the current school
/// and academic year and the picked session/exam, shows a wait overlay while it builds, then
/// previews it — or says why it cannot.
///
/// <para>
/// A scope with nothing to report on stops early. A reminder letter needs teachers assigned to the
/// classes, so it stops when there are none. When no rows come out, the obstacle tells apart a
/// session where nobody has started entering marks from one with nothing outstanding. The letter
/// finds each row's teachers by class and subject.
/// </para>
/// </summary>
public sealed class MarkCompletionReportViewModel
{
    // The report codes this view model can build.
    public const string SubjectCompletion = "MarkCompletion";
    public const string TeacherLetter = "MarkReminderLetter";
    public const string TeacherProgress = "MarkTeacherProgress";

    // The suspicious-marks digest is read by session and exam rather than from the completion rows.
    public const string SuspiciousMarks = "SuspiciousMarks";

    private readonly IMarkCompletionService _completion;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IReportOverlayService _reportOverlay;

    public MarkCompletionReportViewModel(
        IMarkCompletionService completion,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IReportOverlayService reportOverlay)
    {
        _completion = completion ?? throw new ArgumentNullException(nameof(completion));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
    }

    /// <summary>
    /// Number of rows the last preview produced; it is zero after an early stop, and also zero if
    /// building threw, since it is reset before the try.
    /// </summary>
    public int LastRowCount { get; private set; }

    /// <summary>
    /// Reset to None at the start of every call, so it never carries over from an earlier preview;
    /// it stays None when a report opened with rows.
    /// </summary>
    public MarkReportObstacle Obstacle { get; private set; } = MarkReportObstacle.None;

    public async Task PreviewAsync(string reportCode, long sessionId, string sessionName, DateTime deadline, long? examId = null)
    {
        // The overlay is shown and both results are reset before the first await, so a caller
        // never reads an outcome left over from an earlier call.
        _reportOverlay.Show(_localization.Translate("Results_Report_Building", "Building report…"));
        Obstacle = MarkReportObstacle.None;
        LastRowCount = 0;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;
            var scope = await _completion.GetScopeAsync(schoolId, academicYearId, sessionId, examId);

            if (scope.HasNothingToReportOn)
            {
                Obstacle = MarkReportObstacle.NothingEnrolled;
                return;
            }

            // Teachers are read once here because every preview below, including the
            // suspicious-marks digest, is handed them.
            var teachers = await _completion.GetTeachersAsync(schoolId, academicYearId);

            // A reminder letter has to be addressed to someone; without assigned teachers there is
            // nobody to write to.
            if (reportCode is TeacherLetter && !scope.HasTeachers)
            {
                Obstacle = MarkReportObstacle.NoTeachersAssigned;
                return;
            }

            // This branch returns before the completion rows are read, and an empty digest is
            // always NothingOutstanding, never NoMarksEntered.
            if (reportCode is SuspiciousMarks)
            {
                var suspicious = await _completion.GetSuspiciousMarksAsync(schoolId, academicYearId, sessionId, examId);

                var screenedRows = await MarkReports.PreviewSuspiciousAsync(App.Services, suspicious, teachers, sessionName);

                LastRowCount = screenedRows;
                if (LastRowCount == 0)
                {
                    Obstacle = MarkReportObstacle.NothingOutstanding;
                }
                return;
            }

            var rows = await _completion.GetCompletionAsync(schoolId, academicYearId, sessionId, examId);
            // SubjectCompletion and any unrecognised code both fall through to the completion
            // preview; only the letter goes through ReminderRows and takes the deadline.
            var reportRows = reportCode switch
            {
                TeacherLetter => await MarkReminderReports.PreviewAsync(App.Services, ReminderRows(rows, teachers), sessionName, deadline),
                TeacherProgress => await MarkReports.PreviewProgressAsync(App.Services, rows, teachers, sessionName),
                _ => await MarkReports.PreviewCompletionAsync(App.Services, rows, teachers, sessionName)
            };

            LastRowCount = reportRows;
            if (LastRowCount == 0)
            {
                // An empty report is classified through the scope rather than the rows:
                // NoMarksEntered when the scope says nobody has started in the session, otherwise
                // NothingOutstanding.
                Obstacle = scope.NobodyHasStarted ? MarkReportObstacle.NoMarksEntered : MarkReportObstacle.NothingOutstanding;
            }
        }
        finally
        {
            // Always hide the wait overlay, also when building the report throws.
            _reportOverlay.Hide();
        }
    }

    // Only the class and subject a row is about are used to find the teacher.
    private static IEnumerable<MarkReminderSource> ReminderRows(
        IReadOnlyList<MarkCompletionRow> rows,
        IReadOnlyList<MarkCompletionTeacher> teachers)
    {
        // Maps each (class, subject) pair to every teacher assigned to it, and a pair with two
        // teachers keeps both. Because this is an iterator, the lookup is built only when the
        // caller starts enumerating.
        var holders = teachers.GroupBy(t => (t.ClassId, t.SubjectId))
            .ToDictionary(g => g.Key, g => g.ToList());

        // Complete rows never produce a letter line, and an incomplete row whose pair has no
        // assigned teacher is skipped without notice.
        foreach (var row in rows.Where(r => !r.IsComplete))
        {
            if (!holders.TryGetValue((row.ClassId, row.SubjectId), out var holding))
            {
                continue;
            }

            // Each teacher on a shared pair gets a line with the same counts. Two teachers on one
            // class and subject with 30 expected and 12 entered give two sources, each carrying 30
            // and 12.
            foreach (var teacher in holding)
            {
                yield return new MarkReminderSource(
                    teacher.EmployeeId, teacher.TeacherName,
                    row.ClassName, row.SubjectTitle, row.ExamName,
                    row.Expected, row.Entered);
            }
        }
    }

    public enum MarkReportObstacle
    {
        None,                 // the report built and opened
        NothingEnrolled,      // the scope has nothing to report on
        NoMarksEntered,       // nobody has started entering marks in the session
        NoTeachersAssigned,   // a letter, and no teachers are assigned
        NothingOutstanding    // the report came out with no rows
    }
}
