/*
 * Desktop jobs of the Registration module: students (register, list, edit, re-register,
 * enrol, services, parents), classes (setup, details, fees, services, exams, terms), staff and
 * teachers, subjects and their registrations. A teacher's blocked periods in the setup wizard
 * make the library's teacher-availability calls and are tested there. Where a view model's command
 * runs without WPF (class and subject import, standard exams) the test runs it; elsewhere it runs the
 * repository and service calls the view model makes, with the arguments it builds.
 */
using SkiaSharp;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Windows.Services;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

/// <summary>
/// Each test builds a fresh local school and drives the repositories and services with the
/// arguments the desktop view models pass. Most tests start from the classes, pupils, subjects and
/// exam seeded by WithClass.
/// </summary>
public class RegistrationTests
{
    /// <summary>
    /// Follows a new student from the form's save through the duplicate hints, listing and editing,
    /// to a delete that also removes its registration and marks.
    /// </summary>
    [Fact]
    public async Task Student_IsRegisteredWithCodeAndPhoto_Listed_Edited_AndDeletedWithItsRecords()
    {
        using var db = new LocalSchool().WithClass();
        var students = db.Get<IStudentRepository>();
        // StudentFormViewModel.SaveAsync: a new id and code, the photo resized into StudentPhotos under the code.
        var student = new Student
        {
            Id = await db.Get<IIdGenerator>().NextIdAsync("students", 1), StudentCode = await db.Get<IStudentCodeGenerator>().GenerateAsync(),
            FirstName = "Cara", LastName = "Chi", Gender = "Female", IsActive = true,
        };
        // A 1600x1200 grey PNG is written into the test database's folder as the picked photo.
        var source = Path.Combine(db.Folder, "photo.png");
        File.WriteAllBytes(source, Images.Png(1600, 1200, SKColors.Gray));
        // The output path lies under the user's local application data and is named after the
        // generated student code. The code therefore has to exist before the photo is processed.
        var photo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaRen", "StudentPhotos", student.StudentCode + ".jpg");
        new ImageProcessor().ProcessPhoto(source, photo);
        student.ImageUrl = Path.GetFileName(photo);
        // The student and its year-3 registration in Form 2 are written together. ImageUrl keeps
        // only the file name, not the full path.
        await students.InsertStudentWithRegistrationAsync(1, 3, Seeded.Form2, student);

        // The stored photo is 800x600: both sides are halved from 1600x1200, so the 4:3 shape of
        // the source survives the resize.
        using (var saved = SKBitmap.Decode(photo))
            Assert.Equal((800, 600), (saved.Width, saved.Height));
        var hint = Assert.Single(await students.GetStudentNameSearchIndexAsync(1, 3), s => s.FirstName == "Cara"); // the duplicate hints
        // The hint pairs the generated code with the class the student was registered in, F2.
        Assert.Equal(("TST012601B", "F2"), (hint.StudentCode, hint.ClassCode));
        var listed = await students.GetRegisteredStudentsWithClassAsync(1, 3); // the students page
        // Order() sorts the codes, so the check does not depend on query order. S1 and S2 are the
        // two pupils seeded by WithClass.
        Assert.Equal(new[] { "S1", "S2", "TST012601B" }, listed.Select(s => s.StudentCode).Order());
        // F1 keeps its two seeded pupils, and F2 gets the new one.
        Assert.Equal(new[] { ("F1", 2), ("F2", 1) }, (await students.GetStudentCountsPerClassAsync(1, 3)).Select(c => (c.ClassCode, c.StudentCount)));

        student.LastName = "Chiara"; // UpdateAsync, and the quick-edit grid's SaveAll
        // UpdateStudentAsync reports success as a bool. Reading the row back proves the new last
        // name was stored.
        Assert.True(await students.UpdateStudentAsync(1, student));
        Assert.Equal("Chiara", (await students.GetStudentByIdAsync(1, student.Id))!.LastName);
        // A mark row is added by hand so the delete has a dependent courseenrollment record to
        // remove as well.
        db.Execute("INSERT INTO courseenrollment (Id, SchoolId, AcademicYearId, ClassId, SubjectId, ExamId, StudentId, TotalMark) VALUES (900, 1, 3, 32, 41, 91, @Id, 20)", new { student.Id });
        await students.DeleteStudentCompletelyAsync(1, student.Id);
        // One scalar adds up the matching rows in students, studentregistration and
        // courseenrollment. Zero means the student and every linked row are gone.
        Assert.Equal(0, db.Scalar<long>("SELECT (SELECT COUNT(*) FROM students WHERE Id = @Id) + (SELECT COUNT(*) FROM studentregistration WHERE StudentId = @Id) + (SELECT COUNT(*) FROM courseenrollment WHERE StudentId = @Id)", new { student.Id }));
    }

    /// <summary>
    /// A pupil from last year is promoted into Form 2 with Form 1 recorded as its previous class,
    /// then moved back there through the class transfer service.
    /// </summary>
    [Fact]
    public async Task ReturningStudent_IsPromotedWithItsPreviousClass_AndDemotedBackToIt()
    {
        using var db = new LocalSchool().WithClass();
        // Cara has only a year-2 registration in class 31, so in year 3 she is a returning pupil
        // who has not been registered yet.
        db.Execute("""
            INSERT INTO students (Id, SchoolId, StudentCode, FirstName, Gender) VALUES (63, 1, 'S3', 'Cara', 'Female');
            INSERT INTO studentregistration (Id, SchoolId, AcademicYearId, ClassId, StudentId) VALUES (73, 1, 2, 31, 63);
            """);
        var students = db.Get<IStudentRepository>();
        // The only last-year class with an unregistered pupil is F1.
        Assert.Equal("F1", Assert.Single(await students.GetLastYearClassesWithUnregisteredAsync(1, 3)).ClassCode);
        var cara = Assert.Single(await students.GetLastYearUnregisteredStudentsAsync(1, 3, Seeded.Form1));
        // LastClassId is the class she held in year 2, which the promotion stores as the previous
        // class.
        Assert.Equal((63L, Seeded.Form1), (cara.StudentId, cara.LastClassId));

        // The new year-3 registration in Form 2 records Form 1 as the previous class.
        await students.InsertStudentRegistrationWithPreviousClassAsync(1, 3, Seeded.Form2, cara.StudentId, cara.LastClassId);
        // Once Cara is registered, no last-year class has anyone left to register.
        Assert.Empty(await students.GetLastYearClassesWithUnregisteredAsync(1, 3));
        var promoted = Assert.Single(await students.GetRegisteredOldStudentsByClassAsync(1, 3, Seeded.Form2));
        Assert.Equal(("F2", Seeded.Form1, "F1"), (promoted.ClassCode, promoted.PreviousClassId, promoted.PreviousClassCode));
        // A registration that carries a previous class counts as an old student in the summary.
        Assert.Equal(1, (await students.GetStudentSummaryStatsAsync(1, 3)).OldStudents);

        var transfer = db.Get<IClassTransferService>(); // DemoteAsync: back to the previous class
        // PlanAsync works out the move from the current class to the previous one. MoveAsync then
        // applies that plan to this student's registration, so both calls must concern the same
        // student and registration.
        var plan = await transfer.PlanAsync(1, 3, promoted.StudentId, promoted.ClassId, promoted.PreviousClassId);
        await transfer.MoveAsync(1, promoted.RegistrationId, plan, true);
        Assert.Equal("F1", (await students.GetRegisteredStudentsWithClassAsync(1, 3)).Single(s => s.StudentId == 63).ClassCode);
        Assert.Empty(await students.GetRegisteredOldStudentsByClassAsync(1, 3, 0)); // back in the class it came from: a repeater
    }

