/*
 * Builds three staff reports on mark entry and shows each in the report engine's preview:
 * completion by class, progress by teacher, and findings that need checking. Every report finds
 * who teaches a class and subject through one shared index of teacher assignments. A pure shaping
 * method then turns the rows into lines. Each Preview method shapes first and returns 0 when there
 * is nothing to show. Otherwise it hands a builder to the shared PreviewAsync, which prepares the
 * default design, translates the title and creates the single document. PreviewSampleAsync instead
 * fills a chosen design file with one generated document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs.MarkCompletion;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Ties the three mark reports to the report engine (25.4.0): groups the data for the page,
/// then hands it to the engine for preview or printing.
/// </summary>
public static class MarkReports
{
    /// <summary>The report type codes – the administrator's Report designs names for them.</summary>
    public const string CompletionReportTypeCode = "MarkCompletion";

    /// <summary>
    /// Progress and suspicious reports export under prefixes that differ from these codes
    /// (MarkEntryProgress, MarksToVerify); only completion reuses its code as the file prefix.
    /// </summary>
    public const string ProgressReportTypeCode = "MarkTeacherProgress";
    public const string SuspiciousReportTypeCode = "SuspiciousMarks";

    /// <summary>True for a report code in the mark report family.</summary>
    internal static bool IsMarkReport(string reportTypeCode) =>
        reportTypeCode == CompletionReportTypeCode || reportTypeCode == ProgressReportTypeCode ||
        reportTypeCode == SuspiciousReportTypeCode;

    /// <summary>
    /// Maps each class and subject to the teacher(s) who teach it, so the reports can name who is
    /// responsible.
    /// </summary>
    private static Dictionary<(long ClassId, long SubjectId), List<MarkCompletionTeacher>> IndexTeachers(
        IEnumerable<MarkCompletionTeacher> teachers)
    {
        // Teachers sharing a class and subject end up in one list in input order, with duplicates
        // kept.
        var index = new Dictionary<(long, long), List<MarkCompletionTeacher>>();
        foreach (var teacher in teachers)
        {
            var key = (teacher.ClassId, teacher.SubjectId);
            // A list is created on the first teacher for its key, so every stored list holds at
            // least one teacher.
            if (!index.TryGetValue(key, out var list)) index[key] = list = new List<MarkCompletionTeacher>();
            list.Add(teacher);
        }
        // NamesFor reads this index: main teachers first, the rest in input order because the sort
        // is stable, joined with ", ". Teacher A (main) and Teacher B give "Teacher A, Teacher B";
        // a class and subject with no assignment gives an empty string.
        return index;
    }

    /// <summary>The teachers of a class and subject, comma-separated, the main teacher first.</summary>
    private static string NamesFor(
        Dictionary<(long ClassId, long SubjectId), List<MarkCompletionTeacher>> index, long classId, long subjectId) =>
        index.TryGetValue((classId, subjectId), out var teachers)
            ? string.Join(", ",
                teachers.OrderByDescending(t => t.IsMainTeacher).Select(t => t.TeacherName))
            : string.Empty;

    // Grouping is kept separate from the print path so it can be unit-tested without a printer – it is where
    // the report can go wrong (a missed row, a teacher credited twice).

    /// <summary>
    /// The completion report grouped by class, teachers resolved for the page. Pure, so it is unit-tested
    /// without a printer.
    /// </summary>
    public static List<MarkCompletionClassGroup> Completion(
        IEnumerable<MarkCompletionRow> rows, IEnumerable<MarkCompletionTeacher> teachers)
    {
        var index = IndexTeachers(teachers);
        // Classes appear in the order their first row arrives and rows keep input order; nothing
        // is sorted here. Class name and code are taken from the class's first row.
        return rows.GroupBy(r => r.ClassId)
            .Select(g => new MarkCompletionClassGroup
            {
                ClassName = g.First().ClassName,
                ClassCode = g.First().ClassCode,
                Rows = g.Select(r => new MarkCompletionLine
                    {
                        SubjectTitle = r.SubjectTitle,
                        ExamName = r.ExamName,
                        TeacherNames = NamesFor(index, r.ClassId, r.SubjectId),
                        Expected = r.Expected,
                        Entered = r.Entered,
                        Approved = r.Approved,
                    })
                    .ToList(),
            })
            .ToList();
    }

    /// <summary>
    /// Teacher progress: one line per teacher across every group they teach, sorted by completion rate with
    /// the teachers furthest behind first. A group with two teachers counts against both. Pure, so it is
    /// unit-tested without a printer.
    /// </summary>
    public static List<TeacherProgressLine> Progress(
        IEnumerable<MarkCompletionRow> rows, IEnumerable<MarkCompletionTeacher> teachers)
    {
        var index = IndexTeachers(teachers);
        var totals = new Dictionary<long, TeacherProgressLine>();
        foreach (var row in rows)
        {
            // A row with no assigned teacher counts towards nobody here, though it still appears
            // in the completion report.
            if (!index.TryGetValue((row.ClassId, row.SubjectId), out var assigned)) continue;
            foreach (var teacher in assigned)
            {
                // Totals are keyed by EmployeeId; the printed name is the first one seen for that
                // employee.
                if (!totals.TryGetValue(teacher.EmployeeId, out var line))
                    totals[teacher.EmployeeId] = line = new TeacherProgressLine { TeacherName = teacher.TeacherName };
                // A row counts in full against every assigned teacher. A row with 20 expected and
                // 10 entered, taught by two teachers, adds Groups 1, Expected 20, Entered 10 to
                // both. Adding a complete 30/30 row gives one of them Groups 2, Expected 50,
                // Entered 40, Done 1.
                line.Groups++;
                line.Expected += row.Expected;
                line.Entered += row.Entered;
                // Done follows the row's own IsComplete flag rather than a comparison made here.
                if (row.IsComplete) line.Done++;
            }
        }

        // Lowest completion rate first, ties broken by name, so the teachers furthest behind head
        // the page.
        return totals.Values
            .OrderBy(t => t.CompletionRate)
            .ThenBy(t => t.TeacherName, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Suspicious marks report: each finding with its teacher. Pure, so it is unit-tested without a printer.</summary>
    public static List<SuspiciousMarkLine> Suspicious(
        IEnumerable<SuspiciousMarkRow> findings, IEnumerable<MarkCompletionTeacher> teachers)
    {
        var index = IndexTeachers(teachers);
        // One line per finding in input order; a finding without a value prints 0.
        return findings.Select(f => new SuspiciousMarkLine
            {
                ClassName = f.ClassName,
                SubjectTitle = f.SubjectTitle,
                ExamName = f.ExamName,
                TeacherNames = NamesFor(index, f.ClassId, f.SubjectId),
                Finding = f.Finding,
                Affected = f.Affected,
                Value = f.Value ?? 0,
                ExamTotal = f.ExamTotal,
            })
            .ToList();
    }

    // Localized time: UI.Localize (the XAML extension) cannot run in code, but the shared
    // ILocalizationService carries the same resources, so the title is translated here.

    /// <summary>
    /// Composes the completion report in the shared print preview. Returns the number of rows printed,
    /// so the ViewModel can say "nothing to report" instead of opening an empty window.
    /// </summary>
    public static async Task<int> PreviewCompletionAsync(
        System.IServiceProvider services, IReadOnlyList<MarkCompletionRow> rows,
        IReadOnlyList<MarkCompletionTeacher> teachers, string sessionName)
    {
        // Sums each class group's Count, so the result counts rows, not classes.
        var classes = Completion(rows, teachers);
        int count = classes.Sum(c => c.Count);
        // Returning before PreviewAsync means no design lookup and no empty window.
        if (count == 0) return 0;
        // The builder closes over the grouped classes and session; the school and translated title
        // only exist inside PreviewAsync after preparation.
        await PreviewAsync(services, CompletionReportTypeCode, "Results_Title_Completion", "Mark completion by subject",
            CompletionReportTypeCode, (school, title) => new MarkCompletionDocument { School = school, Title = title, SessionName = sessionName, Classes = classes });
        return count;
    }

    /// <summary>Composes teacher progress in the shared print preview; returns the teacher count.</summary>
    public static async Task<int> PreviewProgressAsync(
        System.IServiceProvider services, IReadOnlyList<MarkCompletionRow> rows,
        IReadOnlyList<MarkCompletionTeacher> teachers, string sessionName)
    {
        var lines = Progress(rows, teachers);
        // The list is also empty when no row has an assigned teacher.
        if (lines.Count == 0) return 0;
        await PreviewAsync(services, ProgressReportTypeCode, "Results_Title_Progress", "Mark entry progress by teacher",
            "MarkEntryProgress", (school, title) => new TeacherProgressDocument { School = school, Title = title, SessionName = sessionName, Teachers = lines });
        return lines.Count;
    }

    /// <summary>Composes the suspicious marks report in the shared print preview; returns the finding count.</summary>
    public static async Task<int> PreviewSuspiciousAsync(
        System.IServiceProvider services, IReadOnlyList<SuspiciousMarkRow> findings,
        IReadOnlyList<MarkCompletionTeacher> teachers, string sessionName)
    {
        var lines = Suspicious(findings, teachers);
        // Zero findings returns before any design is prepared.
        if (lines.Count == 0) return 0;
        await PreviewAsync(services, SuspiciousReportTypeCode, "Results_Title_Suspicious", "Marks requiring verification",
            "MarksToVerify", (school, title) => new SuspiciousMarksDocument { School = school, Title = title, SessionName = sessionName, Findings = lines });
        return lines.Count;
    }

    /// <summary>
    /// Shared print path for the three reports. It prepares the type's default design, translates
    /// the title, builds exactly one document from the prepared school and that title, and previews
    /// it. Unlike the reminder letters, no per-document title or file name is set.
    /// </summary>
    private static async Task PreviewAsync(
        System.IServiceProvider services, string reportTypeCode, string titleKey, string titleFallback,
        string filePrefix, System.Func<SchoolIdentity, string, object> build)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // No override: the administrator's default design for this report type wins, exactly as for every other type.
        var prepared = await runner.PrepareAsync(reportTypeCode, null)
                       ?? throw new System.InvalidOperationException($"'{reportTypeCode}' has no report engine design.");
        string title = services.GetRequiredService<ILocalizationService>().Translate(titleKey, titleFallback);
        // The file name is the prefix plus local time to the minute.
        runner.Preview(prepared, new ReportRun
        {
            Documents = new[] { build(prepared.School, title) },
            Title = title,
            FileName = $"{filePrefix}_{System.DateTime.Now:yyyyMMdd_HHmm}",
        });
    }

    /// <summary>
    /// Opens a report type's design with its document model stubbed in the engine's preview, so an
    /// administrator can judge a design before making it the school's default. Nothing is saved; the names are
    /// obviously fictitious.
    /// </summary>
    public static async Task PreviewSampleAsync(System.IServiceProvider services, string reportTypeCode,
        string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // A null result means the file cannot be prepared as a design, and it throws with the
        // path.
        var prepared = await runner.PrepareAsync(reportTypeCode, templatePath)
                       ?? throw new System.InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // Folder path handed to the sample generators.
        string assets = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Assets", "AppImages");
        object document;
        // Any code other than progress or suspicious, the completion code included, gets the
        // completion sample.
        switch (reportTypeCode)
        {
            case ProgressReportTypeCode:
                // One sample is requested and only the first is used; like the real reports, it
                // gets the prepared school.
                var progress = MarkReportSamples.Progress(1, assets).First();
                progress.School = prepared.School;
                document = progress;
                break;
            case SuspiciousReportTypeCode:
                var suspicious = MarkReportSamples.Suspicious(1, assets).First();
                suspicious.School = prepared.School;
                document = suspicious;
                break;
            default:
                var completion = MarkReportSamples.Completion(1, assets).First();
                completion.School = prepared.School;
                document = completion;
                break;
        }

        string title = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
        // TemplatePathOverride makes the preview use this file rather than the school's default;
        // the file name has no timestamp.
        runner.Preview(prepared, new ReportRun
        {
            Documents = new[] { document },
            TemplatePathOverride = templatePath, // the very design just saved
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }
}
