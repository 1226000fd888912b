/*
 * Library jobs: a school data package exported and restored at the next start,
 * a subject structure copied to another school, students and staff imported from the Excel
 * templates the program writes, subjects from the built-in catalogue, and a mark sheet's round trip.
 */
using ClosedXML.Excel;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.DataTransfer;
using ZalsaRen.Library.Services.EmployeeImport;
using ZalsaRen.Library.Services.MarkSheets;
using ZalsaRen.Library.Services.Photos;
using ZalsaRen.Library.Services.StudentImport;
using ZalsaRen.Library.Services.SubjectImport;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Round-trips school data through the program's export and import paths on a seeded LocalSchool.
/// The paths covered are subject structures between schools, Excel templates for students, staff
/// and marks, a passphrase-protected data package and the subject catalogue. Each workbook the
/// service writes is reopened with ClosedXML, its example rows are cleared, values are typed in,
/// and the result is read back through the same service before importing. Assertions check both the
/// counts returned and the stored rows through SQL. The package test depends on order: stage the
/// import, clear the SQLite pools, then apply it.
/// </summary>
public class TransferTests
{
    [Fact]
    public async Task SubjectStructure_IsCopiedToAnotherSchool_AndReusedOnASecondImport()
    {
        using var db = new LocalSchool().WithClass();
        // A second school is the target of the copy.
        db.Execute("INSERT INTO schools (Id, SchoolCode, SchoolName, IsActive) VALUES (2, 'TWO', 'Second School', 1)");
        var service = db.Create<SubjectStructureService>();
        var structure = await service.ExportAsync(1);

        // The class filter "f1" in lower case still selects class F1. The first import creates one
        // department, option and class, and two subjects with their registrations.
        var first = await service.ImportAsync(2, structure, new HashSet<string> { "f1" });
        // Importing again creates nothing and reuses the two registrations.
        var again = await service.ImportAsync(2, structure, new HashSet<string> { "F1" });

        Assert.Equal((1, 1, 1, 2, 2), (first.DepartmentsCreated, first.OptionsCreated, first.ClassesCreated, first.SubjectsCreated, first.RegistrationsCreated));
        Assert.Equal(0, again.TotalCreated);
        Assert.Equal(2, again.RegistrationsReused);
        Assert.Equal(new[] { "F1" }, db.Query<string>("SELECT ClassCode FROM classes WHERE SchoolId = 2"));
        // The copied registrations keep their coefficients, which add up to 6.
        Assert.Equal(6, db.Scalar<long>("SELECT SUM(Coefficient) FROM subjectregistration WHERE SchoolId = 2"));
    }

    [Fact]
    public async Task StudentTemplate_IsFilledIn_ReadBack_AndImportedWithNewCodes()
    {
        using var db = new LocalSchool().WithClass();
        var import = db.Create<StudentImportService>();
        var file = new MemoryStream();
        import.WriteTemplate(file, await import.GetActiveClassesAsync(1), "2026/2027", "TST01", Language.English);
        using (var workbook = new XLWorkbook(new MemoryStream(file.ToArray())))
        {
            var sheet = workbook.Worksheet("F1");
            sheet.Range(7, 1, 8, 7).Clear(XLClearOptions.Contents); // the two example rows, typed over
            sheet.Cell(7, 1).Value = "Carla";
            sheet.Cell(7, 2).Value = "Chi";
            sheet.Cell(7, 3).Value = "Female";
            sheet.Cell(7, 4).Value = new DateTime(2012, 3, 4);
            file = new MemoryStream();
            workbook.SaveAs(file);
        }

        // The class code read back from the sheet ties the rows to class F1.
        var read = import.ReadWorkbook(new MemoryStream(file.ToArray())).Single(s => s.ClassCode == "F1");
        var row = Assert.Single(read.Students);
        Assert.Equal(("Carla", "Female", new DateTime(2012, 3, 4)), (row.FirstName, row.Gender, row.DateOfBirth!.Value));
        // Only the fields read from the row are passed on; the import assigns the student code.
        var students = new List<Student> { new() { FirstName = row.FirstName, LastName = row.LastName, Gender = row.Gender, DateOfBirth = row.DateOfBirth } };
        Assert.Equal(1, (await import.ImportAsync(1, 3, Seeded.Form1, students)).ImportedCount);
        // The new student code begins with the school code TST01.
        Assert.Equal("TST012601B", db.Scalar<string>("SELECT s.StudentCode FROM students s JOIN studentregistration r ON r.StudentId = s.Id WHERE s.FirstName = 'Carla' AND r.ClassId = 31"));
    }