    /// <summary>
    /// Enrols a new Form 1 pupil on every active subject and registered exam of the class, then
    /// drops Maths.
    /// </summary>
    [Fact]
    public async Task Child_IsEnrolledOnItsClassSubjectsAndExams_AndOneSubjectIsDropped()
    {
        using var db = new LocalSchool().WithClass();
        // StudentEnrolmentWizardViewModel: the class's active subjects and exams, then the student and one mark row per pair.
        var subjects = (await db.Get<ISubjectRegistrationRepository>().GetByClassDetailAsync(1, Seeded.Form1)).Where(s => s.IsActive).ToList();
        // Picker items with no ExamId are filtered out, leaving only real exams.
        var exams = (await db.Get<IExamRegistrationRepository>().GetExamPickerItemsAsync(1, Seeded.Form1)).Where(e => e.ExamId.HasValue).ToList();
        // Form 1 has one registered exam and two active subjects, so the enrolment below makes 1 x
        // 2 rows.
        Assert.Equal(("Sequence 1", 2), (Assert.Single(exams).DisplayName, subjects.Count));
        // The id comes from the id generator for the students table and is set on the row before
        // it is inserted.
        var student = new Student { Id = await db.Get<IIdGenerator>().NextIdAsync("students", 1), SchoolId = 1, StudentCode = "NEW1", FirstName = "Nina", Gender = "Female", IsActive = true };
        await db.Get<IStudentRepository>().InsertStudentWithRegistrationAsync(1, 3, Seeded.Form1, student);
        // For crosses the students, the subjects with their total marks (0 where a subject has
        // none) and the exam ids. One student x two subjects x one exam gives two rows.
        var rows = CourseEnrolmentRows.For(1, 3, Seeded.Form1, [student.Id], subjects.Select(s => new EnrolmentSubject(s.SubjectId, s.TotalMark ?? 0)).ToList(), [exams[0].ExamId!.Value]);
        var enrolments = db.Get<ICourseEnrollmentRepository>();
        // BatchInsertAsync returns the number of rows it wrote, here 2.
        Assert.Equal(2, await enrolments.BatchInsertAsync(1, rows, null));

        // StudentDetailsEnrollmentViewModel: what is enrolled, a pair already there is skipped, a subject is dropped.
        var enrolled = await enrolments.GetEnrolledDetailAsync(1, 3, Seeded.Form1, student.Id);
        Assert.Equal(new[] { "ENG", "MATH" }, enrolled.Select(e => e.SubjectCode).Order());
        // IsEnrolledAsync checks one year, class, subject, exam and student combination. This is
        // how a pair that is already enrolled gets skipped.
        Assert.True(await enrolments.IsEnrolledAsync(1, 3, Seeded.Form1, Seeded.Maths, Seeded.Exam, student.Id));
        // Only the Maths rows are deleted, by their enrolment ids.
        await enrolments.BatchDeleteAsync(1, enrolled.Where(e => e.SubjectId == Seeded.Maths).Select(e => e.Id).ToList());
        Assert.False(await enrolments.IsEnrolledAsync(1, 3, Seeded.Form1, Seeded.Maths, Seeded.Exam, student.Id));
        // English is left as the only enrolment.
        Assert.Equal("ENG", Assert.Single(await enrolments.GetEnrolledDetailAsync(1, 3, Seeded.Form1, student.Id)).SubjectCode);
    }

