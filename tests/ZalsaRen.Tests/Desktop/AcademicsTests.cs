/*
 * Desktop jobs (Academics): enrolment, mark entry and approval, deadlines, and the
 * timetable tools. The pages' commands need WPF, so each test makes the library calls its view
 * model makes, with the arguments the view model builds, and checks what the page would show.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.MarkSheets;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Timetable.Scheduling;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.ViewModels.Forms;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

public class AcademicsTests
{
    /// <summary>The permissions the administrator's session holds after sign-in.</summary>
    private static async Task<HashSet<string>> AdminPermissionsAsync(LocalSchool db) =>
        (await db.Get<IAuthenticationService>().LoginAsync(LocalSchool.AdminUserName, LocalSchool.AdminPassword))
            .Permissions.Select(p => p.PermissionCode).ToHashSet();

    /// <summary>
    /// Builds the teaching scope of user 1 (the administrator) in school 1, year 3, for the given
    /// permission code. This is the scope the pages pass to the enrolment and mark services.
    /// </summary>
    private static async Task<TeachingScope> AdminScopeAsync(LocalSchool db, string permission) =>
        await db.Get<ITeachingScopeService>().GetScopeAsync(1, 3, 1, await AdminPermissionsAsync(db), permission);

    /// <summary>What EnrollmentDetailsViewModel.EnrollAsync writes for the ticked students, subjects and exams.</summary>
    private static Task<int> EnrolAsync(LocalSchool db, long[] students, long[] subjects) =>
        db.Get<ICourseEnrollmentRepository>().BatchInsertAsync(1, CourseEnrolmentRows.For(1, 3, Seeded.Form1, students,
            subjects.Select(s => new EnrolmentSubject(s, 20)).ToArray(), [Seeded.Exam]));

    [Fact]
    public async Task EnrolmentPage_ShowsEachClassesCounts_AndTheGapBadge()
    {
        using var db = new LocalSchool().WithClass();
        var form1 = (await db.Get<IClassRepository>().GetClassesWithEnrollmentStatsAsync(1, 3)).Single(c => c.ClassId == Seeded.Form1);
        // Form 1 starts with two pupils, two registered subjects and no enrolments, which is the
        // gap the badge reports.
        Assert.Equal((2, 2, 0), (form1.StudentCount, form1.SubjectCount, form1.EnrollmentCount));

        var scope = await AdminScopeAsync(db, "MANAGE_COURSE_ENROLLMENT");
        // The administrator's permissions let them approve, so the scan covers every class rather
        // than a teacher's own.
        Assert.True(scope.CanApprove);
        Assert.Equal(1, (await db.Get<IQuickEnrolmentService>().ScanAsync(1, 3, scope)).NeedsAttention); // Form 1: four slots missing
    }

    [Fact]
    public async Task EnrolmentWizard_AddsOnlyMissingSlots_DropsTheUnmarked_AndExcusesTheMarked()
    {
        using var db = new LocalSchool().WithClass();
        // One pupil times two subjects times the one seeded exam gives two rows.
        Assert.Equal(2, await EnrolAsync(db, [Seeded.Alice], [Seeded.Maths, Seeded.English]));
        Assert.Equal(2, await EnrolAsync(db, [Seeded.Alice, Seeded.Bob], [Seeded.Maths, Seeded.English])); // Alice's two are there already
        var enrolled = await db.Get<ICourseEnrollmentRepository>().GetEnrolledStudentSummariesAsync(1, 3);
        // After both calls, each enrolled pupil holds both subjects and nothing is duplicated.
        Assert.Equal(new[] { 2, 2 }, enrolled.Select(s => s.SubjectCount));

        // Gives one of Alice's rows a mark, so that dropping it must be refused.
        db.Execute("UPDATE courseenrollment SET StudentMark = 11 WHERE StudentId = 61 AND SubjectId = 42");
        var request = new EnrolmentDropRequest(1, 3, Seeded.Form1, [Seeded.Alice], [Seeded.English], [Seeded.Exam]);
        var preview = await db.Get<ICourseEnrolmentDropService>().PreviewAsync(request);
        // The only requested row carries a mark, so the preview blocks it and leaves nothing to
        // drop.
        Assert.True(preview.AnythingBlocked && !preview.AnythingToDo);
        var exemptions = db.Get<ISubjectExemptionRepository>();
        // Each blocked pair is excused from the subject rather than deleted, keeping its mark.
        foreach (var (student, subject) in preview.MarkedStudentSubjects)
            await exemptions.ExemptAsync(1, 3, Seeded.Form1, subject, student, null, 1);
        Assert.Equal(Seeded.Alice, Assert.Single(await exemptions.GetForSubjectAsync(1, 3, Seeded.Form1, Seeded.English)).StudentId);

        var bobs = db.Query<long>("SELECT Id FROM courseenrollment WHERE StudentId = 62");
        // Bob's two rows carry no mark, so both are deleted, leaving Alice's two.
        Assert.Equal(2, await db.Get<ICourseEnrollmentRepository>().BatchDeleteAsync(1, bobs)); // Manage enrolments ▸ drop courses
        Assert.Equal(2, db.Scalar<long>("SELECT COUNT(*) FROM courseenrollment"));
    }

    [Fact]
    public async Task QuickEnrolWizard_OffersTheClassesExams_PreviewsAndFillsTheGaps()
    {
        using var db = new LocalSchool().WithClass();
        var quick = db.Get<IQuickEnrolmentService>();
        var scope = await AdminScopeAsync(db, "MANAGE_COURSE_ENROLLMENT");
        var exam = Assert.Single(await quick.ExamsForAsync(1, [Seeded.Form1]));
        // The seeded exam is the only one registered for Form 1.
        Assert.Equal((Seeded.Exam, 1), (exam.ExamId, exam.ClassCount));

        var request = new QuickEnrolRequest(1, 3, [Seeded.Form1], [exam.ExamId]);
        // Two pupils times two subjects times one exam gives four slots to write.
        Assert.Equal(4, Assert.Single(await quick.PreviewAsync(request, scope)).Written);
        // The preview reports the count but leaves the table empty. The run then writes the same
        // four rows.
        Assert.Equal(0, db.Scalar<long>("SELECT COUNT(*) FROM courseenrollment"));
        Assert.Equal(4, (await quick.RunAsync(request, scope)).Written);
    }

    [Fact]
    public async Task MarkGridAndBlankSheets_HaveOneColumnPerEnrolledExam_AndEachStudentsMark()
    {
        using var db = new LocalSchool().WithClass();
        Assert.Empty(await StudentMarkReports.ClassSheetsAsync(db.Services, Seeded.Form1)); // nothing enrolled: nothing to print
        await EnrolAsync(db, [Seeded.Alice, Seeded.Bob], [Seeded.Maths]);
        // Only the first pupil gets a mark, so the sheet's second pupil shows an empty cell.
        db.Execute("UPDATE courseenrollment SET StudentMark = 14 WHERE StudentId = 61");

        var sheet = Assert.Single(await StudentMarkReports.ClassSheetsAsync(db.Services, Seeded.Form1));
        // There is one sheet for the one enrolled subject, carrying the maths code and its
        // coefficient of 4.
        Assert.Equal(("MATH", 4.0), (sheet.SubjectCode, sheet.Coefficient));
        Assert.Equal(Seeded.Exam, Assert.Single(sheet.Exams).ExamId);
        // Marks are keyed by exam id, one column per enrolled exam. This gives 14 for the marked
        // pupil and null for the other.
        Assert.Equal(new double?[] { 14, null }, sheet.Students.Select(s => s.MarksByExam[Seeded.Exam]));
    }

    [Fact]
    public async Task MarkEntry_SavesApprovedForAnApprover_PendingForATeacher_AndRefusesAfterTheDeadline()
    {
        using var db = new LocalSchool().WithClass();
        db.Execute(Seeded.MathsTeacherSql);
        await EnrolAsync(db, [Seeded.Alice, Seeded.Bob], [Seeded.Maths]);
        var ids = db.Query<long>("SELECT Id FROM courseenrollment ORDER BY StudentId");
        var marks = db.Get<ICourseEnrollmentRepository>();
        var scopes = db.Get<ITeachingScopeService>();

        // MarkEntryFormViewModel.SaveMarksAsync: the status follows the writer's scope.
        async Task<MarkSaveOutcome> SaveAsync(long user, IReadOnlySet<string> permissions, long enrollmentId, double mark)
        {
            // The scope decides the mark's status. An approver's mark is saved Approved and
            // stamped ApprovedBy, while anyone else's is saved Pending with no approver.
            var scope = await scopes.GetScopeAsync(1, 3, user, permissions, "MANAGE_MARKS");
            var entry = new MarkUpdateEntry { EnrollmentId = enrollmentId, StudentMark = mark, MarkStatus = scope.CanApprove ? "Approved" : "Pending", EnteredBy = user, EnteredAt = DateTime.UtcNow, ApprovedBy = scope.CanApprove ? user : null };
            return await marks.BatchUpdateMarksAsync(1, [entry], "desktop", MarkWriter.From(scope, user));
        }

        // ids is ordered by StudentId, so the administrator writes the first pupil's row and the
        // teacher writes the second's.
        Assert.Equal(1, (await SaveAsync(1, await AdminPermissionsAsync(db), ids[0], 15)).Written);
        Assert.Equal(1, (await SaveAsync(Seeded.TeacherUser, new HashSet<string> { "MANAGE_MARKS" }, ids[1], 9)).Written);
        Assert.Equal(new[] { "Approved", "Pending" }, db.Query<string>("SELECT MarkStatus FROM courseenrollment ORDER BY StudentId"));

        // The deadline is taken from the school clock, the same clock the write check reads, and
        // falls one hour in the past.
        await db.Get<IMarkDeadlineRepository>().SetDeadlineAsync(1, Seeded.Exam, db.Get<ISchoolClock>().Now.AddHours(-1), null, 1);
        var late = await SaveAsync(Seeded.TeacherUser, new HashSet<string> { "MANAGE_MARKS" }, ids[1], 10);
        // The teacher's late mark is refused, so one mark is counted as refused and not everything
        // landed.
        Assert.Equal((1, false), (late.RefusedMarks, late.EverythingLanded));
        Assert.Equal(1, (await SaveAsync(1, await AdminPermissionsAsync(db), ids[1], 10)).Written); // an administrator may write late

        // Pupils who do not take the subject, and the subject's coefficient, saved from the same form.
        var exemptions = db.Get<ISubjectExemptionRepository>();
        // Bob is excused from Maths in Form 1, and the exemption reads back as his alone.
        await exemptions.SetForSubjectAsync(1, 3, Seeded.Form1, Seeded.Maths, [Seeded.Bob], 1);
        Assert.Equal(Seeded.Bob, Assert.Single(await exemptions.GetForSubjectAsync(1, 3, Seeded.Form1, Seeded.Maths)).StudentId);
        var registrations = db.Get<ISubjectRegistrationRepository>();
        var maths = (await registrations.GetByIdAsync(1, Seeded.MathsInForm1))!;
        maths.Coefficient = 5;
        await registrations.UpdateAsync(1, maths);
        // The coefficient change is read straight from the table, showing that UpdateAsync saved
        // it.
        Assert.Equal(5, db.Scalar<double>("SELECT Coefficient FROM subjectregistration WHERE Id = 51"));
    }

    [Fact]
    public async Task MarkSheetWindow_OffersTheTermsExams_AndTheWorkbookForTheTickedOnesReadsBack()
    {
        using var db = new LocalSchool().WithClass();
        await EnrolAsync(db, [Seeded.Alice, Seeded.Bob], [Seeded.Maths]);
        var sheets = db.Get<IMarkSheetService>();
        var scope = await AdminScopeAsync(db, "MANAGE_MARKS");
        var exam = Assert.Single(await sheets.GetAvailableExamsAsync(1, 3, Seeded.Term));
        // The term offers only the seeded exam, with its code and total.
        Assert.Equal(("SEQ1", 20.0), (exam.ExamCode, exam.Total));

        var file = new MemoryStream();
        // The workbook is built for one class-subject sheet and the chosen exam, with French
        // labels and the given header details.
        await sheets.BuildWorkbookAsync(file, 1, 3, Seeded.Term, scope, [new MarkSheetKey(Seeded.Form1, Seeded.Maths)], [exam.ExamId],
            new MarkSheetWorkbookOptions(LanguageCode: "fr", SchoolCode: "TST01", AcademicYear: "2026/2027", SessionName: "First Term"));
        // Building leaves the stream positioned at its end, so reading goes through a fresh stream
        // over the written bytes, which starts at position 0.
        var read = sheets.Read(new MemoryStream(file.ToArray()));
        Assert.True(read.IsUsable);
        Assert.Single(read.SheetsRead);
        Assert.Equal(0, (await sheets.ApplyAsync(1, scope, read, 1, "desktop")).Written); // nothing filled in, nothing written
    }

    [Fact]
    public async Task Approvals_ListPendingSheets_ReviewCorrectsAndApproves_AndTheQueueEmpties()
    {
        using var db = new LocalSchool().WithClass();
        await EnrolAsync(db, [Seeded.Alice, Seeded.Bob], [Seeded.Maths, Seeded.English]);
        // All four rows get 12 entered by user 2, and no status is set here. The pending list then
        // shows one group per subject.
        db.Execute("UPDATE courseenrollment SET StudentMark = 12, EnteredBy = 2");
        var marks = db.Get<ICourseEnrollmentRepository>();
        var scope = await AdminScopeAsync(db, "MANAGE_MARKS");
        Assert.True(scope.CanApprove);
        var pending = await marks.GetPendingMarkGroupsAsync(1, 3);
        Assert.Equal(new[] { "ENG", "MATH" }, pending.Select(g => g.SubjectCode).Order());

        // MarkReviewViewModel.ApproveAsync: a corrected mark is written approved, then the sheet is approved.
        var maths = pending.Single(g => g.SubjectId == Seeded.Maths);
        // The review rows are the maths group's two pupils.
        var rows = await marks.GetMarkGroupForReviewAsync(1, 3, maths.ClassId, maths.SubjectId, maths.ExamId);
        Assert.Equal(2, rows.Count);
        // The correction keeps the original EnteredBy and EnteredAt, records user 1 as the changer
        // and writes the mark as Approved.
        var fix = new MarkUpdateEntry { EnrollmentId = rows[0].EnrollmentId, StudentMark = 13, MarkStatus = "Approved", EnteredBy = rows[0].EnteredBy, EnteredAt = rows[0].EnteredAt, ChangedBy = 1, ApprovedBy = 1, ApprovedAt = DateTime.UtcNow };
        // The scope check on the touched enrolment runs before the write, as in the review page.
        await db.Get<ITeachingScopeService>().EnsureCanActOnEnrollmentsAsync(scope, 1, [fix.EnrollmentId]);
        Assert.Equal(1, (await marks.BatchUpdateMarksAsync(1, [fix], "desktop", MarkWriter.From(scope, 1))).Written);
        // The corrected row is already approved, so approving the sheet changes only the remaining
        // pending row, which gives 1.
        Assert.Equal(1, await marks.ApproveMarkGroupAsync(1, 3, maths.ClassId, maths.SubjectId, maths.ExamId, 1));

        // AcademicsMarkApprovalPageViewModel.ApproveClassAsync: every pending sheet of the class.
        foreach (var group in (await marks.GetPendingMarkGroupsAsync(1, 3)).Where(g => g.ClassId == Seeded.Form1))
            Assert.Equal(2, await marks.ApproveMarkGroupAsync(1, 3, group.ClassId, group.SubjectId, group.ExamId, 1));
        Assert.Empty(await marks.GetPendingMarkGroupsAsync(1, 3));
        // The approval kept the corrected 13 rather than going back to 12.
        Assert.Equal(13, db.Scalar<double>("SELECT StudentMark FROM courseenrollment WHERE Id = @Id", new { Id = fix.EnrollmentId }));
    }

    [Fact]
    public async Task Deadlines_AreSetPerExam_AClassExtensionReopensOnlyThatClass_AndBothCanBeWithdrawn()
    {
        using var db = new LocalSchool().WithClass();
        // Registers the seeded exam for a second class, so the deadline applies to Form 1 and to
        // Form 2.
        db.Execute(Seeded.MathsTeacherSql + "INSERT INTO examregistration (Id, SchoolId, ClassId, ExamId) VALUES (102, 1, 32, 91);");
        var deadlines = db.Get<IMarkDeadlineRepository>();
        var now = db.Get<ISchoolClock>().Now;
        // The deadline passed a day ago, so the exam is closed unless an extension applies.
        await deadlines.SetDeadlineAsync(1, Seeded.Exam, now.AddDays(-1), "Hand in", 1);
        // GrantExtensionAsync: the chosen day, open until 23:59, for Form 1 only.
        var until = now.AddDays(2).Date.AddHours(23).AddMinutes(59);
        await deadlines.GrantExtensionAsync(1, Seeded.Exam, null, Seeded.Form1, until, "Exams late", 1);

        Assert.Equal("Hand in", Assert.Single(await deadlines.GetAllDeadlinesAsync(1)).Note);
        var extension = Assert.Single(await deadlines.GetExtensionsAsync(1, [Seeded.Exam]));
        var windows = db.Get<IMarkWindowService>();
        var teacher = new MarkWriter(Seeded.TeacherUser, Seeded.Teacher, false);
        // Form 1 is open through its extension.
        Assert.True((await windows.ForExamsAsync(1, [Seeded.Exam], teacher, Seeded.Form1))[Seeded.Exam].IsOpen);
        // Form 2 has no extension, so the passed deadline keeps it closed.
        Assert.False((await windows.ForExamsAsync(1, [Seeded.Exam], teacher, Seeded.Form2))[Seeded.Exam].IsOpen);

        Assert.True(await deadlines.WithdrawExtensionAsync(1, extension.Id));
        // Withdrawing the extension leaves Form 1 under the passed deadline, so it is closed
        // again.
        Assert.False((await windows.ForExamsAsync(1, [Seeded.Exam], teacher, Seeded.Form1))[Seeded.Exam].IsOpen);
        Assert.True(await deadlines.ClearDeadlineAsync(1, Seeded.Exam));
        Assert.Empty(await deadlines.GetAllDeadlinesAsync(1));
        // With no deadline at all, the exam is open.
        Assert.True((await windows.ForExamsAsync(1, [Seeded.Exam], teacher, Seeded.Form1))[Seeded.Exam].IsOpen);
    }

    /// <summary>
    /// Ids made by TimetableAsync: the two periods, the break slot, the room, Form 1's timetable,
    /// and its maths and English groups.
    /// </summary>
    internal sealed record Week(long P1, long P2, long Break, long Room, long Form1Timetable, long MathsGroup, long EnglishGroup);

    /// <summary>
    /// The timetable managers' setup: two periods and a break, a lab, the class-subject groups
    /// (Generate from subjects) with their teachers, and one timetable per class.
    /// </summary>
    internal static async Task<Week> TimetableAsync(LocalSchool db)
    {
        // Assigns the maths teacher first, so the generated maths group gets a teacher and the
        // English group gets none.
        db.Execute(Seeded.MathsTeacherSql);
        var slots = db.Get<ITimeSlotRepository>();
        var p1 = await slots.InsertAsync(1, new TimeSlot { Name = "P1", StartTime = "08:00", EndTime = "09:00", SlotOrder = 1 });
        var p2 = await slots.InsertAsync(1, new TimeSlot { Name = "P2", StartTime = "09:00", EndTime = "10:00", SlotOrder = 2 });
        var pause = await slots.InsertAsync(1, new TimeSlot { Name = "Break", StartTime = "10:00", EndTime = "10:30", SlotOrder = 3, IsBreak = true });
        var room = await db.Get<IRoomRepository>().InsertAsync(1, new Room { Name = "Lab 1", Capacity = 40, RoomType = "Lab", IsActive = true });
        // Generating from subjects makes one group per registered subject of Form 1, which is two.
        Assert.Equal(2, await db.Get<ITeachingGroupService>().GenerateFromSubjectRegistrationAsync(1, 3));
        // One timetable is generated per class, which is two.
        Assert.Equal(2, (await db.Get<ITimetableService>().GenerateClassTimetablesAsync(1, 3)).Created);
        var groups = (await db.Get<ITeachingGroupService>().GetAllAsync(1, 3)).ToList();
        var form1 = (await db.Get<ITimetableService>().ListAsync(1)).Single(t => t.ClassId == Seeded.Form1);
        // Groups are picked by their generated codes of class and subject.
        return new Week(p1, p2, pause, room, form1.Id, groups.Single(g => g.Code == "F1-MATH").Id, groups.Single(g => g.Code == "F1-ENG").Id);
    }

    [Fact]
    public async Task TimetableSetup_MakesGroupsWithTheirTeachers_OneTimetablePerClass_AndKeepsSlotsAndRooms()
    {
        using var db = new LocalSchool().WithClass();
        var week = await TimetableAsync(db);
        var groups = db.Get<ITeachingGroupService>();
        Assert.Equal(Seeded.Teacher, Assert.Single(await groups.GetTeachersAsync(1, week.MathsGroup)).TeacherId);
        Assert.Empty(await groups.GetTeachersAsync(1, week.EnglishGroup));
        // The maths group resolves to Form 1 alone.
        Assert.Equal(new long[] { Seeded.Form1 }, await groups.ResolveClassesAsync(1, week.MathsGroup));

        // TimetableManagerViewModel: generate per class again (nothing new), add a school-wide one, publish it.
        var manager = new TimetableManagerViewModel(db.Get<ITimetableService>(), db.Get<ITimetableRepository>(), db.Get<ITimetableTypeRepository>(),
            db.Get<IClassRepository>(), db.Get<ITimetableRepairService>(), db.Get<ISchoolContext>(), new DesktopApp.Untranslated());
        await manager.InitializeAsync();
        Assert.Equal(2, manager.Timetables.Count);
        // Both classes already have a timetable, so regenerating skips both and creates nothing.
        await DesktopApp.Run(manager, "GenerateFromClassesAsync");
        Assert.Equal("2 skipped (already covered).", manager.StatusMessage);
        manager.EditName = "Exams week";
        // Saving a name with no timetable selected makes a new timetable with no class, which is
        // school-wide.
        await DesktopApp.Run(manager, "SaveAsync");
        var exams = manager.Selected = manager.Timetables.Single(t => t.Name == "Exams week");
        Assert.Null(exams.ClassId);
        await DesktopApp.Run(manager, "SetPublishedAsync", true);
        Assert.True((await db.Get<ITimetableService>().GetAsync(1, exams.Id))!.IsPublished);
        Assert.Equal(0, await db.Get<ITimetableService>().CountEntriesAsync(1, exams.Id));
        Assert.True(await db.Get<ITimetableService>().DeleteAsync(1, exams.Id)); // DeleteAsync, once confirmed
        // The repair preview finds no entry in the wrong timetable after the delete.
        Assert.Empty((await db.Get<ITimetableRepairService>().PreviewAsync(1)).Misplaced);

        // Periods and working days; rooms.
        var slots = db.Get<ITimeSlotRepository>();
        Assert.Equal(new[] { "P1", "P2", "Break" }, (await slots.GetAllAsync(1)).OrderBy(s => s.SlotOrder).Select(s => s.Name));
        var schedule = db.Get<ISchoolScheduleSettingsRepository>();
        var settings = await schedule.GetOrCreateAsync(1);
        settings.WorkdaysMask = 0b0011111; // Monday to Friday
        await schedule.UpdateAsync(1, settings);
        Assert.Equal(0b0011111, (await schedule.GetOrCreateAsync(1)).WorkdaysMask);
        var rooms = new RoomsManagerViewModel(db.Get<IRoomRepository>(), db.Get<ISchoolContext>());
        await rooms.InitializeAsync();
        // This copy is loaded before the page's save, so it holds the row's old state.
        var stale = Assert.Single(await db.Get<IRoomRepository>().GetAllAsync(1));
        rooms.Selected = Assert.Single(rooms.Rooms);
        rooms.EditCapacity = 30;
        await DesktopApp.Run(rooms, "SaveAsync");
        stale.Capacity = 12; // loaded before that save: refused, not written over it
        // The copy predates the page's save, so UpdateAsync refuses it and returns false, and the
        // saved capacity of 30 stays.
        Assert.False(await db.Get<IRoomRepository>().UpdateAsync(1, stale));
        rooms.EditName = "Hall A";
        rooms.EditType = "Hall";
        await DesktopApp.Run(rooms, "SaveAsync");
        // The second save adds a new room with capacity 0 rather than renaming the lab, and the
        // list is sorted by name.
        Assert.Equal(new[] { ("Hall A", 0), ("Lab 1", 30) }, rooms.Rooms.Select(r => (r.Name, r.Capacity)));
        rooms.Selected = rooms.Rooms[0];
        await DesktopApp.Run(rooms, "DeleteAsync");
        // Deleting the selected first room leaves only the lab.
        Assert.Equal("Lab 1", Assert.Single(await db.Get<IRoomRepository>().GetAllAsync(1)).Name);
    }

    [Fact]
    public async Task TimetableGrid_PlacesALesson_RefusesAClashWithAlternatives_EditsItAndPrintsIt()
    {
        using var db = new LocalSchool().WithClass();
        var week = await TimetableAsync(db);
        var timetables = db.Get<ITimetableService>();
        // AcademicsTimeTablePageViewModel.DropGroupAsync: a new lesson goes to the group's main teacher.
        var teacher = (await db.Get<ITeachingGroupService>().GetTeachersAsync(1, week.MathsGroup)).OrderByDescending(t => t.IsMainTeacher).First().TeacherId;
        var placed = await timetables.SaveEntryAsync(1, new TimetableEntry { TimetableId = week.Form1Timetable, DayOfWeek = 1, TimeSlotId = week.P1, TeachingGroupId = week.MathsGroup, TeacherId = teacher, EntryType = "Lesson" });
        Assert.True(placed.Success);

        // This entry uses the same timetable, day and period as the placed maths lesson, which is
        // a clash for the class.
        var clash = new TimetableEntry { TimetableId = week.Form1Timetable, DayOfWeek = 1, TimeSlotId = week.P1, TeachingGroupId = week.EnglishGroup, EntryType = "Lesson" };
        var refused = await timetables.SaveEntryAsync(1, clash);
        Assert.False(refused.Success);
        Assert.Contains(refused.Conflicts, c => c.Severity == ConflictSeverity.Error);
        // The suggestions for the English group leave out Monday P1, the slot that is already
        // taken.
        var instead = await db.Get<ITimetableSuggestionService>().SuggestSlotsAsync(1, week.Form1Timetable, week.EnglishGroup, null, null, 1, week.P1, maxResults: 3);
        Assert.NotEmpty(instead);
        Assert.DoesNotContain(instead, s => s.DayOfWeek == 1 && s.TimeSlotId == week.P1);
        // The refused entry was never written, so validating the timetable finds no conflicts.
        Assert.Empty(await db.Get<IConflictDetectionService>().ValidateTimetableAsync(1, week.Form1Timetable, await db.Get<ISchedulingSnapshotLoader>().LoadAsync(1)));

        // TimetableEntryEditViewModel: room and notes.
        var entry = (await timetables.GetEntryAsync(1, placed.EntryId))!;
        entry.RoomId = week.Room;
        entry.Notes = "Bring compasses";
        Assert.True((await timetables.SaveEntryAsync(1, entry)).Success);

        // PreviewTimetableCommand: every slot a row, the lesson in Monday's first period.
        var grid = await timetables.GetGridAsync(1, week.Form1Timetable);
        var (days, rows) = TimetableReports.Grid(await db.Get<ITimeSlotRepository>().GetAllAsync(1), grid, forTeacher: false);
        // Days run from 1 to 5, so Cells[0] is Monday.
        Assert.Equal(5, days.Count);
        Assert.Equal(new[] { "P1", "P2", "Break" }, rows.Select(r => r.Name));
        // Monday P1 shows the group code, subject and the room set above.
        Assert.Equal(("F1-MATH", "Mathematics", "Lab 1"), (rows[0].Cells[0].Code, rows[0].Cells[0].Subject, rows[0].Cells[0].Room));
        // Monday P2 has no lesson, so its cell code is empty.
        Assert.Equal(string.Empty, rows[1].Cells[0].Code);

        Assert.True(await timetables.DeleteEntryAsync(1, placed.EntryId));
        Assert.Empty(await timetables.GetGridAsync(1, week.Form1Timetable));
    }

    [Fact]
    public async Task TeacherAvailability_AndSubjectAssignments_ChangeWhereAndWhatATeacherTeaches()
    {
        using var db = new LocalSchool().WithClass();
        var week = await TimetableAsync(db);
        var availability = db.Get<ITeacherAvailabilityService>();
        // The teacher is made unavailable on day 2 in P1 only, so P2 that day stays available.
        await availability.SetAsync(1, Seeded.Teacher, 2, week.P1, false);
        Assert.False(await availability.IsAvailableAsync(1, Seeded.Teacher, 2, week.P1));
        Assert.True(await availability.IsAvailableAsync(1, Seeded.Teacher, 2, week.P2));
        var busy = await db.Get<ITimetableService>().SaveEntryAsync(1, new TimetableEntry { TimetableId = week.Form1Timetable, DayOfWeek = 2, TimeSlotId = week.P1, TeachingGroupId = week.MathsGroup, TeacherId = Seeded.Teacher, EntryType = "Lesson" });
        Assert.False(busy.Success);
        // The single conflict reported is the teacher's unavailability and no clash, since the
        // timetable is otherwise empty.
        Assert.Equal(ConflictKind.TeacherUnavailable, Assert.Single(busy.Conflicts).Kind);
        await availability.SetAsync(1, Seeded.Teacher, 2, week.P1, true);
        Assert.True(await availability.IsAvailableAsync(1, Seeded.Teacher, 2, week.P1));

        // SubjectTeacherManagerViewModel.ToggleAsync: assign English in Form 1, then take it back.
        var assignments = db.Get<ISubjectTeacherRepository>();
        var english = (await assignments.GetRegistrationsWithAssignmentAsync(1, Seeded.Teacher)).Single(r => r.RegistrationId == Seeded.EnglishInForm1);
        // The teacher has no English assignment in Form 1 yet, so the link is null.
        Assert.Null(english.SubjectTeacherId);
        var id = await assignments.InsertAsync(1, new SubjectTeacher { SchoolId = 1, AcademicYearId = 3, ClassId = english.ClassId, SubjectRegistrationId = english.RegistrationId, EmployeeId = Seeded.Teacher });
        Assert.Equal(id, (await assignments.GetRegistrationsWithAssignmentAsync(1, Seeded.Teacher)).Single(r => r.RegistrationId == Seeded.EnglishInForm1).SubjectTeacherId);
        // Once assigned, the teacher becomes the only qualified candidate for the English group.
        Assert.Equal(Seeded.Teacher, Assert.Single((await db.Get<ITeachingGroupService>().GetQualifiedTeachersAsync(1, 3, week.EnglishGroup)).Candidates).EmployeeId);
        // Deleting the assignment clears the link again.
        Assert.True(await assignments.DeleteAsync(1, id));
        Assert.Null((await assignments.GetRegistrationsWithAssignmentAsync(1, Seeded.Teacher)).Single(r => r.RegistrationId == Seeded.EnglishInForm1).SubjectTeacherId);
    }

    [Fact]
    public async Task GenerateWizard_ChecksCapacity_PlansTheWeeksLessons_AndWritesThemInPlaceOfTheLastRun()
    {
        using var db = new LocalSchool().WithClass();
        var week = await TimetableAsync(db);
        var generator = db.Get<ITimetableGenerationService>();
        // TimetableGenerateViewModel.BuildRequest: one row per group of the ticked timetable, no teacher forced.
        GenerationRequest Request(int hours) => new()
        {
            TimetableIds = [week.Form1Timetable],
            Lessons = [new() { TimetableId = week.Form1Timetable, TeachingGroupId = week.MathsGroup, SubjectId = Seeded.Maths, HoursPerWeek = hours, GroupName = "F1-MATH" }],
            Effort = GenerationEffort.Quick, TimeBudget = TimeSpan.FromSeconds(5), Seed = 1,
        };

        // Two teaching periods over five days give ten slots a week, so eleven hours cannot fit,
        // while three can.
        Assert.NotEmpty((await generator.CheckFeasibilityAsync(1, Request(11))).Issues); // ten periods a week
        Assert.Empty((await generator.CheckFeasibilityAsync(1, Request(3))).Issues);
        var result = await generator.SolveAsync(1, Request(3));
        Assert.True(result.Success);
        // Three weekly hours give a plan of three lessons, with nothing left unplaced.
        Assert.Equal(3, result.Plan.Count);
        Assert.Empty(result.Unplaced);
        Assert.Equal(3, (await generator.ApplyAsync(1, [week.Form1Timetable], result.Plan)).Saved);
        var again = await generator.ApplyAsync(1, [week.Form1Timetable], (await generator.SolveAsync(1, Request(2))).Plan);
        // The second run's two lessons replace the first run's three, so 2 are saved, 3 are
        // cleared and 2 remain.
        Assert.Equal((2, 3), (again.Saved, again.Cleared));
        Assert.Equal(2, await db.Get<ITimetableService>().CountEntriesAsync(1, week.Form1Timetable));
    }
}