    [Fact]
    public async Task StaffTemplate_IsReadBack_AndImportedAsTeachersWithSixDigitPasswords()
    {
        using var db = new LocalSchool().WithClass();
        var import = db.Create<EmployeeImportService>();
        var path = Path.Combine(db.Folder, "staff.xlsx");
        import.WriteTemplate(path, await import.GetActiveDepartmentsAsync(1), "2026/2027", "TST01", Language.English);
        using (var workbook = new XLWorkbook(path))
        {
            var sheet = workbook.Worksheet("Employees");
            sheet.Range(5, 1, 6, 7).Clear(XLClearOptions.Contents); // the two example rows, typed over
            sheet.Cell(5, 1).Value = "Paul";
            sheet.Cell(5, 2).Value = "Mbah";
            sheet.Cell(5, 3).Value = "Male";
            // Column 6 holds the department name, which is read back but not used for the import.
            sheet.Cell(5, 6).Value = "Science";
            workbook.Save();
        }

        var row = Assert.Single(import.ReadWorkbook(path));
        Assert.Equal(("Paul", "Science"), (row.FirstName, row.Department));
        // The import takes a department id, so the seeded department is given here instead of the
        // name read back.
        var result = await import.ImportAsync(1, 3, [new EmployeeImportInput
        {
            FirstName = row.FirstName, LastName = row.LastName, Gender = row.Gender, DepartmentId = Seeded.Department,
        }]);

        var credential = Assert.Single(result.Credentials);
        // The user name is the first and last names in lower case, joined by a dot.
        Assert.Equal("paul.mbah", credential.UserName);
        Assert.Matches("^[0-9]{6}$", credential.Password);
        var user = db.Query<(string Hash, string Salt)>("SELECT PasswordHash, PasswordSalt FROM users WHERE UserName = 'paul.mbah'").Single();
        // The stored hash and salt verify against the six-digit password that was handed out.
        Assert.True(PasswordHasher.Verify(credential.Password, user.Hash, user.Salt));
        Assert.Equal("Teacher", db.Scalar<string>("""
            SELECT r.RoleName FROM users u JOIN userschools us ON us.UserId = u.Id JOIN userschoolroles usr ON usr.UserSchoolId = us.Id
            JOIN roles r ON r.Id = usr.RoleId WHERE u.UserName = 'paul.mbah'
            """));
        // The employee row is linked through userschools to the new user and the chosen
        // department.
        Assert.Equal(Seeded.Department, db.Scalar<long>("SELECT DepartmentId FROM employees e JOIN userschools us ON us.Id = e.UserSchoolId JOIN users u ON u.Id = us.UserId WHERE u.UserName = 'paul.mbah'"));

        var credentials = Path.Combine(db.Folder, "credentials.xlsx");
        import.WriteCredentials(credentials, result.Credentials, Language.English);
        using var written = new XLWorkbook(credentials);
        // The credentials workbook shows the plain password in one of its cells.
        Assert.Contains(written.Worksheets.SelectMany(s => s.CellsUsed()), c => c.GetString() == credential.Password);
    }