    /// <summary>
    /// Registers two services to Form 1 at class-level amounts, then enrols Alice in the compulsory
    /// one automatically and in the optional one by choice.
    /// </summary>
    [Fact]
    public async Task ClassServices_AreRegisteredWithAmounts_AndAStudentTakesTheCompulsoryOnesAndChosenOnes()
    {
        using var db = new LocalSchool().WithClass();
        // Two school services are created. Each class registration of a service carries its own
        // amount.
        db.Execute("INSERT INTO services (Id, SchoolId, ServiceName) VALUES (401, 1, 'Bus'), (402, 1, 'Lunch')");
        var registrations = db.Get<IServiceRegistrationRepository>();
        // ClassDetailsServicesViewModel: register, edit, delete.
        var bus = await registrations.InsertServiceRegistrationAsync(1, new ServiceRegistration { SchoolId = 1, AcademicYearId = 3, ClassId = Seeded.Form1, ServiceId = 401, ServiceAmount = 5000, IsCompulsory = true });
        var lunch = await registrations.InsertServiceRegistrationAsync(1, new ServiceRegistration { SchoolId = 1, AcademicYearId = 3, ClassId = Seeded.Form1, ServiceId = 402, ServiceAmount = 3000 });
        // A second Lunch registration at 1 is inserted only to be deleted below.
        var extra = await registrations.InsertServiceRegistrationAsync(1, new ServiceRegistration { SchoolId = 1, AcademicYearId = 3, ClassId = Seeded.Form1, ServiceId = 402, ServiceAmount = 1 });
        var edited = (await registrations.GetByClassAsync(1, Seeded.Form1, 3)).Single(r => r.Id == lunch);
        edited.ServiceAmount = 3500;
        Assert.True(await registrations.UpdateServiceRegistrationAsync(1, edited));
        Assert.True(await registrations.DeleteServiceRegistrationAsync(1, extra));
        var classServices = await registrations.GetByClassAsync(1, Seeded.Form1, 3);
        // Ordered by id, Bus keeps 5000 and Lunch shows its edited 3500, while the extra
        // registration is gone.
        Assert.Equal(new[] { (bus, 5000L, true), (lunch, 3500L, false) }, classServices.Select(s => (s.Id, s.ServiceAmount, s.IsCompulsory)).OrderBy(s => s.Id));

        // StudentDetailsServicesViewModel: LoadAsync adds the compulsory ones, EnrollSelected the chosen ones, DropSelected removes.
        var enrolments = db.Get<IServiceEnrollmentRepository>();
        // Builds an enrolment of the seeded pupil Alice in Form 1 for one class service
        // registration.
        ServiceEnrollment For(long registration) => new() { SchoolId = 1, AcademicYearId = 3, ClassId = Seeded.Form1, StudentId = Seeded.Alice, ServiceRegistrationId = registration };
        // The registration ids Alice already holds are read first, so compulsory services are not
        // inserted twice.
        var held = await enrolments.GetEnrolledRegistrationIdsAsync(1, 3, Seeded.Form1, Seeded.Alice);
        // Only compulsory services she does not hold are added, which here means Bus alone.
        await enrolments.BatchInsertAsync(1, classServices.Where(s => s.IsCompulsory && !held.Contains(s.Id)).Select(s => For(s.Id)).ToList());
        // Lunch is optional, so loading did not enrol her in it.
        Assert.False(await enrolments.IsEnrolledAsync(1, Seeded.Alice, lunch));
        await enrolments.BatchInsertAsync(1, [For(lunch)]);
        var taken = await enrolments.GetEnrolledDetailAsync(1, 3, Seeded.Form1, Seeded.Alice);
        // Each enrolment comes back with the service name, amount and compulsory flag of its class
        // registration.
        Assert.Equal(new[] { ("Bus", 5000L, true), ("Lunch", 3500L, false) }, taken.Select(t => (t.ServiceName, t.ServiceAmount, t.IsCompulsory)).OrderBy(t => t.ServiceName));
        await enrolments.BatchDeleteAsync(1, taken.Where(t => t.ServiceName == "Lunch").Select(t => t.Id).ToList());
        // After Lunch is dropped, only the Bus registration id remains.
        Assert.Equal(new HashSet<long> { bus }, await enrolments.GetEnrolledRegistrationIdsAsync(1, 3, Seeded.Form1, Seeded.Alice));
    }

    /// <summary>
    /// Links a parent login to a student after checking that the link is not already there, then
    /// removes the link.
    /// </summary>
    [Fact]
    public async Task Parents_AreLinkedToAStudentOnce_AndUnlinked()
    {
        using var db = new LocalSchool().WithClass();
        // The user 'mum' gets a school link for year 3, so she appears among the school's users.
        db.Execute("INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, Telephone, IsActive) VALUES (5, 'mum', 'x', 'y', 'Mary', '670000000', 1); INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive) VALUES (5, 5, 1, 3, 1)");
        var parents = db.Get<IParentRepository>();
        var mum = Assert.Single(await db.Get<IUserRepository>().GetUsersForSchoolAsync(1), u => u.UserName == "mum"); // the left-hand list
        // The link check comes before the insert, so the same parent is not linked to the student
        // twice.
        Assert.False(await parents.ParentLinkExistsAsync(1, Seeded.Alice, mum.Id));
        // InsertParentAsync returns the new link id, which is used below to delete the link.
        var link = await parents.InsertParentAsync(1, new Parent { StudentId = Seeded.Alice, UserId = mum.Id, ParentType = "Mother", IsApproved = true });

        Assert.True(await parents.ParentLinkExistsAsync(1, Seeded.Alice, mum.Id));
        var linked = Assert.Single(await parents.GetParentsForStudentAsync(1, Seeded.Alice));
        // The listing joins the link's parent type with the user's first name and telephone.
        Assert.Equal((link, "Mother", "Mary", "670000000"), (linked.ParentId, linked.ParentType, linked.FirstName, linked.Telephone));
        await parents.DeleteParentAsync(1, link);
        Assert.Empty(await parents.GetParentsForStudentAsync(1, Seeded.Alice));
    }

    /// <summary>
    /// Adds and edits a class, checks the per-class statistics, then deletes the class once its
    /// dependency check comes back empty.
    /// </summary>
    [Fact]
    public async Task Class_IsAddedAndRenamed_ListedWithItsCounts_AndDeletedAfterItsDependenciesAreShown()
    {
        using var db = new LocalSchool().WithClass();
        var classes = db.Get<IClassRepository>();
        // ClassFormViewModel: the similar-name hints, then a new class and an edit (always active).
        Assert.Equal(new[] { "F1", "F2" }, (await classes.GetClassesByKeywordAsync(1, "Form")).Select(c => c.ClassCode).Order());
        // F3 is added under the seeded option, then renamed with Form 1 as its next class.
        var added = await classes.InsertClassAsync(1, new Class { SchoolId = 1, OptionId = Seeded.Option, ClassCode = "F3", ClassName = "Form 3", IsActive = true });
        Assert.True(await classes.UpdateClassAsync(1, new Class { Id = added, SchoolId = 1, OptionId = Seeded.Option, ClassCode = "F3", ClassName = "Form Three", NextClassId = Seeded.Form1, IsActive = true }));

        // RegistrationClassesPageViewModel and ClassDetailsViewModel.
        var listed = await classes.GetClassesWithStatsAsync(1, 3);
        // Year-3 counts per class: F1 has its two seeded pupils and two subjects, while F2 and the
        // new F3 have none.
        Assert.Equal(new[] { ("F1", 2, 2), ("F2", 0, 0), ("F3", 0, 0) }, listed.Select(c => (c.ClassCode, c.StudentCount, c.SubjectCount)).OrderBy(c => c.ClassCode));
        Assert.Equal(2, await db.Get<IStudentRepository>().GetTotalRegisteredStudentCountAsync(1, 3));
        // The edit stored both the new name and the next class.
        Assert.Equal(("Form Three", (long?)Seeded.Form1), ((await classes.GetClassByIdAsync(1, added)).ClassName, (await classes.GetClassByIdAsync(1, added)).NextClassId));
        var stats = await classes.GetClassStudentStatsAsync(1, Seeded.Form1, 3);
        // Form 1's two pupils are one boy and one girl.
        Assert.Equal((2, 1, 1), (stats.TotalStudents, stats.Boys, stats.Girls));

        var form1 = await classes.GetClassDependenciesAsync(1, Seeded.Form1); // DeleteAsync's warning
        // Form 1 has two students, two subjects and one exam depending on it.
        Assert.Equal((2, 2, 1), (form1.Students, form1.Subjects, form1.Exams));
        // The new class has nothing depending on it, so the delete can go ahead.
        Assert.False((await classes.GetClassDependenciesAsync(1, added)).HasAny);
        Assert.True(await classes.DeleteClassAsync(1, added));
        Assert.DoesNotContain(await classes.GetClassesAsync(1), c => c.Id == added);
    }

