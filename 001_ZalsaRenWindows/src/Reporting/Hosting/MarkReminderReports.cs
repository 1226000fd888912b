/*
 * Turns outstanding-mark rows into one reminder letter per teacher and shows them in the report
 * engine's preview. PreviewAsync groups the rows through Group and stops early if nothing is owed.
 * Otherwise it prepares the school's default design for the MarkReminderLetter type, stamps every
 * letter with the school and place of issue from that prepared design, and previews them.
 * PreviewSampleAsync takes the same steps with generated letters and an explicit design file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Ties the outstanding-marks data to the <c>MarkReminderLetter</c> report type: groups
/// the rows by teacher into one letter each, then hands the set to the engine for preview or printing.
/// </summary>
public static class MarkReminderReports
{
    /// <summary>The report type code – the administrator's Report designs name for it.</summary>
    public const string ReportTypeCode = "MarkReminderLetter";

    /// <summary>
    /// One letter per teacher with something outstanding, sorted by teacher name. Only the groups that
    /// actually owe marks count, so a teacher who is complete gets no letter. Pure grouping, so it is
    /// unit-tested without a printer.
    /// </summary>
    internal static List<MarkReminderDocument> Group(
        IEnumerable<MarkReminderSource> rows, string sessionName, System.DateTime deadline, string academicYear) =>
        rows.Where(r => r.Expected > r.Entered)
            .GroupBy(r => (r.TeacherId, r.TeacherName))
            .OrderBy(g => g.Key.TeacherName, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new MarkReminderDocument
            {
                TeacherName = g.Key.TeacherName,
                SessionName = sessionName,
                Deadline = deadline,
                AcademicYear = academicYear,
                Lines = g.OrderBy(r => r.ClassName, System.StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.SubjectTitle, System.StringComparer.CurrentCultureIgnoreCase)
                    .Select(r => new MarkReminderLine
                    {
                        ClassName = r.ClassName, SubjectTitle = r.SubjectTitle, ExamName = r.ExamName,
                        Expected = r.Expected, Entered = r.Entered, Missing = r.Expected - r.Entered,
                    })
                    .ToList(),
            })
            .ToList();

    /// <summary>
    /// Composes every reminder in the shared print preview. Returns how many letters were produced, so the
    /// ViewModel can say "nothing to remind about" instead of opening an empty window. Marks are written per
    /// session (term), so the caller picks the session in the usual Session filter and the report notes it.
    /// </summary>
    public static async Task<int> PreviewAsync(
        System.IServiceProvider services, IEnumerable<MarkReminderSource> rows, string sessionName,
        System.DateTime deadline)
    {
        var context = services.GetRequiredService<ISchoolContext>();
        // Group keeps only rows where Expected exceeds Entered, so 30/30 or more entered than
        // expected is dropped. It makes one letter per (TeacherId, TeacherName) pair, sorts
        // letters by name and lines by class then subject, and sets Missing = Expected - Entered
        // (30 - 25 = 5). An unset academic year name becomes an empty string.
        var letters = Group(rows, sessionName, deadline, context.CurrentAcademicYearName ?? string.Empty);
        // With nothing owed it returns before any design is prepared, so no window opens and a
        // missing design cannot throw.
        if (letters.Count == 0) return 0;

        // PrepareAsync with a null path takes the type's default design; a null result becomes an
        // InvalidOperationException pointing the user to Settings.
        var runner = services.GetRequiredService<IReportRunner>();
        // No override: the administrator's default design for this report type wins, exactly as for every other type.
        var prepared = await runner.PrepareAsync(ReportTypeCode, null)
                       ?? throw new System.InvalidOperationException(
                           "The reminder design chosen in Settings is not available. Choose a design again in Settings > Report designs.");
        // The school identity only exists once the design is prepared, so letters are completed
        // here; the place of issue is worked out once and shared.
        var place = StudentLetterReports.PlaceOfIssue(prepared.School);
        foreach (var letter in letters) { letter.School = prepared.School; letter.PlaceOfIssue = place; }

        // The English text is used when the key has no translation.
        string title = services.GetRequiredService<ILocalizationService>()
            .Translate("Results_Report_TeacherLetter", "Outstanding marks");
        // TitleOf and FileNameOf name each letter by teacher and return null for other document
        // types. The title reads like "Outstanding marks – Term 1 (3)", and the file name carries
        // local time to the minute.
        runner.Preview(prepared, new ReportRun
        {
            Documents = letters.Cast<object>().ToList(),
            TitleOf = document => document is MarkReminderDocument letter ? letter.TeacherName : null,
            FileNameOf = document => document is MarkReminderDocument letter
                ? Renderers.Pdf.ExportFileNames.Compose(letter.SessionName, letter.TeacherName)
                : null,
            Title = $"{title} – {sessionName} ({letters.Count})",
            FileName = $"MarkReminders_{System.DateTime.Now:yyyyMMdd_HHmm}",
        });
        // Counts letters, one per teacher, not outstanding rows.
        return letters.Count;
    }

    /// <summary>
    /// Opens a report type's design with a letter or two of sample data in the engine's preview,
    /// so an administrator can judge a design before making it the school's default. Nothing is
    /// saved; the names are obviously fictitious.
    /// </summary>
    public static async Task PreviewSampleAsync(System.IServiceProvider services, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // The given file is prepared instead of the default design; a null result throws, naming
        // the path.
        var prepared = await runner.PrepareAsync(ReportTypeCode, templatePath)
                       ?? throw new System.InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // Two generated letters; the generator receives the path of the application's
        // Assets/AppImages folder.
        var letters = MarkReminderSamples.Create(2, System.IO.Path.Combine(System.AppContext.BaseDirectory, "Assets", "AppImages")).ToList();
        // Same stamping as the real preview, but the place of issue is recomputed for each letter.
        foreach (var letter in letters) { letter.School = prepared.School; letter.PlaceOfIssue = StudentLetterReports.PlaceOfIssue(prepared.School); }

        string title = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
        // The title carries no count and the file name no timestamp, so a design's sample always
        // exports as Sample_ plus the design name.
        runner.Preview(prepared, new ReportRun
        {
            Documents = letters.Cast<object>().ToList(),
            TemplatePathOverride = templatePath, // the very design just saved
            TitleOf = document => document is MarkReminderDocument letter ? letter.TeacherName : null,
            FileNameOf = document => document is MarkReminderDocument letter
                ? Renderers.Pdf.ExportFileNames.Compose(letter.SessionName, letter.TeacherName) : null,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }
}