    [Fact]
    public async Task MarkSheet_IsWritten_FilledIn_AndAppliedToTheEnrolments()
    {
        using var db = new LocalSchool().WithClass();
        // Two students enrolled in exam 91, which has a total mark of 20.
        db.Execute("INSERT INTO courseenrollment (Id, SchoolId, AcademicYearId, ClassId, SubjectId, ExamId, StudentId, TotalMark) VALUES (111, 1, 3, 31, 41, 91, 61, 20), (112, 1, 3, 31, 41, 91, 62, 20)");
        // The permissions given include MANAGE_MARKS, the permission the scope is requested for.
        var scope = await db.Get<ITeachingScopeService>().GetScopeAsync(1, 3, 1, new HashSet<string> { "MANAGE_MARKS", "MANAGE_ALL_ACADEMICS" }, "MANAGE_MARKS");
        var sheets = db.Get<IMarkSheetService>();
        var choice = Assert.Single(await sheets.GetAvailableSheetsAsync(1, 3, Seeded.Term, scope));
        // One sheet is offered for Form 1 maths, with one exam and two students.
        Assert.Equal(("F1", "MATH", 1, 2), (choice.ClassCode, choice.SubjectCode, choice.ExamCount, choice.StudentCount));

        var file = new MemoryStream();
        await sheets.BuildWorkbookAsync(file, 1, 3, Seeded.Term, scope, [new MarkSheetKey(Seeded.Form1, Seeded.Maths)], null, new MarkSheetWorkbookOptions(SchoolCode: "TST01"));
        using (var workbook = new XLWorkbook(new MemoryStream(file.ToArray())))
        {
            var sheet = workbook.Worksheets.First();
            foreach (var row in sheet.RowsUsed().Where(r => r.RowNumber() >= MarkSheetLayout.FirstDataRow))
                row.Cell(MarkSheetLayout.FirstExamCol).Value = row.Cell(MarkSheetLayout.ColStudentCode).GetString() == "S1" ? 15.5 : 25;
            file = new MemoryStream();
            workbook.SaveAs(file);
        }

        // A mark above the exam's total makes the whole sheet unusable.
        var refused = sheets.Read(new MemoryStream(file.ToArray()));
        Assert.False(refused.IsUsable); // Bob's 25 is above the exam's 20
        using (var workbook = new XLWorkbook(new MemoryStream(file.ToArray())))
        {
            // Typed with a decimal comma, 1,5 is never read as 15.
            workbook.Worksheets.First().RowsUsed().Single(r => r.Cell(MarkSheetLayout.ColStudentCode).GetString() == "S2").Cell(MarkSheetLayout.FirstExamCol).Value = "1,5";
            var typed = new MemoryStream();
            workbook.SaveAs(typed);
            // None of the marks read comes out as 15.
            Assert.DoesNotContain(sheets.Read(new MemoryStream(typed.ToArray())).Marks, m => m.Mark == 15);
            workbook.Worksheets.First().RowsUsed().Single(r => r.Cell(MarkSheetLayout.ColStudentCode).GetString() == "S2").Cell(MarkSheetLayout.FirstExamCol).Value = 9;
            file = new MemoryStream();
            workbook.SaveAs(file);
        }
        var parsed = sheets.Read(new MemoryStream(file.ToArray()));
        // The parsed sheet is applied within the same teaching scope.
        var result = await sheets.ApplyAsync(1, scope, parsed, 1, "desktop");

        Assert.True(result.Applied);
        Assert.Equal(2, result.Written);
        // Read in enrolment id order: 15.5 for S1 and 9 for S2.
        Assert.Equal(new[] { 15.5, 9.0 }, db.Query<double>("SELECT StudentMark FROM courseenrollment ORDER BY Id"));
    }