    /// <summary>
    /// Works without WithClass, so the school starts with no departments.
    /// </summary>
    [Fact]
    public async Task Departments_AndTheirOptions_AreAddedEditedAndRemoved()
    {
        using var db = new LocalSchool();
        var departments = db.Get<IDepartmentRepository>();
        var options = db.Get<IOptionRepository>();
        // Insert methods return the new id, which links the option to its department.
        var arts = await departments.InsertDepartmentAsync(1, new Department { SchoolId = 1, DepartmentCode = "ART", DepartmentName = "Arts" });
        var general = await options.InsertOptionAsync(1, new Option { SchoolId = 1, DepartmentId = arts, OptionCode = "A1", OptionName = "Languages" });
        // The department's only option is read back, changed and saved as a whole object.
        var edited = (await options.GetOptionsByDepartmentAsync(1, arts)).Single();
        edited.OptionName = "Modern Languages";
        await options.UpdateOptionAsync(1, edited);

        Assert.Equal(("A1", "Modern Languages"), ((await options.GetOptionByIdAsync(1, general))!.OptionCode, (await options.GetOptionByIdAsync(1, general))!.OptionName));
        // The option is removed before its department.
        await options.DeleteOptionAsync(1, general);
        Assert.Empty(await options.GetOptionsByDepartmentAsync(1, arts));
        await departments.DeleteDepartmentAsync(1, arts);
        Assert.Empty(await departments.GetDepartmentsAsync(1));
    }

    /// <summary>
    /// Runs the class import view model's own command against a school with no classes.
    /// </summary>
    [Fact]
    public async Task ClassImport_CreatesTheTickedSampleClasses_AndMarksThemAdded()
    {
        using var db = new LocalSchool();
        // The view model receives a ClassImportService created over the test database, the school
        // context and an Untranslated helper for its text.
        var import = new ZalsaRen.Windows.ViewModels.Forms.ClassImportViewModel(db.Create<ZalsaRen.Library.Services.ClassImport.ClassImportService>(), db.Get<ISchoolContext>(), new DesktopApp.Untranslated());
        // The test waits until the view model is no longer busy and its sample classes have
        // loaded.
        await DesktopApp.Until(() => !import.IsBusy && import.SampleClasses.Count > 0);
        var ticked = import.SampleClasses.Take(2).ToList();
        ticked.ForEach(c => c.IsSelected = true);

        // Runs the view model's ImportSelectedAsync by name, as its command would.
        await DesktopApp.Run(import, "ImportSelectedAsync");

        Assert.Equal("2 class(es) imported.", import.StatusMessage);
        // The classes table started empty, so it now holds exactly the two ticked codes.
        Assert.Equal(ticked.Select(c => c.Row.ClassCode).Order(), db.Query<string>("SELECT ClassCode FROM classes").Order());
        // After the import, those same two samples are flagged as already added.
        Assert.Equal(2, import.SampleClasses.Count(c => c.IsAlreadyAdded));
    }

