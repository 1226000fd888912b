/*
 * Turns loaded marks, exam registrations, teacher assignments and enrolments into marksheet and
 * Form B documents, then hands them to the report runner for preview. ClassSheetsAsync builds one
 * MarksheetSource per subject that has enrolled exams, and TeacherSheetsAsync reuses it class by
 * class for one employee. Each preview method first drops empty input, then calls PrepareAsync and
 * throws when it returns null. It then builds one document per sheet or student, looking up
 * teachers or enrolments for each. Last, it passes the documents to Preview with run-level and
 * per-document titles and file names. PreviewSampleAsync skips the data loading and feeds
 * fabricated content to an explicitly chosen template file.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Helpers that turn student mark results into report documents and hand them to
/// the viewer: subject marksheets and the Form B course registration record.
/// </summary>
public static class StudentMarkReports
{
    /// <summary>
    /// Each code serves both as the key given to PrepareAsync and, for marksheets, as the suffix of
    /// the localized title key.
    /// </summary>
    public const string MarksheetReportTypeCode = "Marksheet";
    public const string FormBReportTypeCode = "StudentFormB";

    /// <summary>One subject's marksheet document.</summary>
    public static MarksheetDocument Marksheet(
        IEnumerable<MarksheetExamSource> exams,
        IEnumerable<MarksheetStudentSource> students,
        string className,
        string subjectCode,
        string subjectTitle,
        double coefficient,
        double totalMark,
        string teachers,
        string teacherPhones,
        string academicYear)
    {
        // The exams are materialised once because they are read twice: once for the column list
        // and once per student. This keeps every student's marks in the same order as the columns.
        var examList = exams.ToList();
        // A non-positive total falls back to 20, so a totalMark of 0 gives a sheet out of 20.
        // Students are ordered by name, ignoring case, using the current culture. An exam with no
        // entry in a student's MarksByExam still gets a cell, built from a null mark and that
        // exam's total.
        return new MarksheetDocument
        {
            AcademicYear = academicYear,
            ClassName = className,
            SubjectCode = subjectCode,
            SubjectTitle = subjectTitle,
            Coefficient = coefficient,
            TotalMark = totalMark > 0 ? totalMark : 20,
            Teachers = teachers,
            TeacherPhones = teacherPhones,
            Exams = examList.Select(e => new MarksheetExam
            {
                Code = e.Code,
                Name = e.Name,
                Total = e.Total
            }).ToList(),
            Students = students
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(s => new MarksheetStudent
                {
                    Name = s.Name,
                    Marks = examList.Select(e =>
                        MarksheetMark.Of(s.MarksByExam.TryGetValue(e.ExamId, out var mark) ? mark : null, e.Total)).ToList()
                }).ToList()
        }.Summarise();
    }

    /// <summary>
    /// Every one of a class's active subject sheets (ZALSAREN-99) — one grid per subject,
    /// its registered exams as columns, ordered by subject code.
    /// </summary>
    public static async Task<List<MarksheetSource>> ClassSheetsAsync(
        System.IServiceProvider services, long classId)
    {
        // All of the class's subject registrations are loaded, then only the active ones are kept
        // and sorted by code (ordinal, ignoring case) before the overload builds the sheets.
        var school = services.GetRequiredService<ISchoolContext>();
        var subjects = await services.GetRequiredService<ISubjectRegistrationRepository>()
            .GetByClassDetailAsync(school.CurrentSchoolId, classId);
        return await ClassSheetsAsync(services, classId,
            [.. subjects.Where(s => s.IsActive).OrderBy(s => s.SubjectCode, StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>
    /// The sheets for the given subjects only (ZALSAREN-107/108).
    /// </summary>
    public static async Task<List<MarksheetSource>> ClassSheetsAsync(
        System.IServiceProvider services,
        long classId,
        IReadOnlyList<SubjectRegistrationDetailDto> subjects)
    {
        var school = services.GetRequiredService<ISchoolContext>();
        var enrolments = services.GetRequiredService<ICourseEnrollmentRepository>();
        var schoolId = school.CurrentSchoolId;
        var yearId = school.CurrentAcademicYearId;

        // The class's registered exams set the column order for every subject. Items with no
        // ExamId never become columns.
        var registered = await services.GetRequiredService<IExamRegistrationRepository>()
            .GetExamPickerItemsAsync(schoolId, classId);
        // The year's examinations are keyed by Id to supply each column's code and declared total.
        // ToDictionary throws if the repository returns the same Id twice.
        var examTotals = (await services.GetRequiredService<IExaminationRepository>()
                .GetExaminationsByYearAsync(schoolId, yearId))
            .ToDictionary(e => e.Id);

        var sheets = new List<MarksheetSource>(subjects.Count);
        foreach (var subject in subjects)
        {
            // This runs one enrolment query per subject. A column survives only if the exam is
            // both registered for the class and enrolled for this subject, and registered order is
            // kept.
            var enrolled = await enrolments.GetEnrolledExamIdsAsync(
                schoolId, yearId, classId, subject.SubjectId);
            var examIds = registered.Where(i => i.ExamId.HasValue && enrolled.Contains(i.ExamId.Value))
                .Select(i => i.ExamId!.Value).ToList();
            // A subject with no such exam produces no sheet, so the returned list can be shorter
            // than the subjects passed in.
            if (examIds.Count == 0) continue;

            // Mark rows are fetched only for the surviving exam ids.
            var rows = await enrolments.GetMarkEntryRowsAsync(
                schoolId, yearId, classId, subject.SubjectId, examIds);

            // Each row's per-exam totals are collected so MarkCalculator.TotalMarkedOutOf can work
            // out the total for each column from the entered rows and the exam's declared total.
            var totals = rows.Select(r => r.TotalMarksByExamId).ToList();
            // This repeats the same filter as examIds, so the columns line up with the exams whose
            // rows were fetched.
            var exams = registered
                .Where(i => i.ExamId.HasValue && enrolled.Contains(i.ExamId.Value))
                .Select(i =>
                {
                    // When the exam is missing from the year's list, e stays null. The column then
                    // gets an empty code and a null declared total.
                    examTotals.TryGetValue(i.ExamId!.Value, out var e);
                    return new MarksheetExamSource(
                        i.ExamId!.Value,
                        e?.ExamCode ?? string.Empty,
                        i.DisplayName,
                        MarkCalculator.TotalMarkedOutOf(totals, i.ExamId!.Value,
                            e?.ExamTotal is { } t ? t : null));
                })
                .ToList();

            // The sheet's overall total is taken from its first exam column.
            var exam = exams.Count > 0 ? exams[0].Total : MarkCalculator.TotalOrDefault(subject.TotalMark);
            // Each student gets a mark dictionary keyed by every column's exam id. A mark absent
            // from the row becomes null, so every column has a cell.
            var students = rows.Select(r => new MarksheetStudentSource(
                    r.StudentName,
                    exams.ToDictionary(e => e.ExamId,
                        e => r.MarksByExamId.TryGetValue(e.ExamId, out var mark) ? mark : null)))
                .ToList();

            // The registration's coefficient is converted to double for the sheet.
            sheets.Add(new MarksheetSource(subject.Id, subject.SubjectCode, subject.SubjectTitle,
                (double)subject.Coefficient, exam, exams, students));
        }

        return sheets;
    }

    /// <summary>Preview one subject. ZALSAREN-99.</summary>
    public static Task PreviewMarksheetAsync(
        System.IServiceProvider services, long subjectRegistrationId, string className,
        string classCode, string subjectCode, string subjectTitle,
        double coefficient, double totalMark,
        IReadOnlyList<MarksheetExamSource> exams, IReadOnlyList<MarksheetStudentSource> students)
        => PreviewMarksheetsAsync(services, className, classCode,
            [new MarksheetSource(subjectRegistrationId, subjectCode, subjectTitle,
                coefficient, totalMark, exams, students)]);

    /// <summary>
    /// Preview and print the subject sheets — one marksheet document per subject (ZALSAREN-99).
    /// </summary>
    public static async Task PreviewMarksheetsAsync(
        System.IServiceProvider services, string className, string classCode, IReadOnlyList<MarksheetSource> sheets)
    {
        // When no sheet has both exams and students, the method returns before any design is
        // prepared, so nothing opens.
        var printable = Printable(sheets);
        if (printable.Count == 0) return;

        var runner = services.GetRequiredService<IReportRunner>();
        // A null context means the configured design cannot be used, so the error message sends
        // the user back to Settings.
        var context = await runner.PrepareAsync(MarksheetReportTypeCode)
                      ?? throw new InvalidOperationException("The marksheet design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

        var school = services.GetRequiredService<ISchoolContext>();
        var localization = services.GetRequiredService<ILocalizationService>();
        // The title key is built from the report type code, and the code itself is passed as the
        // second argument.
        var title = localization.Translate($"Report_Title_{MarksheetReportTypeCode}", MarksheetReportTypeCode);
        var year = school.CurrentAcademicYearName ?? string.Empty;

        var documents = new List<object>(printable.Count);
        foreach (var sheet in printable)
        {
            // Teachers are looked up once per sheet by its registration id. A failed lookup leaves
            // the teacher and phone text empty rather than stopping the run.
            var (teachers, phones) = await TeachersAsync(services, school.CurrentSchoolId, sheet.SubjectRegistrationId);
            var document = Marksheet(sheet.Exams, sheet.Students, className,
                sheet.SubjectCode, sheet.SubjectTitle, sheet.Coefficient, sheet.TotalMark,
                teachers, phones, year);
            // The school identity block and title are filled in after Marksheet builds the
            // document, because Marksheet does not take them.
            document.School = context.School;
            document.Title = title;
            documents.Add(document);
        }

        // The class code keeps only letters and digits for the file name, so "F1-A" becomes "F1A".
        // An empty code becomes "Class".
        var safeClass = string.IsNullOrEmpty(classCode) ? "Class" : new string(classCode.Where(char.IsLetterOrDigit).ToArray());
        // A single sheet names the run and file after its subject. Several sheets use a count in
        // the title and a date-stamped plural file name.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TitleOf = static d => (d as MarksheetDocument)?.SubjectTitle,
            FileNameOf = static d => d is MarksheetDocument m
                ? ExportFileNames.Compose(m.ClassName, m.SubjectCode, m.SubjectTitle) : null,
            Title = printable.Count == 1
                ? $"{title} – {className} – {printable[0].SubjectTitle}"
                : $"{title} – {className} ({printable.Count})",
            FileName = printable.Count == 1
                ? $"Marksheet_{safeClass}_{printable[0].SubjectCode}_{DateTime.Now:yyyyMMdd}"
                : $"Marksheets_{safeClass}_{DateTime.Now:yyyyMMdd}"
        });
    }

    /// <summary>
    /// One sheet alongside the class that carries it (ZALSAREN-108).
    /// </summary>
    public sealed record TeacherSheet(string ClassName, string ClassCode, MarksheetSource Sheet);

    /// <summary>
    /// Every sheet an employee teaches this year, across all their classes
    /// (ZALSAREN-108) — the active subjects they're assigned to in each class.
    /// </summary>
    public static async Task<List<TeacherSheet>> TeacherSheetsAsync(
        System.IServiceProvider services, long employeeId)
    {
        var school = services.GetRequiredService<ISchoolContext>();
        var schoolId = school.CurrentSchoolId;
        var yearId = school.CurrentAcademicYearId;

        // Assignments for this employee in the current year can list several subjects in the same
        // class.
        var assignments = await services.GetRequiredService<ISubjectTeacherRepository>()
            .GetAssignmentsForEmployeeAsync(schoolId, yearId, employeeId);
        var registrations = services.GetRequiredService<ISubjectRegistrationRepository>();

        var result = new List<TeacherSheet>();
        // Grouping on the class id, name and code together yields one pass per class, ordered by
        // class code.
        var byClass = assignments
            .GroupBy(a => (a.ClassId, a.ClassName, a.ClassCode))
            .OrderBy(g => g.Key.ClassCode, StringComparer.OrdinalIgnoreCase);

        foreach (var group in byClass)
        {
            // Registrations are loaded per class. Only the active ones matching an assigned
            // subject are kept, sorted by subject code.
            var registered = await registrations.GetByClassDetailAsync(schoolId, group.Key.ClassId);
            var taught = registered
                .Where(r => r.IsActive && group.Any(a => a.SubjectId == r.SubjectId))
                .OrderBy(r => r.SubjectCode, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A class where none of the employee's subjects is an active registration is skipped.
            if (taught.Count == 0) continue;

            // ClassSheetsAsync can still drop subjects that have no enrolled exams, so a class may
            // add fewer sheets than taught subjects.
            foreach (var sheet in await ClassSheetsAsync(services, group.Key.ClassId, taught))
                result.Add(new TeacherSheet(group.Key.ClassName, group.Key.ClassCode, sheet));
        }

        return result;
    }

    /// <summary>
    /// Preview and print a teacher's sheets across every class they take, one
    /// document per sheet, in a single run (ZALSAREN-108).
    /// </summary>
    public static async Task PreviewTeacherMarksheetsAsync(
        System.IServiceProvider services, string teacherName, IReadOnlyList<TeacherSheet> sheets)
    {
        // This applies the same filter as Printable, but to the sheet nested in each TeacherSheet.
        var printable = sheets.Where(t => t.Sheet.Exams.Count > 0 && t.Sheet.Students.Count > 0).ToList();
        if (printable.Count == 0) return;

        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(MarksheetReportTypeCode)
                      ?? throw new InvalidOperationException("The marksheet design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

        var school = services.GetRequiredService<ISchoolContext>();
        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate($"Report_Title_{MarksheetReportTypeCode}", MarksheetReportTypeCode);
        var year = school.CurrentAcademicYearName ?? string.Empty;

        var documents = new List<object>(printable.Count);
        foreach (var item in printable)
        {
            var sheet = item.Sheet;
            // This is one teacher lookup per sheet, so the printed names list every teacher of the
            // subject, not just this employee.
            var (teachers, phones) = await TeachersAsync(services, school.CurrentSchoolId, sheet.SubjectRegistrationId);
            var document = Marksheet(sheet.Exams, sheet.Students, item.ClassName,
                sheet.SubjectCode, sheet.SubjectTitle, sheet.Coefficient, sheet.TotalMark,
                teachers, phones, year);
            document.School = context.School;
            document.Title = title;
            documents.Add(document);
        }

        // The sheets span several classes, so each document's title carries both class and
        // subject. The run's file name embeds the free-text teacher name and is passed through
        // ExportFileNames.Clean.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TitleOf = static d => (d as MarksheetDocument) is { } m ? m.ClassName + " – " + m.SubjectTitle : null,
            FileNameOf = static d => d is MarksheetDocument m
                ? ExportFileNames.Compose(m.ClassName, m.SubjectCode, m.SubjectTitle) : null,
            Title = $"{title} – {teacherName} ({printable.Count})",
            FileName = ExportFileNames.Clean($"Marksheets_{teacherName}_{DateTime.Now:yyyyMMdd}", 96)
        });
    }

    /// <summary>The sheets worth printing: those with both exams and students (ZALSAREN-100).</summary>
    internal static List<MarksheetSource> Printable(IReadOnlyList<MarksheetSource> sheets)
        => sheets.Where(s => s.Exams.Count > 0 && s.Students.Count > 0).ToList();

    /// <summary>
    /// The subject's teachers — main first — with their distinct phones (ZALSAREN-95).
    /// Best effort: a lookup failure yields empty text.
    /// </summary>
    private static async Task<(string Teachers, string Phones)> TeachersAsync(
        System.IServiceProvider services, long schoolId, long subjectRegistrationId)
    {
        // Anything thrown, including a failure to resolve the repository, is caught here and
        // returns two empty strings.
        try
        {
            var assigned = await services.GetRequiredService<ISubjectTeacherRepository>()
                .GetByRegistrationIdAsync(schoolId, subjectRegistrationId);
            // OrderByDescending on the boolean puts main teachers first and keeps the repository's
            // order among the rest. Blank names are dropped before joining with commas.
            var teachers = string.Join(", ", assigned.OrderByDescending(t => t.IsMainTeacher)
                .Select(t => t.FullName).Where(n => !string.IsNullOrWhiteSpace(n)));
            // Phones are trimmed before duplicates are removed, so "677 " and "677" print once.
            // Empty values are skipped, and the order follows the repository, not the main-teacher
            // ordering.
            var phones = string.Join(" / ", assigned.Select(t => t.Telephone?.Trim())
                .Where(p => !string.IsNullOrEmpty(p)).Distinct());
            return (teachers, phones);
        }
        catch (Exception)
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// A student's enrolments grouped into the folder's session blocks, each course's
    /// coefficient and teacher carried along — the rows the Form B folder prints.
    /// </summary>
    public static List<FormBSession> Sessions(IEnumerable<CourseEnrollmentDetailDto> enrolments)
    {
        // Sessions are grouped on both id and name and ordered by id. Within a session, several
        // enrolments for one subject collapse to the first row. So two rows for the same subject
        // with different teachers keep only the first teacher. Courses are then sorted by title in
        // the current culture, ignoring case.
        return enrolments
            .GroupBy(e => (e.SessionId, e.SessionName))
            .OrderBy(g => g.Key.SessionId)
            .Select(g => new FormBSession
            {
                SessionName = g.Key.SessionName,
                Courses = g.GroupBy(e => e.SubjectId)
                    .Select(s => s.First())
                    .OrderBy(e => e.SubjectTitle, StringComparer.CurrentCultureIgnoreCase)
                    .Select(e => new FormBCourse
                    {
                        SubjectCode = e.SubjectCode,
                        SubjectTitle = e.SubjectTitle,
                        Coefficient = e.Coefficient,
                        TeacherName = e.TeacherName
                    }).ToList()
            }).ToList();
    }

    /// <summary>
    /// Preview and print the given students' Form B. Each student's enrolments are
    /// loaded here. ZALSAREN-102.
    /// </summary>
    public static async Task PreviewFormBAsync(System.IServiceProvider services,
        IReadOnlyCollection<FormBStudentSource> students)
    {
        // An empty selection returns before any design is prepared.
        if (students.Count == 0) return;

        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(FormBReportTypeCode)
                      ?? throw new InvalidOperationException(
                          "The Form B design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

        var school = services.GetRequiredService<ISchoolContext>();
        var enrolmentRepository = services.GetRequiredService<ICourseEnrollmentRepository>();
        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Report_FormB_Title", "Student Form B — course registration record");

        var documents = new List<object>();
        // Documents follow name order, and each student costs one enrolment query for their own
        // class in the current year.
        foreach (var student in students.OrderBy(s => s.FullName, StringComparer.CurrentCultureIgnoreCase))
        {
            var enrolments = await enrolmentRepository.GetEnrolledDetailAsync(
                school.CurrentSchoolId, school.CurrentAcademicYearId, student.ClassId, student.StudentId);
            documents.Add(new StudentFormBDocument
            {
                School = context.School,
                Title = title,
                AcademicYear = school.CurrentAcademicYearName ?? string.Empty,
                StudentName = student.FullName,
                StudentCode = student.StudentCode,
                ClassName = student.ClassName,
                OptionName = student.OptionName ?? string.Empty,
                Sessions = Sessions(enrolments)
            });
        }

        // The first student from the unsorted collection is only used when there is exactly one,
        // so the sort above does not affect it.
        var first = students.First();
        // With several students the file name carries the date and the time to the minute. A
        // single student's file name uses their code.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TitleOf = static d => (d as StudentFormBDocument)?.StudentName,
            FileNameOf = static d => d is StudentFormBDocument f
                ? ExportFileNames.Compose(f.ClassName, f.StudentCode, f.StudentName) : null,
            Title = students.Count == 1 ? title + " – " + first.FullName : $"{title} ({students.Count})",
            FileName = students.Count == 1 ? "FormB_" + first.StudentCode : $"FormB_{DateTime.Now:yyyyMMdd_HHmm}"
        });
    }

    /// <summary>
    /// Preview a template with fabricated content (ZALSAREN-87), using the
    /// given template file rather than the design chosen in Settings.
    /// </summary>
    public static async Task PreviewSampleAsync(
        System.IServiceProvider services, string reportTypeCode, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // The explicit template path is passed to PrepareAsync. A null context here means the file
        // is not a usable design.
        var context = await runner.PrepareAsync(reportTypeCode, templatePath)
                      ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // The physical images folder under the application directory (ZALSAREN-87).
        var logoDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");

        // Any report type code other than Form B gets the marksheet sample, built with one entry
        // and the application's image folder.
        object sample = reportTypeCode == FormBReportTypeCode
            ? MarkReportSamples.FormB(1, logoDirectory).First()
            : MarkReportSamples.Marksheet(1, logoDirectory).First();

        // The shared school identity block from the prepared context (ZALSAREN-91).
        switch (sample)
        {
            // The samples receive the real school block from the prepared context, so the preview
            // shows the school's own identity.
            case StudentFormBDocument formB: formB.School = context.School; break;
            case MarksheetDocument marksheet: marksheet.School = context.School; break;
        }

        var localization = services.GetRequiredService<ILocalizationService>();
        var previewTitle = localization.Translate("Settings_ReportDesigns_Preview", "Preview");

        // The same template path is also passed to the run, so the sample renders with the chosen
        // file rather than the design set in Settings.
        runner.Preview(context, new ReportRun
        {
            Documents = [sample],
            TemplatePathOverride = templatePath,
            Title = previewTitle + " – " + designName,
            FileName = "Sample_" + designName
        });
    }
}
