/*
 * Turns a class's read-only exam results grid into a broadsheet document and sends it to the
 * report engine for preview. Document builds the subject and student lists and then derives the
 * class figures from them: average, pass rate, top and bottom three, and strongest and weakest
 * subjects. PreviewAsync prepares the design assigned to the "Broadsheet" type, then fills in the
 * school, academic year and title before previewing. PreviewSampleAsync does the same with a
 * hard-coded sample and an explicit template path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs.Broadsheet;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Bridges <see cref="BroadsheetDocument"/> and the report engine.
///
/// It reads a <see cref="BroadsheetResult"/> DTO and produces engine input.
/// </summary>
public static class BroadsheetReports
{
    /// <summary>The design type code a broadsheet template must declare.</summary>
    public const string ReportTypeCode = "Broadsheet";

    /// <summary>
    /// Maps a read-only broadsheet grid to the document object the design's variables are drawn from.
    ///
    /// The class summary here only averages the students who were actually ranked.
    /// </summary>
    public static BroadsheetDocument Document(BroadsheetResult result, string className, string classCode,
        string sessionName, string examName, string? academicYear)
    {
        // Students with marks come first, ordered by position, with ties broken by name; students
        // without marks all share sort key 0 and follow in name order. OutOf is 20 whenever
        // examName is blank, otherwise the subject's total mark.
        var document = new BroadsheetDocument
        {
            AcademicYear = academicYear,
            ClassName = className,
            ClassCode = classCode,
            SessionName = sessionName,
            ExamName = examName,

            Subjects = result.Subjects.Select(s => new BroadsheetSubject
            {
                Code = s.SubjectCode,
                Title = s.SubjectTitle,
                Coefficient = s.Coefficient,
                Group = s.CategoryName,
                OutOf = string.IsNullOrWhiteSpace(examName) ? 20 : s.TotalMark,
                Teachers = s.TeacherNames,
                WithMark = s.TotalWithMark,
                Passed = s.PassCount
            }).ToList(),

            Students = result.Rows
                .OrderBy(r => r.HasMarks ? 0 : 1)
                .ThenBy(r => r.HasMarks ? r.Position : 0)
                .ThenBy(r => r.FullName, StringComparer.CurrentCultureIgnoreCase)
                .Select(r => new BroadsheetStudent
                {
                    Position = r.HasMarks ? r.Position : 0,
                    Name = r.FullName,
                    Code = r.StudentCode,
                    Average = r.HasMarks ? r.Average : null,
                    Written = r.PapersWritten,
                    Passed = r.PapersPassed,
                    Marks = r.Marks.Select(m => new BroadsheetMark
                    {
                        Value = m.HasMark ? m.Value : null,
                        IsFailing = m.HasMark && m.IsFailingMark
                    }).ToList()
                }).ToList()
        };

        // Class statistics come from the ranked students. Students without an average were never ranked,
        // and counting them would pull the class average down on a result they did not appear on.
        var ranked = document.Students.Where(s => s.IsRanked).ToList();
        // With no ranked students, ClassAverage, PassedCount, ClassPassRate, Top and Bottom keep
        // whatever BroadsheetDocument initialises them to.
        if (ranked.Count > 0)
        {
            document.ClassAverage = Math.Round(ranked.Average(s => s.Average!.Value), 2);
            document.PassedCount = ranked.Count(s => !s.IsFailing);
            // Multiplying by 100.0 forces floating-point division, so 17 passed out of 24 ranked
            // gives 1700/24 = 70.83, rounded to 70.8.
            document.ClassPassRate = Math.Round(document.PassedCount * 100.0 / ranked.Count, 1);

            // ranked keeps the position order of document.Students. With five ranked students, Top
            // is positions 1, 2, 3 and Bottom is 5, 4, 3, lowest first. With three or fewer, both
            // lists hold the same students.
            document.Top = ranked.Take(3).ToList();
            document.Bottom = ranked.AsEnumerable().Reverse().Take(3).ToList();
        }

        // Subjects with no scripts marked have no pass rate either way, so they do not take part in the
        // strongest/weakest comparison.
        var markedSubjects = document.Subjects.Where(s => s.HasPassRate).ToList();
        if (markedSubjects.Count > 0)
        {
            // Both orderings break pass-rate ties by title ascending. If every marked subject has
            // the same pass rate, best and weakest are the same subject.
            var best = markedSubjects.OrderByDescending(s => s.PassRate).ThenBy(s => s.Title).First();
            var weakest = markedSubjects.OrderBy(s => s.PassRate).ThenBy(s => s.Title).First();

            // Only the title, pass rate and teachers are copied, so the document carries plain
            // values rather than the subject objects.
            document.BestSubject = best.Title;
            document.BestSubjectPassRate = best.PassRate;
            document.BestSubjectTeachers = best.Teachers;

            document.WeakestSubject = weakest.Title;
            document.WeakestSubjectPassRate = weakest.PassRate;
            document.WeakestSubjectTeachers = weakest.Teachers;
        }

        return document;
    }

    /// <summary>
    /// Renders a read-only broadsheet grid with the design chosen in Settings > Report
    /// designs for "Broadsheet" and shows it in the preview viewer.
    /// </summary>
    public static async Task PreviewAsync(IServiceProvider services, BroadsheetResult result,
        string className, string classCode, string sessionName, string examName)
    {
        // Resolved per call from the supplied provider, so the caller's container must register
        // IReportRunner, ISchoolContext and ILocalizationService.
        IReportRunner runner = services.GetRequiredService<IReportRunner>();
        // No usable design fails with a message pointing back to Settings.
        ReportRunContext context = await runner.PrepareAsync(ReportTypeCode, null) ??
            throw new InvalidOperationException(
                "The broadsheet design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

        // A null academic year name becomes an empty string before it reaches the document.
        string academicYear = services.GetRequiredService<ISchoolContext>().CurrentAcademicYearName ?? string.Empty;
        BroadsheetDocument document = Document(result, className, classCode, sessionName, examName, academicYear);
        // Document has no access to the run context, so the school comes from the prepared context
        // after mapping.
        document.School = context.School;
        // "Broadsheet" is passed as the fallback when the key has no translation.
        document.Title = services.GetRequiredService<ILocalizationService>().Translate("Results_Report_Broadsheet", ReportTypeCode);

        // For the file name, the class code is stripped to letters and digits, so "Form 2-A"
        // becomes "Form2A", an empty code becomes "Class", and today's local date is appended as
        // yyyyMMdd.
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = $"{document.Title} – {className} – {sessionName}",
            FileName = $"Broadsheet_{(string.IsNullOrEmpty(classCode) ? "Class" : new string(classCode.Where(char.IsLetterOrDigit).ToArray()))}_{DateTime.Now:yyyyMMdd}"
        });
    }

    /// <summary>
    /// Renders a hard-coded sample broadsheet
    /// with <paramref name="templatePath"/> itself (unlike <see cref="PreviewAsync"/>, which previews
    /// the assigned design) through <see cref="IReportRunner"/>.
    /// </summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string templatePath, string designName)
    {
        IReportRunner runner = services.GetRequiredService<IReportRunner>();
        // A null context means the engine could not prepare this path as a Broadsheet design, and
        // it is reported as an exception.
        ReportRunContext context = await runner.PrepareAsync(ReportTypeCode, templatePath) ??
            throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // Resolved against the application's base directory, so the sample's images come from the
        // installed assets folder.
        string imageDir = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Only the first document the sample generator yields is previewed.
        BroadsheetDocument sample = MarkReportSamples.Broadsheet(1, imageDir).First();
        sample.School = context.School;

        // "Preview" is the fallback when the key has no translation.
        string word = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
        // The template path is given to both PrepareAsync and the run, so the sample renders with
        // the design under test instead of the one assigned in Settings.
        runner.Preview(context, new ReportRun
        {
            Documents = [sample],
            TemplatePathOverride = templatePath,
            Title = $"{word} – {designName}",
            FileName = $"Sample_{designName}"
        });
    }
}