    /// <summary>
    /// Applies the class setup wizard's choices to a new F3: one subject and two fees, one of them
    /// optional. Then one fee is edited and the other deleted.
    /// </summary>
    [Fact]
    public async Task ClassSetup_CreatesTheClassWithItsSubjectsAndFees_WhichAreThenEdited()
    {
        using var db = new LocalSchool().WithClass();
        // One revenue account carries two fees, TUI and PTA, for the wizard's fee page.
        db.Execute("INSERT INTO accounts (Id, SchoolId, AccountType, AccountCode, AccountName) VALUES (503, 1, 'Revenue', 7010, 'Tuition'); INSERT INTO fees (Id, SchoolId, AccountId, FeeCode, FeeName) VALUES (511, 1, 503, 'TUI', 'Tuition'), (512, 1, 503, 'PTA', 'PTA levy')");
        // ClassSetupWizardViewModel.ApplyAsync with the subjects and fees ticked on its pages.
        var classId = await db.Get<IClassRepository>().InsertClassAsync(1, new Class { SchoolId = 1, OptionId = Seeded.Option, ClassCode = "F3", ClassName = "Form 3", IsActive = true });
        // Only MATH is ticked on the subjects page.
        var subjects = (await db.Get<ISubjectRepository>().GetSubjectsAsync(1)).Select(s => new ZalsaRen.Windows.ViewModels.Forms.WizardSubjectRow(s) { IsSelected = s.SubjectCode == "MATH" }).ToList();
        // Both fees are ticked, tuition at 60000 and the PTA levy at 5000.
        var fees = (await db.Get<IFeeRepository>().GetFeesBySchoolAsync(1)).Select(f => new ZalsaRen.Windows.ViewModels.Forms.WizardFeeRow(f) { IsSelected = true, Amount = f.FeeCode == "TUI" ? 60000 : 5000 }).ToList();
        fees.Single(f => f.FeeCode == "PTA").IsCompulsory = false;
        // RegistrationsFor builds registrations for the ticked subject rows only, so a single
        // registration comes back.
        var registered = await db.Get<ISubjectRegistrationRepository>().BatchInsertAsync(1, ZalsaRen.Windows.ViewModels.Forms.ClassSetupWizardViewModel.RegistrationsFor(1, classId, subjects));
        var schoolFees = db.Get<ISchoolFeeRepository>();
        // SchoolFeesFor builds the year-3 class fees from the fee rows, and each is inserted in
        // turn.
        foreach (var fee in ZalsaRen.Windows.ViewModels.Forms.ClassSetupWizardViewModel.SchoolFeesFor(1, 3, classId, fees))
            await schoolFees.InsertSchoolFeeAsync(1, fee);

        Assert.Equal((Seeded.Maths, 4), (Assert.Single(registered).SubjectId, registered[0].Coefficient));
        var charged = await schoolFees.GetByClassAsync(1, classId, 3); // ClassDetailsFeesViewModel
        // Tuition is charged at 60000 as compulsory, and the levy at 5000 as optional.
        Assert.Equal(new[] { (511L, 60000L, true), (512L, 5000L, false) }, charged.Select(f => (f.FeeId, f.FeeAmount, f.IsCompulsory)).OrderBy(f => f.FeeId));
        // TotalCompulsoryFee adds only the compulsory fees: 60000 from tuition, with the 5000 levy
        // left out.
        Assert.Equal(60000, (await db.Get<IClassRepository>().GetClassesWithStatsAsync(1, 3)).Single(c => c.Id == classId).TotalCompulsoryFee);
        var tuition = charged.Single(f => f.FeeId == 511);
        // Tuition is raised to 65000 and the levy removed, so one fee at the new amount is left.
        tuition.FeeAmount = 65000;
        await schoolFees.UpdateSchoolFeeAsync(1, tuition);
        await schoolFees.DeleteSchoolFeeAsync(1, charged.Single(f => f.FeeId == 512).Id);
        Assert.Equal(65000, Assert.Single(await schoolFees.GetByClassAsync(1, classId, 3)).FeeAmount);
    }

    /// <summary>
    /// Adds a second term with an exam, registers the exam to Form 1, then removes the
    /// registration, the exam and the term in that order.
    /// </summary>
    [Fact]
    public async Task Terms_AndExams_AreManaged_AndAnExamIsRegisteredToAClass()
    {
        using var db = new LocalSchool().WithClass();
        var sessions = db.Get<ISessionRepository>();
        var exams = db.Get<IExaminationRepository>();
        // ExamFormViewModel: a second term with its exam, renamed, then the exam and term removed.
        var term = new Session { AcademicYearId = 3, SessionName = "Second Term", SessionCode = "T2", SessionStart = new(2027, 1, 4), SessionEnd = new(2027, 3, 31), IsActive = true };
        // The term's Id is read after the insert to link the new exam to it.
        await sessions.InsertSessionAsync(1, term);
        var exam = new Examination { SessionId = term.Id, ExamCode = "SEQ3", ExamName = "Sequence 3", ExamTotal = 20, IsActive = true };
        await exams.InsertExaminationAsync(1, exam);
        exam.ExamName = "Third Sequence";
        await exams.UpdateExaminationAsync(1, exam);
        // The year holds the seeded First Term and the new Second Term.
        Assert.Equal(new[] { "First Term", "Second Term" }, (await sessions.GetSessionsByYearAsync(1, 3)).Select(s => s.SessionName));
        Assert.Equal("Third Sequence", Assert.Single(await exams.GetExaminationsBySessionAsync(1, term.Id)).ExamName);

        // ClassDetailsExamsViewModel: register it to Form 1, then remove the registration.
        var registrations = db.Get<IExamRegistrationRepository>();
        // The new term's exam is registered to Form 1 with the Standard grading system.
        var registration = new ExamRegistration { SchoolId = 1, ClassId = Seeded.Form1, ExamId = exam.Id, GradingSystem = "Standard", IsActive = true };
        await registrations.InsertExamRegistrationAsync(1, registration);
        // The picker now lists the seeded Sequence 1 and the renamed exam.
        Assert.Equal(new[] { "Sequence 1", "Third Sequence" }, (await registrations.GetExamPickerItemsAsync(1, Seeded.Form1)).Where(e => e.ExamId.HasValue).Select(e => e.DisplayName).Order());
        await registrations.DeleteExamRegistrationAsync(1, registration.Id);
        // After the registration is removed, Form 1 is left with the seeded exam only.
        Assert.Equal(new[] { Seeded.Exam }, (await registrations.GetByClassAsync(1, Seeded.Form1)).Select(r => r.ExamId));

        // The exam is deleted before the term that holds it.
        await exams.DeleteExaminationAsync(1, exam.Id);
        await sessions.DeleteSessionAsync(1, term.Id);
        Assert.Equal(Seeded.Term, Assert.Single(await sessions.GetSessionsByYearAsync(1, 3)).Id);
    }

    /// <summary>
    /// Runs the standard exams wizard's ApplyAsync for Form 1 and checks the sessions, exams,
    /// registrations and mark rows it writes.
    /// </summary>
    [Fact]
    public async Task StandardExams_CreateTheYearsTermsAndSequences_AndEnrolTheClass()
    {
        using var db = new LocalSchool().WithClass();
        // The wizard needs a user session, so one is filled from user 1's permissions in school 1.
        var session = db.Create<UserSessionService>();
        session.InitializeFromPermissions(new User { Id = 1 }, 1, "Test School", await db.Get<IRoleRepository>().GetUserPermissionsForSchoolAsync(1, 1));
        // The wizard is built for Form 1 with the exam, enrolment and teaching-scope services over
        // the test database.
        var wizard = new ZalsaRen.Windows.ViewModels.Forms.StandardExamsWizardViewModel(db.Create<ZalsaRen.Windows.Services.StandardExams.StandardExamsService>(),
            db.Get<ISchoolContext>(), new DesktopApp.Untranslated(), Seeded.Form1, db.Get<IQuickEnrolmentService>(), db.Get<ITeachingScopeService>(), session);
        await DesktopApp.Until(() => !wizard.IsBusy && wizard.Sessions.Count > 0);

        await DesktopApp.Run(wizard, "ApplyAsync");

        // A null ErrorMessage means ApplyAsync finished without reporting an error.
        Assert.Null(wizard.ErrorMessage);
        // Two new sessions hold six new exams, each registered to both classes. The 24 mark slots
        // are written for Form 1 alone.
        Assert.Equal("2 session(s) and 6 exam(s) created, registered to 2 class(es). 24 mark slot(s) written across 1 class(es).", wizard.StatusMessage);
        // T1 is the seeded term, and T2 and T3 come from the wizard, ordered by start date.
        Assert.Equal(new[] { "T1", "T2", "T3" }, db.Query<string>("SELECT SessionCode FROM sessions ORDER BY SessionStart, Id"));
        // Exam 91 is the seeded exam and is left out, so only the wizard's 6 exams x 2 classes =
        // 12 registrations are counted.
        Assert.Equal(12, db.Scalar<long>("SELECT COUNT(*) FROM examregistration WHERE ExamId <> 91"));
        Assert.Equal(24, db.Scalar<long>("SELECT COUNT(*) FROM courseenrollment WHERE ClassId = 31")); // 2 pupils x 2 subjects x 6 sequences
    }

