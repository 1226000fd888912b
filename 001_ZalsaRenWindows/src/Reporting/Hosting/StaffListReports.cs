/*
 * Builds the department-grouped staff list document and previews it through the shared report
 * runner, or previews a chosen design against one sample staff document. Both paths prepare a
 * runner context first, and the context's school is written onto the document. The academic year
 * comes from the class list launcher's helper.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Previews the staff list, grouped by department.
/// </summary>
public static class StaffListReports
{
    public const string ReportTypeCode = "StaffList";

    public static async Task<bool> PreviewAsync(IServiceProvider services,
        IReadOnlyList<StaffDepartmentGroup> departments)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(ReportTypeCode);
        // A null context returns false with nothing previewed.
        if (context is null) return false;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("Report_Title_StaffList", "Staff list");

        var document = new StaffListDocument
        {
            School = context.School,
            Title = title,
            AcademicYear = ClassListReports.AcademicYear(services),
            Departments = departments.ToList(),
        };

        // The title's count is the document's StaffCount rather than the number of departments,
        // and the file name always carries the local time to the minute.
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = $"{title} ({document.StaffCount})",
            FileName = $"StaffList_{DateTime.Now:yyyyMMdd_HHmm}",
        });
        return true;
    }

    /// <summary>Previews a design of the "Staff list" report type against its sample data.</summary>
    public static async Task PreviewSampleAsync(
        IServiceProvider services, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // A null context throws, naming the template path.
        var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
                      ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // One sample is requested and the first is taken; its school is replaced by the prepared
        // one before preview.
        var document = ListSamples.Staff(1, Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages")).First();
        document.School = context.School;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("Settings_ReportDesigns_Preview", "Preview");
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            TemplatePathOverride = templatePath,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }
}
