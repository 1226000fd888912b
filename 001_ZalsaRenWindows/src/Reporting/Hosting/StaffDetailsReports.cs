/*
 * Turns each staff member and their subject registrations into a StaffDetailsDocument and sends
 * the documents to the report runner's viewer. Document does the pure mapping. PreviewAllAsync and
 * PreviewOneAsync load employees for the current school and academic year, resolve the design
 * through PrepareAsync, read each member's registrations, build each document and then set School,
 * Title and AcademicYear on it, because Document leaves those unset. PreviewSampleAsync follows
 * the same steps using sample documents and a caller-supplied template. In every path PrepareAsync
 * must return a context before Preview is called, and a null context throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The staff member details report: one document per employee of the branch in the active year,
/// opened in the report viewer for the active design.
/// </summary>
public static class StaffDetailsReports
{
    /// <summary>
    /// Every preview in this class passes this code to PrepareAsync.
    /// </summary>
    public const string ReportTypeCode = "StaffDetails";

    /// <summary>
    /// Folds one member's subject registrations into the document. Rows with no class/subject
    /// assignment are dropped, and the rest are ordered by class then subject name — the section
    /// groups them by class, and an order that interleaved two classes would print the class
    /// heading on every other line.
    /// </summary>
    public static StaffDetailsDocument Document(
        EmployeeWithUserDto employee,
        IEnumerable<SubjectRegistrationForTeacherDto> registrations,
        string? photoPath)
    {
        // The sort is case-insensitive in the current culture. Take (Form 2, Maths), (Form 1,
        // English), (Form 1, Biology) and one row with no SubjectTeacherId: the result is Form 1
        // Biology, Form 1 English, Form 2 Maths.
        var assignments = registrations
            .Where(r => r.SubjectTeacherId.HasValue)
            .OrderBy(r => r.ClassName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.SubjectTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var lines = new List<StaffSubjectLine>(assignments.Count);
        string? previousClass = null;
        // The sorted classes Form 1, Form 1, Form 2 give StartsClass values true, false, true. The
        // comparison ignores case like the sort, so "form 1" and "Form 1" count as one class. A
        // null ClassName on the first line equals the initial null and is not marked.
        foreach (var assignment in assignments)
        {
            // Marks the first line of each class, so the section can print the class heading there.
            var startsClass = !string.Equals(assignment.ClassName, previousClass, StringComparison.CurrentCultureIgnoreCase);
            previousClass = assignment.ClassName;

            lines.Add(new StaffSubjectLine
            {
                ClassName = assignment.ClassName,
                ClassCode = assignment.ClassCode,
                SubjectCode = assignment.SubjectCode,
                SubjectTitle = assignment.SubjectTitle,
                Coefficient = assignment.Coefficient,
                StartsClass = startsClass,
            });
        }

        // A missing employment type becomes 0.
        var employmentTypeId = employee.EmploymentTypeId.GetValueOrDefault();

        // Null text fields become empty strings. The photo is attached only when the path is
        // non-blank and the file exists when the document is built.
        return new StaffDetailsDocument
        {
            EmployeeName = employee.FullName,
            Gender = employee.Gender ?? string.Empty,
            DepartmentName = employee.DepartmentName ?? string.Empty,
            EmploymentTypeId = (int)employmentTypeId,
            Grade = GradeLabel.Describe(employee.GradeId, employee.GradeCode, employee.GradeName),
            DateRecruited = ClassListReports.ParseDate(employee.DateOfRecruitment),
            Telephone = employee.Telephone ?? string.Empty,
            Email = employee.Email ?? string.Empty,
            Photo = !string.IsNullOrWhiteSpace(photoPath) && File.Exists(photoPath)
                ? ReportImage.FromFile(photoPath)
                : null,
            Subjects = lines,
        };
    }

    /// <summary>
    /// Opens the staff member details list for every member of the branch, in the active year, in
    /// the engine's viewer.
    /// </summary>
    public static async Task<int> PreviewAllAsync(IServiceProvider services, Func<long, string?> photoPathOf)
    {
        var school = services.GetRequiredService<ISchoolContext>();
        var schoolId = school.CurrentSchoolId;
        var yearId = school.CurrentAcademicYearId;

        // The name sort here sets the order of documents in the viewer.
        var employees = (await services.GetRequiredService<IEmployeeRepository>().GetEmployeesWithUserAsync(
                schoolId, yearId))
            .OrderBy(e => e.FullName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Returns before the design is resolved, so an empty branch opens no viewer and raises no
        // design error.
        if (employees.Count == 0)
            return 0;

        // Resolved once for the whole run.
        var runner = services.GetRequiredService<IReportRunner>();
        // A missing design stops the whole run before any registrations are read.
        var context = await runner.PrepareAsync(ReportTypeCode)
            ?? throw new InvalidOperationException(
                "The staff details design chosen in Settings is not available. Choose a design again in "
              + "Settings > Report designs.");

        var repository = services.GetRequiredService<ISubjectTeacherRepository>();
        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Report_Title_StaffDetails", "Staff details");

        // Every employee adds exactly one document, so the list is sized to the employee count.
        var documents = new List<object>(employees.Count);
        foreach (var employee in employees)
        {
            IEnumerable<SubjectRegistrationForTeacherDto> registrations;
            try
            {
                // One read per employee, awaited in turn. A failure affects only that member.
                registrations = await repository.GetRegistrationsWithAssignmentAsync(schoolId, employee.EmployeeId);
            }
            catch (Exception)
            {
                // A failed read is not a reason to leave that member out — the member prints with
                // no subjects.
                registrations = Array.Empty<SubjectRegistrationForTeacherDto>();
            }

            // photoPathOf may return null or a missing path, and either gives a document without a
            // photo.
            var document = Document(employee, registrations, photoPathOf(employee.EmployeeId));
            document.School = context.School;
            document.Title = title;
            document.AcademicYear = school.CurrentAcademicYearName ?? string.Empty;
            documents.Add(document);
        }

        // With 12 members the viewer title reads "Staff details (12)". The batch file name carries
        // the local time to the minute, and each document exports under its department and
        // employee name.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            Title = $"{title} ({documents.Count})",
            FileName = $"StaffDetails_{DateTimeOffset.Now:yyyyMMdd_HHmm}",
            TitleOf = document => document is StaffDetailsDocument details
                ? details.EmployeeName
                : null,
            // Each member exports under their department and name.
            FileNameOf = document => document is StaffDetailsDocument details
                ? ExportFileNames.Compose(details.DepartmentName, details.EmployeeName)
                : null,
        });

        // This always equals the number of employees loaded, because every member is kept,
        // including those whose read failed.
        return documents.Count;
    }

    /// <summary>
    /// Opens the staff member details list for one member, in the engine's viewer.
    /// </summary>
    public static async Task<bool> PreviewOneAsync(IServiceProvider services, long employeeId, string? photoPath)
    {
        var school = services.GetRequiredService<ISchoolContext>();
        var schoolId = school.CurrentSchoolId;
        var yearId = school.CurrentAcademicYearId;

        // Loads the whole staff list for the school and year and then picks one, so an employee
        // outside the current year is not found. In that case the method returns false before a
        // design is resolved.
        var employee = (await services.GetRequiredService<IEmployeeRepository>().GetEmployeesWithUserAsync(schoolId, yearId))
            .FirstOrDefault(e => e.EmployeeId == employeeId);
        if (employee is null)
            return false;

        // The design is checked before the subject read, so a missing design throws without
        // touching the registrations.
        var runner = services.GetRequiredService<IReportRunner>();

        // Resolved before reading the member's subjects.
        var context = await runner.PrepareAsync(ReportTypeCode)
            ?? throw new InvalidOperationException(
                "The staff details design chosen in Settings is not available. Choose a design again in "
              + "Settings > Report designs.");

        IEnumerable<SubjectRegistrationForTeacherDto> registrations;
        try
        {
            registrations = await services.GetRequiredService<ISubjectTeacherRepository>()
                .GetRegistrationsWithAssignmentAsync(schoolId, employeeId);
        }
        catch (Exception)
        {
            // As in PreviewAllAsync, a failed read still prints the member, with no subjects.
            registrations = Array.Empty<SubjectRegistrationForTeacherDto>();
        }

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Report_Title_StaffDetails", "Staff details");

        var document = Document(employee, registrations, photoPath);
        document.School = context.School;
        document.Title = title;
        document.AcademicYear = school.CurrentAcademicYearName ?? string.Empty;
        // The single-member file name uses only the date, and ExportFileNames.Clean is applied to
        // it because it contains the employee's name.
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = $"{title} – {employee.FullName}",
            FileName = ExportFileNames.Clean($"StaffDetails_{employee.FullName}_{DateTimeOffset.Now:yyyyMMdd}", 96),
            TitleOf = d => d is StaffDetailsDocument details
                ? details.EmployeeName
                : null,
            FileNameOf = d => d is StaffDetailsDocument details
                ? ExportFileNames.Compose(details.DepartmentName, details.EmployeeName)
                : null,
        });

        // True means a document was built and handed to Preview.
        return true;
    }

    /// <summary>
    /// Opens sample staff details documents over the supplied template, for the design picker,
    /// with photographs taken from Assets/AppImages.
    /// </summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();

        // A template that yields no context throws an error naming the path.
        var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // Sample photos are resolved under the application's base directory.
        var photoFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Three samples are built, and only School is set on each. Title and AcademicYear keep
        // whatever ListSamples.StaffDetails gave them.
        var documents = ListSamples.StaffDetails(3, photoFolder)
            .Select(d =>
            {
                d.School = context.School;
                return (object)d;
            })
            .ToList();

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Settings_ReportDesigns_Preview", "Preview");

        // TemplatePathOverride passes the supplied template on to the run, and the file name is
        // built from the design's display name.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TemplatePathOverride = templatePath,
            Title = $"{title} – {designName}",
            FileName = "Sample_" + designName,
            TitleOf = document => document is StaffDetailsDocument details
                ? details.EmployeeName
                : null,
            FileNameOf = document => document is StaffDetailsDocument details
                ? ExportFileNames.Compose(details.DepartmentName, details.EmployeeName)
                : null,
        });
    }
}