    /// <summary>A login, its school link with the Teacher role and an employee row, as EmployeeFormViewModel.SaveAsync and QuickAddEmployeeFormViewModel.SaveAsync write them.</summary>
    private static async Task<(string UserName, string Password, long EmployeeId)> AddStaffAsync(LocalSchool db, string first, string last, string gender, long? department)
    {
        var users = db.Get<IUserRepository>();
        // The user name is built from the first and last name, and candidates are checked against
        // existing user names. Paul Mbah gets paul.mbah.
        var userName = await StaffUserName.ForAsync(first, last, null, n => users.UserNameExistsAsync(n));
        // A 10-character temporary password is returned to the caller, so a test can verify the
        // stored hash against it.
        var password = TemporaryPassword.Generate(length: 10);
        // Only the hash and salt go into the user row, never the plain password.
        var (hash, salt) = AuthenticationService.HashPassword(password);
        var userId = await users.InsertUserAsync(new User { UserName = userName, PasswordHash = hash, PasswordSalt = salt, FirstName = first, LastName = last, Gender = gender, IsActive = true, MustChangePassword = true }, 1);
        // The school link is for year 3, and the role link hangs off its id.
        var userSchoolId = await users.InsertUserSchoolAsync(new UserSchool { UserId = userId, SchoolId = 1, AcademicYearId = 3, IsActive = true });
        await users.InsertUserSchoolRoleAsync(new UserSchoolRole { UserSchoolId = userSchoolId, RoleId = 3 }, 1);
        // The employee row points at the school link rather than at the user, and its department
        // may be null.
        var employeeId = await db.Get<IEmployeeRepository>().InsertAsync(1, new Employee
        {
            Id = await db.Get<IIdGenerator>().NextIdAsync("employees", 1), SchoolId = 1, UserSchoolId = userSchoolId, DepartmentId = department, AcademicYearId = 3, IsActive = true,
        });
        return (userName, password, employeeId);
    }

    /// <summary>
    /// Registers two staff members with logins, then edits one and deactivates it while its login
    /// stays active.
    /// </summary>
    [Fact]
    public async Task Staff_AreRegisteredWithALogin_Listed_Edited_AndDeactivatedKeepingTheLogin()
    {
        using var db = new LocalSchool().WithClass();
        var (userName, password, employeeId) = await AddStaffAsync(db, "Paul", "Mbah", "Male", Seeded.Department);
        // A second staff member, female and without a department, brings the summary to two.
        await AddStaffAsync(db, "Paula", "Ndi", "Female", null);
        var employees = db.Get<IEmployeeRepository>();

        var paul = (await employees.GetEmployeesWithUserAsync(1, 3)).Single(e => e.EmployeeId == employeeId); // the staff page
        // The staff listing joins the user name and the department name.
        Assert.Equal(("paul.mbah", "Science"), (paul.Username, paul.DepartmentName));
        var stats = await employees.GetEmployeeSummaryStatsAsync(1, 3);
        Assert.Equal((2, 1, 1), (stats.Total, stats.Male, stats.Female));
        Assert.Contains(await db.Get<ISubjectTeacherRepository>().GetEmployeesAsync(1), e => e.EmployeeId == employeeId); // a teacher at once
        // Reads the stored hash, salt and role of the new login through its school link and role
        // link.
        var login = db.Query<(string Hash, string Salt, long Role)>("SELECT u.PasswordHash, u.PasswordSalt, r.RoleId FROM users u JOIN userschools us ON us.UserId = u.Id JOIN userschoolroles r ON r.UserSchoolId = us.Id WHERE u.UserName = @userName", new { userName }).Single();
        Assert.True(PasswordHasher.Verify(password, login.Hash, login.Salt) && login.Role == 3); // the slip's password, a Teacher

        // UpdateAsync: the user's details, then the employee row; DeleteAsync deactivates the employee only.
        await db.Get<IUserRepository>().UpdateUserAsync(new User { Id = paul.UserId, FirstName = "Paul", LastName = "Mbah", Gender = "Male", Email = "Paul@School.cm", Telephone = "670000001", IsActive = true });
        // The employee is saved without a DepartmentId, so the read-back shows the department
        // cleared.
        await employees.UpdateAsync(1, new Employee { Id = employeeId, SchoolId = 1, UserSchoolId = paul.UserSchoolId, AcademicYearId = 3, DateOfRecruitment = new DateTime(2020, 9, 1), IsActive = true });
        paul = await employees.GetEmployeeWithUserByIdAsync(1, employeeId);
        // The new telephone is read back, the department is null, and the user name is unchanged.
        Assert.Equal(("670000001", (long?)null, "paul.mbah"), (paul.Telephone, paul.DepartmentId, paul.Username));
        var staffImport = db.Create<ZalsaRen.Library.Services.EmployeeImport.EmployeeImportService>(); // what ImportEmployeesViewModel flags
        Assert.True((await staffImport.GetTakenEmailsAsync()).Contains("PAUL@school.cm"));
        Assert.Contains(await staffImport.GetExistingStaffAsync(1, 3), e => e.FullName == "Paul Mbah");
        await employees.DeleteAsync(1, employeeId);
        // After the deletion, the summary counts one employee.
        Assert.Equal(1, (await employees.GetEmployeeSummaryStatsAsync(1, 3)).Total);
        // The user row still has IsActive set to 1, so the login outlives the employee.
        Assert.Equal(1, db.Scalar<long>("SELECT IsActive FROM users WHERE UserName = @userName", new { userName }));
    }

