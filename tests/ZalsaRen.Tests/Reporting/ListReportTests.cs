/*
 * Report jobs: the class, staff and user lists and the credential slips, through their
 * *Reports facades on the school's own designs, exported to PDF as the viewer does.
 */
using Xunit;
using ZalsaRen.Tests.Support;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Reporting.Hosting;

namespace ZalsaRen.Tests.Reporting;

/// <summary>
/// Checks the list reports by passing hand-built rows to each facade and reading the PDF text that
/// comes out: the order of students, the subject teachers, department staff, what an employee
/// teaches, and credential lists and slips. Each test builds its own ReportApp and disposes it at
/// the end. The staff-details test adds the seeded maths teacher (employee 201, Tom Teacher) so
/// there is an employee to print.
/// </summary>
public class ListReportTests
{
    [Fact]
    public async Task ClassLists_PrintStudentsByName_AndSubjectsWithTheirTeachers()
    {
        using var app = new ReportApp();

        // Bob is passed before Alice, so the order check below shows that the report sorts
        // students by name instead of keeping the input order.
        await ClassListReports.PreviewStudentsAsync(app.Services,
            [new ClassStudentGroup { ClassName = "Form 1", Students = [new() { FullName = "Bob Bello", Gender = "Male" }, new() { FullName = "Alice Abena", Gender = "Female" }] }]);
        var text = (await app.Pdf()).Text;
        Assert.True(text.IndexOf("Alice Abena", StringComparison.Ordinal) < text.IndexOf("Bob Bello", StringComparison.Ordinal));

        // The subject list is exported straight to a file under the school's folder rather than
        // previewed. The call returns the page count, so the text is read back from that file with
        // PdfText.
        var path = Path.Combine(app.School.Folder, "out", "subjects.pdf");
        var pages = await ClassListReports.ExportSubjectsAsync(app.Services,
            [new ClassSubjectGroup { ClassName = "Form 1", Subjects = [new() { SubjectCode = "MATH", SubjectName = "Mathematics", Coefficient = 4, TeacherName = "Tom Teacher" }] }], path);
        Assert.Equal(1, pages);
        text = ReportApp.PdfText(path);
        Assert.Contains("Mathematics", text);
        Assert.Contains("Tom Teacher", text);
    }

    [Fact]
    public async Task StaffList_PrintsEachDepartmentWithItsStaff()
    {
        using var app = new ReportApp();

        // Passing one department that has one staff member is expected to make the preview report
        // true.
        Assert.True(await StaffListReports.PreviewAsync(app.Services,
            [new StaffDepartmentGroup { DepartmentName = "Science", Staff = [new StaffLine { FullName = "Grace Tabi", Gender = "Female" }] }]));

        var (pages, text) = await app.Pdf();
        Assert.Equal(1, pages);
        // TEST SCHOOL is the seeded school's name, 'Test School', in upper case, so the report
        // header comes from the school record and not from the rows passed in.
        Assert.Contains("TEST SCHOOL", text);
        Assert.Contains("Science", text);
        Assert.Contains("Grace Tabi", text);
    }

    [Fact]
    public async Task StaffDetails_PrintTheEmployeeAndWhatTheyTeach()
    {
        using var app = new ReportApp().WithTeacher();

        // 201 is the seeded teacher's employee id. PreviewAllAsync returns 1 because that teacher
        // is the only employee, and its lambda gives null for each one.
        Assert.True(await StaffDetailsReports.PreviewOneAsync(app.Services, 201, null));
        Assert.Equal(1, await StaffDetailsReports.PreviewAllAsync(app.Services, _ => null));

        var text = (await app.Pdf()).Text;
        Assert.Contains("Tom Teacher", text);
        Assert.Contains("Form 1", text);
        Assert.Contains("Mathematics", text);
        // An unknown employee id, 999, gives false. This is checked last, so the text read above
        // still comes from the previews that succeeded.
        Assert.False(await StaffDetailsReports.PreviewOneAsync(app.Services, 999, null));
    }

    [Fact]
    public async Task Credentials_ListTheTemporaryPasswords_AndCutOneSlipPerPerson()
    {
        using var app = new ReportApp();

        // Only Tom's line is passed in, yet the text must also contain Ada Admin, the
        // administrator LocalSchool signs in. The report therefore prints a name that is not in
        // its input rows.
        await UserCredentialListReports.PreviewAsync(app.Services, [new UserCredentialLine { FullName = "Tom Teacher", UserName = "teach", RoleNames = "Teacher", TempPassword = "Tmp#4821" }]);
        var text = (await app.Pdf()).Text;
        Assert.Contains("teach", text);
        Assert.Contains("Tmp#4821", text);
        Assert.Contains("Ada Admin", text);

        await CredentialSlipReports.PreviewAsync(app.Services,
            [new CredentialSlipSource("Tom Teacher", "teach", "Teacher", "Tmp#4821"), new CredentialSlipSource("Ann Bursar", "ann", "Bursar", "Tmp#9034")]);
        // Two sources give two documents in the second preview run, one slip per person.
        Assert.Equal(2, app.Previews[1].Run.Documents.Count);
        text = (await app.Pdf()).Text;
        Assert.Contains("Ann Bursar", text);
        Assert.Contains("Tmp#9034", text);
    }
}
