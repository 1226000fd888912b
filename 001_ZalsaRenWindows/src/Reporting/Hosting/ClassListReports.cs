/*
 * Builds the class student-list and subject-list documents from grouped class data and hands them
 * to the shared report runner, either for on-screen preview or for PDF export to a given path.
 * Every entry point first asks the runner to prepare a context for a report type code, and stops
 * if none comes back. The context supplies the school shown on the document. Students are
 * re-sorted by name before use, while subjects keep the caller's order. Describe, FileName and
 * Safe derive the window title and default file name, and AcademicYear is also used by the staff
 * list launcher.
 */
using System.Globalization;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Previews / exports the two multi-class lists: students and subjects per class.
/// </summary>
public static class ClassListReports
{
    /// <summary>
    /// These type codes are passed to PrepareAsync, and PreviewSampleAsync compares against the
    /// subjects code to pick which sample document to build.
    /// </summary>
    public const string StudentsReportTypeCode = "ClassStudentList";
    public const string SubjectsReportTypeCode = "ClassSubjectList";

    /// <summary>
    /// Copies each group into a new one whose students are ordered by trimmed full name,
    /// case-insensitive under the current culture. A null name sorts as empty, so it comes ahead of
    /// named students, and OrderBy keeps ties in their incoming order. The incoming groups and
    /// their student lists stay as they were, and class order is unchanged.
    /// </summary>
    internal static List<ClassStudentGroup> ByName(IReadOnlyList<ClassStudentGroup> classes) =>
        classes.Select(c => new ClassStudentGroup
        {
            ClassName = c.ClassName,
            ClassCode = c.ClassCode,
            Students = c.Students
                .OrderBy(s => (s.FullName ?? string.Empty).Trim(),
                    StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
        }).ToList();

    public static async Task<bool> PreviewStudentsAsync(IServiceProvider services,
        IReadOnlyList<ClassStudentGroup> classes)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(StudentsReportTypeCode);
        // A null context ends the request with false and nothing shown.
        if (context is null) return false;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("ClassReport_Title_StudentList", "Class Student List");
        var document = new ClassStudentListDocument
        {
            School = context.School,
            Title = title,
            AcademicYear = AcademicYear(services),
            Classes = ByName(classes),
        };

        // With exactly one class, the title and file name carry its name; otherwise they carry the
        // count. classes[0] is read only in the one-class case, so an empty list still works.
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = Describe(title, classes.Count, classes.Count == 1 ? classes[0].ClassName : null),
            FileName = FileName("StudentList", classes.Count, classes.Count == 1 ? classes[0].ClassName : null),
        });
        return true;
    }

    public static async Task<bool> PreviewSubjectsAsync(IServiceProvider services,
        IReadOnlyList<ClassSubjectGroup> classes)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(SubjectsReportTypeCode);
        if (context is null) return false;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("ClassReport_Title_SubjectList", "Class Subject List");
        // Subjects go through in the caller's order, unlike the student list, which passes through
        // ByName.
        var document = new ClassSubjectListDocument
        {
            School = context.School,
            Title = title,
            AcademicYear = AcademicYear(services),
            Classes = classes.ToList(),
        };

        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = Describe(title, classes.Count, classes.Count == 1 ? classes[0].ClassName : null),
            FileName = FileName("SubjectList", classes.Count, classes.Count == 1 ? classes[0].ClassName : null),
        });
        return true;
    }

    /// <summary>PDF-export the student list for the class view; the count, 0 if cancelled.</summary>
    public static async Task<int> ExportStudentsAsync(IServiceProvider services,
        IReadOnlyList<ClassStudentGroup> classes, string path)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(StudentsReportTypeCode);
        // A null context becomes 0, the same value the summary gives for a cancelled export.
        if (context is null) return 0;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("ClassReport_Title_StudentList", "Class Student List");
        var document = new ClassStudentListDocument
        {
            School = context.School,
            Title = title,
            AcademicYear = AcademicYear(services),
            Classes = ByName(classes),
        };

        // The run is named after the target path's bare file name instead of the generated name
        // used for previews.
        var run = new ReportRun
        {
            Documents = [document],
            Title = Describe(title, classes.Count, classes.Count == 1 ? classes[0].ClassName : null),
            FileName = Path.GetFileNameWithoutExtension(path),
        };
        return await runner.ExportPdfAsync(context, run, path);
    }

    /// <summary>PDF-export the subject list for the class view; the count, 0 if cancelled.</summary>
    public static async Task<int> ExportSubjectsAsync(IServiceProvider services,
        IReadOnlyList<ClassSubjectGroup> classes, string path)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(SubjectsReportTypeCode);
        if (context is null) return 0;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("ClassReport_Title_SubjectList", "Class Subject List");
        var document = new ClassSubjectListDocument
        {
            School = context.School,
            Title = title,
            AcademicYear = AcademicYear(services),
            Classes = classes.ToList(),
        };

        var run = new ReportRun
        {
            Documents = [document],
            Title = Describe(title, classes.Count, classes.Count == 1 ? classes[0].ClassName : null),
            FileName = Path.GetFileNameWithoutExtension(path),
        };
        return await runner.ExportPdfAsync(context, run, path);
    }

    /// <summary>
    /// Previews one design (named <paramref name="designName"/>) of the given report type
    /// against its sample data. Throws if the design can't be opened.
    /// </summary>
    public static async Task PreviewSampleAsync(
        IServiceProvider services, string reportTypeCode, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // Unlike the list launchers, a null context throws here, naming the template path in the
        // message.
        var context = await runner.PrepareAsync(reportTypeCode, templatePath)
                      ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Only the subjects code gets the subject sample; any other code, including an unknown
        // one, gets the student sample. Each sample set is asked for one item and the first is
        // taken.
        object document = reportTypeCode == SubjectsReportTypeCode
            ? Sample(ListSamples.ClassSubjects(1, folder).First(), context)
            : Sample(ListSamples.ClassStudents(1, folder).First(), context);

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("Settings_ReportDesigns_Preview", "Preview");
        // The design path goes both to PrepareAsync and into the run as TemplatePathOverride, and
        // the title reads as the translated preview word, a dash, then the design name.
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            TemplatePathOverride = templatePath,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }

    /// <summary>
    /// Stamps the prepared context's school onto the sample and returns the same instance; the
    /// subject overload below does the same for its own type.
    /// </summary>
    private static ClassStudentListDocument Sample(
        ClassStudentListDocument document, ReportRunContext context)
    {
        document.School = context.School;
        return document;
    }

    private static ClassSubjectListDocument Sample(
        ClassSubjectListDocument document, ReportRunContext context)
    {
        document.School = context.School;
        return document;
    }

    /// <summary>
    /// If no school context service is registered, or it has no current year name, the result is an
    /// empty string rather than a failure.
    /// </summary>
    internal static string AcademicYear(IServiceProvider services) =>
        services.GetService<ISchoolContext>()?.CurrentAcademicYearName ?? string.Empty;

    /// <summary>
    /// When only is null, the count is shown: 'Class Student List' with 3 classes gives 'Class
    /// Student List (3)'. With only '7A' it gives 'Class Student List – 7A'.
    /// </summary>
    internal static string Describe(string title, int count, string? only) =>
        only is null ? $"{title} ({count})" : $"{title} – {only}";

    /// <summary>
    /// Several classes give kind, count and the local time to the minute, as 'StudentList_3_'
    /// followed by date and time. One class gives kind and the cleaned class name with no
    /// timestamp, so '7 Blue' becomes 'StudentList_7_Blue'.
    /// </summary>
    internal static string FileName(string kind, int count, string? only) =>
        only is null
            ? $"{kind}_{count}_{DateTime.Now:yyyyMMdd_HHmm}"
            : $"{kind}_{Safe(only)}";

    /// <summary>
    /// Parses a date given as text — "dd/MM/yyyy" and the other listed formats first,
    /// then the current culture's; null when nothing applies.
    /// </summary>
    public static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The exact formats are tried in this order against the trimmed text with the invariant
        // culture, so slashed text is always read day first: '03/04/' plus a year is the 3rd of
        // April whatever the machine's culture.
        var formats = new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd-MM-yyyy" };
        if (DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
            return parsed;

        // Reached only when no exact format matches; the current culture then decides, and text
        // that still fails to parse gives null.
        return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)
            ? parsed : null;
    }

    /// <summary>
    /// Drops every character the platform forbids in file names, then turns spaces into
    /// underscores; on Windows 'A/B 1' becomes 'AB_1'.
    /// </summary>
    internal static string Safe(string value) =>
        new string(value.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray())
            .Replace(' ', '_');
}