    /// <summary>
    /// Links a teacher to a Form 1 subject registration, checks the link from both the teacher side
    /// and the subject side, then removes it.
    /// </summary>
    [Fact]
    public async Task Teachers_AreAssignedToClassSubjects_FromEitherSide()
    {
        using var db = new LocalSchool().WithClass();
        var (_, _, teacher) = await AddStaffAsync(db, "Tom", "Teacher", "Male", Seeded.Department);
        var links = db.Get<ISubjectTeacherRepository>();
        // TeacherSetupWizardViewModel / EmployeeDetailsSubjectsViewModel: a subject of the class, unless already held.
        Assert.False(await links.ExistsAsync(1, Seeded.MathsInForm1, teacher));
        // The link points at the class's subject registration, not at the subject itself.
        var maths = await links.InsertAsync(1, new SubjectTeacher { SchoolId = 1, AcademicYearId = 3, ClassId = Seeded.Form1, SubjectRegistrationId = Seeded.MathsInForm1, EmployeeId = teacher, IsMainTeacher = true });
        Assert.True(await links.ExistsAsync(1, Seeded.MathsInForm1, teacher));
        // Lists the class subject registrations with this teacher's link id, or null where the
        // teacher has none.
        var offered = await links.GetRegistrationsWithAssignmentAsync(1, teacher);
        // ENG has no link, and MATH carries the id just inserted.
        Assert.Equal(new[] { ("ENG", (long?)null), ("MATH", (long?)maths) }, offered.Select(r => (r.SubjectCode, r.SubjectTeacherId)).OrderBy(r => r.SubjectCode));

        // SubjectTeachersFormViewModel: the subject's teachers, and one removed.
        Assert.Equal(("Tom Teacher", true), (Assert.Single(await links.GetByRegistrationIdAsync(1, Seeded.MathsInForm1)).FullName, (await links.GetByRegistrationIdAsync(1, Seeded.MathsInForm1))[0].IsMainTeacher));
        // Deleting the link by its id leaves the subject with no teacher.
        await links.DeleteAsync(1, maths);
        Assert.Empty(await links.GetByRegistrationIdAsync(1, Seeded.MathsInForm1));
    }

    /// <summary>
    /// Checks the subject code uniqueness test and the add, edit and delete flow for categories and
    /// subjects.
    /// </summary>
    [Fact]
    public async Task SubjectCatalogue_KeepsCodesUnique_AndItsCategoriesAreManaged()
    {
        using var db = new LocalSchool().WithClass();
        var categories = db.Get<ISubjectCategoryRepository>();
        // SubjectCategoryFormViewModel: add, rename, and later remove a category.
        var sciences = await categories.InsertCategoryAsync(1, new SubjectCategory { SchoolId = 1, CategoryName = "Sciences", CategoryOrder = 1 });
        // The update replaces the name and the order together.
        await categories.UpdateCategoryAsync(1, new SubjectCategory { Id = sciences, SchoolId = 1, CategoryName = "Science subjects", CategoryOrder = 2 });
        Assert.Equal(("Science subjects", 2), (Assert.Single(await categories.GetCategoriesAsync(1)).CategoryName, (await categories.GetCategoriesAsync(1)).Single().CategoryOrder));

        // SubjectFormViewModel: a code already taken is refused, a new subject saved in the category, edited, deleted.
        var subjects = db.Get<ISubjectRepository>();
        // MATH is taken by the seeded subject.
        Assert.True(await subjects.SubjectCodeExistsAsync(1, "MATH"));
        // Passing the subject's own id excludes it from the check, so Maths can be saved under its
        // own code.
        Assert.False(await subjects.SubjectCodeExistsAsync(1, "MATH", Seeded.Maths));
        // Physics is created in the new category.
        var physics = await subjects.InsertSubjectAsync(1, new Subject { SchoolId = 1, OptionId = Seeded.Option, CategoryId = sciences, SubjectCode = "PHY", SubjectTitle = "Physics", Coefficient = 3, TotalMark = 20, IsActive = true });
        Assert.Equal("Physics", Assert.Single(await subjects.GetSubjectsByCategoryAsync(1, sciences)).SubjectTitle);
        // The update raises the coefficient to 5 and the total mark to 40.
        await subjects.UpdateSubjectAsync(1, new Subject { Id = physics, SchoolId = 1, OptionId = Seeded.Option, CategoryId = sciences, SubjectCode = "PHY", SubjectTitle = "Physics", Coefficient = 5, TotalMark = 40, IsActive = true });
        Assert.Equal((5, (int?)40), ((await subjects.GetSubjectByIdAsync(1, physics))!.Coefficient, (await subjects.GetSubjectByIdAsync(1, physics))!.TotalMark));
        // The subject is deleted before its category.
        await subjects.DeleteSubjectAsync(1, physics);
        await categories.DeleteCategoryAsync(1, sciences);
        // Only the two seeded subjects remain.
        Assert.Equal(new[] { "ENG", "MATH" }, (await subjects.GetSubjectsAsync(1)).Select(s => s.SubjectCode).Order());
        Assert.Empty(await categories.GetCategoriesAsync(1));
    }

    /// <summary>
    /// Runs the subject import view model's own command against a school with no subjects.
    /// </summary>
    [Fact]
    public async Task SubjectImport_CreatesTheTickedSampleSubjects_AndMarksThemAdded()
    {
        using var db = new LocalSchool();
        var import = new ZalsaRen.Windows.ViewModels.Forms.SubjectImportViewModel(db.Create<ZalsaRen.Library.Services.SubjectImport.SubjectImportService>(), db.Get<ISchoolContext>());
        // The test waits until the sample subjects have loaded and the view model is idle.
        await DesktopApp.Until(() => !import.IsBusy && import.SampleSubjects.Count > 0);
        var ticked = import.SampleSubjects.Take(3).ToList();
        ticked.ForEach(s => s.IsSelected = true);

        await DesktopApp.Run(import, "ImportSelectedAsync");

        Assert.Equal("3 subject(s) imported.", import.StatusMessage);
        // The subjects table started empty, so it now holds just the three ticked codes.
        Assert.Equal(ticked.Select(s => s.SubjectCode).Order(), db.Query<string>("SELECT SubjectCode FROM subjects").Order());
        Assert.Equal(3, import.SampleSubjects.Count(s => s.IsAlreadyAdded));
    }