    [Fact]
    public async Task SchoolDataPackage_IsExported_ReadWithItsPassphrase_AndRestoredAtTheNextStart()
    {
        using var db = new LocalSchool().WithClass();
        var photos = db.Get<PhotoFolder>();
        Directory.CreateDirectory(photos.DirectoryFor("StudentPhotos"));
        // One photo file, counted in the package's file count.
        File.WriteAllBytes(Path.Combine(photos.DirectoryFor("StudentPhotos"), "61.jpg"), [1, 2, 3]);
        var package = Path.Combine(db.Folder, "school package.smschool");

        var exported = await SchoolDataPackage.ExportAsync(DatabaseHelper.DatabasePath, LocalSchool.DatabasePassword, photos.Root, package, "pass phrase&1", "1.0", "device-a");
        // The package holds one school, two students and one file.
        Assert.Equal((1, 2, 1), (exported.SchoolCount, exported.StudentCount, exported.FileCount));
        // A wrong passphrase cannot open the package and throws SchoolDataPackageException.
        await Assert.ThrowsAsync<SchoolDataPackageException>(() => SchoolDataPackage.ReadManifestAsync(package, "wrong"));
        Assert.Equal("Test School", (await SchoolDataPackage.ReadManifestAsync(package, "pass phrase&1")).SchoolName);

        // Students and the photo are removed so the restore has something to bring back.
        db.Execute("DELETE FROM studentregistration; DELETE FROM students");
        File.Delete(Path.Combine(photos.DirectoryFor("StudentPhotos"), "61.jpg"));
        await SchoolDataPackage.StageImportAsync(package, "pass phrase&1", DatabaseHelper.StagedImportPath, LocalSchool.DatabasePassword,
            photos.Root, "device-b", DatabaseHelper.ExpectedSchemaVersion);
        Assert.Equal(0, db.Scalar<long>("SELECT COUNT(*) FROM students")); // staged, not yet live
        // Releases pooled connections on the live database file before ApplyStagedImport replaces
        // it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        Assert.True(DatabaseHelper.ApplyStagedImport());
        Assert.Equal(2, db.Scalar<long>("SELECT COUNT(*) FROM students"));
        // The previous database file is kept alongside with a ".replaced" suffix.
        Assert.True(File.Exists(DatabaseHelper.DatabasePath + ".replaced"));
        Assert.True(File.Exists(Path.Combine(photos.DirectoryFor("StudentPhotos"), "61.jpg")));
        // Once applied, nothing is staged, so a second call returns false.
        Assert.False(DatabaseHelper.ApplyStagedImport());
    }

    [Fact]
    public async Task SubjectCatalogue_ForTheSchoolsLevel_IsImportedOnce()
    {
        using var db = new LocalSchool();
        var import = db.Create<SubjectImportService>();
        // Picks the first catalogue sheet that has at least two subjects.
        var sheet = (await import.LoadCatalogAsync(1)).First(s => s.Subjects.Count >= 2);
        var chosen = sheet.Subjects.Take(2).Select(row => new SubjectImportSelection
        {
            DepartmentCode = sheet.DepartmentCode, DepartmentName = sheet.DepartmentName,
            OptionCode = sheet.OptionCode, OptionName = sheet.OptionName, CategoryName = row.CategoryName, Row = row,
        }).ToList();

        Assert.Equal(2, (await import.ImportAsync(1, chosen)).ImportedCount);
        // The same two subjects are skipped on the second import, because they already exist.
        Assert.Equal(2, (await import.ImportAsync(1, chosen)).SkippedCount);
        Assert.Equal(chosen.Select(c => c.Row.SubjectCode).Order(), db.Query<string>("SELECT SubjectCode FROM subjects ORDER BY SubjectCode"));
        // The imported subjects are linked to the option named on the catalogue sheet.
        Assert.Equal(sheet.OptionCode, db.Scalar<string>("SELECT o.OptionCode FROM subjects s JOIN options o ON o.Id = s.OptionId LIMIT 1"));
        Assert.True((await import.GetExistingSubjectCodesAsync(1)).SetEquals(chosen.Select(c => c.Row.SubjectCode)));
    }
}