    /// <summary>
    /// Registers a new subject to both classes with one teacher, adds and removes English in Form
    /// 2, and copies Form 1's subjects across.
    /// </summary>
    [Fact]
    public async Task Subjects_AreRegisteredToClasses_WithTheirTeacher_AndCopiedToAnotherClass()
    {
        using var db = new LocalSchool().WithClass();
        var (_, _, teacher) = await AddStaffAsync(db, "Tom", "Teacher", "Male", Seeded.Department);
        var registrations = db.Get<ISubjectRegistrationRepository>();
        var links = db.Get<ISubjectTeacherRepository>();
        // TeachingAssignmentWizardViewModel: a new subject registered to both classes, taught by one teacher.
        var physics = await db.Get<ISubjectRepository>().InsertSubjectAsync(1, new Subject { SchoolId = 1, OptionId = Seeded.Option, SubjectCode = "PHY", SubjectTitle = "Physics", Coefficient = 3, TotalMark = 20, IsActive = true });
        // One registration is made per class. BatchInsertAsync returns the inserted registrations,
        // with their ids and classes, for the teacher links.
        var added = await registrations.BatchInsertAsync(1, new[] { Seeded.Form1, Seeded.Form2 }.Select(c => new SubjectRegistration { SchoolId = 1, ClassId = c, SubjectId = physics, Coefficient = 3, TotalMark = 20, IsActive = true }).ToList());
        // The teacher becomes main teacher of Physics in each class.
        foreach (var registration in added)
            await links.InsertAsync(1, new SubjectTeacher { SchoolId = 1, AcademicYearId = 3, ClassId = registration.ClassId, SubjectRegistrationId = registration.Id, EmployeeId = teacher, IsMainTeacher = true });
        // Both Physics registrations now carry this teacher's link.
        Assert.Equal(2, (await links.GetRegistrationsWithAssignmentAsync(1, teacher)).Count(r => r.SubjectTeacherId.HasValue));

        // SubjectRegistrationViewModel: one more in Form 2 (a second time is refused), then removed.
        var english = await registrations.InsertAsync(1, new SubjectRegistration { SchoolId = 1, ClassId = Seeded.Form2, SubjectId = Seeded.English, Coefficient = 2, TotalMark = 20, IsActive = true });
        Assert.True(await registrations.ExistsAsync(1, Seeded.Form2, Seeded.English));
        // Form 2 now has English and Physics.
        Assert.Equal(new[] { "ENG", "PHY" }, (await registrations.GetByClassDetailAsync(1, Seeded.Form2)).Select(r => r.SubjectCode).Order());

        // CloneSubjectsViewModel: Form 1's subjects into Form 2, those already there skipped.
        var source = await registrations.GetByClassDetailAsync(1, Seeded.Form1);
        // Every Form 1 registration is copied to Form 2 with its category, coefficient and total
        // mark.
        var cloned = await registrations.BatchInsertAsync(1, source.Select(r => new SubjectRegistration { SchoolId = 1, ClassId = Seeded.Form2, SubjectId = r.SubjectId, CategoryId = r.CategoryId, Coefficient = r.Coefficient, TotalMark = r.TotalMark, IsActive = true }).ToList());
        // Form 1 holds ENG, MATH and PHY, and Form 2 already has ENG and PHY, so only Maths is
        // inserted.
        Assert.Equal(Seeded.Maths, Assert.Single(cloned).SubjectId);
        Assert.Equal(new HashSet<long> { Seeded.Maths, Seeded.English, physics }, await registrations.GetRegisteredSubjectIdsByClassAsync(1, Seeded.Form2));
        await registrations.DeleteAsync(1, english);
        Assert.False(await registrations.ExistsAsync(1, Seeded.Form2, Seeded.English));
    }

    /// <summary>
    /// Keeps one competence tied to the first term and one for every term on Maths in Form 1.
    /// </summary>
    [Fact]
    public async Task Competences_AreKeptPerTermForAClassSubject()
    {
        using var db = new LocalSchool().WithClass();
        var competences = db.Get<ISubjectCompetenceRepository>();
        // SubjectCompetencesFormViewModel: one for the first term, one for every term ("All" is session 0, stored as none).
        var term = await competences.InsertAsync(1, new SubjectCompetence { SchoolId = 1, SubjectRegistrationId = Seeded.MathsInForm1, SessionId = Seeded.Term, Competence = "Solve equations" });
        var always = await competences.InsertAsync(1, new SubjectCompetence { SchoolId = 1, SubjectRegistrationId = Seeded.MathsInForm1, SessionId = null, Competence = "Reason" });
        var edited = (await competences.GetByRegistrationIdAsync(1, Seeded.MathsInForm1)).Single(c => c.Id == always);
        edited.Competence = "Reason clearly";
        // The edited competence is saved as the whole object read back above.
        await competences.UpdateAsync(1, edited);

        // Ordered by id, the term competence keeps its session, and the all-terms one keeps its
        // null session along with the edited text.
        Assert.Equal(new[] { (term, (long?)Seeded.Term, "Solve equations"), (always, null, "Reason clearly") }, (await competences.GetByRegistrationIdAsync(1, Seeded.MathsInForm1)).Select(c => (c.Id, c.SessionId, c.Competence)).OrderBy(c => c.Id));
        // For the first term, the map gives Maths in Form 1 the term's own competence rather than
        // the all-terms one.
        Assert.Equal("Solve equations", (await competences.GetCompetenceMapAsync(1, Seeded.Term, [Seeded.MathsInForm1]))[Seeded.MathsInForm1]);
        await competences.DeleteAsync(1, term);
        // Once the term competence is deleted, only the all-terms one remains.
        Assert.Equal(always, Assert.Single(await competences.GetByRegistrationIdAsync(1, Seeded.MathsInForm1)).Id);
    }
}
