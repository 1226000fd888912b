/*
 * Library jobs: exams and sessions, enrolment upkeep, teachers' scope and requests, mark
 * windows and deadline notices, the mark arithmetic, completion and progress, and the report-card,
 * broadsheet and transcript figures.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.Broadsheet;
using ZalsaRen.Library.Services.MarkCompletion;
using ZalsaRen.Library.Services.ReportCard;
using ZalsaRen.Library.Services.Transcript;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Runs the academic services of the library against a seeded local school, one scenario per test.
/// Each test builds a LocalSchool with WithClass and, where marks matter, WithMarks with four marks
/// in the order Alice Maths, Alice English, Bob Maths, Bob English, matching the parameters passed
/// with Seeded.MarksSql further down. Services come from the database's container through db.Get,
/// and their results are checked both directly and by SQL against the tables they write. The
/// ScopeAsync helper is shared by the enrolment, teaching-scope and progress tests, so those see
/// the same scope rules. The mark-window test also builds a central database, because its deadline
/// notices are produced there.
/// </summary>
public class AcademicsTests
{
    /// <summary>
    /// Resolves the scope for school 1, year 3 and the given user, with the permission names made
    /// into a set and MANAGE_MARKS as the last argument. The teacher-scope test shows the effect:
    /// with MANAGE_MARKS alone the reach is AssignedSubjects, and with VIEW_STUDENTS alone it is
    /// None.
    /// </summary>
    private static Task<TeachingScope> ScopeAsync(LocalSchool db, long userId, params string[] permissions) =>
        db.Get<ITeachingScopeService>().GetScopeAsync(1, 3, userId, permissions.ToHashSet(), "MANAGE_MARKS");

    [Fact]
    public async Task Exams_AreValidated_EvenlyWeighted_AndRegisteredToClasses()
    {
        using var db = new LocalSchool().WithClass();
        var setup = db.Get<IExamSetupService>();
        // The term now holds this exam and the one WithClass seeded, which is why the even split
        // further down reports 2.
        var second = await setup.CreateExamAsync(1, Seeded.Term, new Examination { ExamCode = "SEQ2", ExamName = "Sequence 2", ExamTotal = 20 });
        Assert.True(second.Created);
        // Only SEQ2 was created here, so the clash with lower-case "seq1" must be with the seeded
        // exam: codes are compared without regard to case.
        Assert.Equal(ExamSetupProblem.DuplicateCode, (await setup.CreateExamAsync(1, Seeded.Term, new Examination { ExamCode = "seq1", ExamName = "Other", ExamTotal = 20 })).Problem);
        Assert.Equal(ExamSetupProblem.TotalNotPositive, (await setup.CreateExamAsync(1, Seeded.Term, new Examination { ExamCode = "SEQ3", ExamName = "Sequence 3", ExamTotal = 0 })).Problem);

        // Before the split, the plan for the term with 0 as its third argument is reported as
        // unbalanced.
        Assert.False((await setup.RatioPlanAsync(1, Seeded.Term, 0)).IsBalanced);
        // EvenSplitAsync returns the number of exams it set, and each gets 1 / 2 = 0.5, as the SQL
        // check confirms.
        Assert.Equal(2, await setup.EvenSplitAsync(1, Seeded.Term));
        Assert.Equal(new[] { 0.5, 0.5 }, db.Query<double>("SELECT ExamRatio FROM examinations ORDER BY Id"));
        // Registering for two classes writes 2 rows. Repeating it for Form 1 writes none and
        // counts 1 as already there, so registration does not duplicate.
        Assert.Equal(new ExamRegisterResult(2, 0), await setup.RegisterToClassesAsync(1, second.ExamId, [Seeded.Form1, Seeded.Form2]));
        Assert.Equal(new ExamRegisterResult(0, 1), await setup.RegisterToClassesAsync(1, second.ExamId, [Seeded.Form1]));

        await setup.CreateSessionAsync(1, 3, new Session { SessionName = "Second Term", SessionCode = "T2", SessionStart = new(2027, 1, 4), SessionEnd = new(2027, 3, 31) });
        // With SEQ2 inactive, the seeded term's RatioSum is 0.5 rather than 0.5 + 0.5 = 1.0, so
        // inactive exams are left out of the sum.
        await setup.SetExamActiveAsync(1, second.ExamId, false);
        var sessions = await setup.SessionsForYearAsync(1, 3);
        Assert.Equal(2, sessions.Count);
        Assert.Equal(0.5, sessions.Single(s => s.Id == Seeded.Term).RatioSum);
    }

    [Fact]
    public async Task QuickEnrolment_FillsTheMissingSlots_AndUnmarkedOnesAreDroppedAndRestored()
    {
        using var db = new LocalSchool().WithClass();
        // A third student registered only in class 32 (Form 2), which has no subjects, so the scan
        // lists that class as blocked and not as incomplete.
        db.Execute("INSERT INTO students (Id, SchoolId, StudentCode, FirstName, Gender) VALUES (63, 1, 'S3', 'Cara', 'Female'); INSERT INTO studentregistration (Id, SchoolId, AcademicYearId, ClassId, StudentId) VALUES (73, 1, 3, 32, 63)");
        var scope = await ScopeAsync(db, 1, "MANAGE_MARKS", "MANAGE_ALL_ACADEMICS");
        var quick = db.Get<IQuickEnrolmentService>();
        var scan = await quick.ScanAsync(1, 3, scope);
        // Form 1 is missing 2 students × 2 subjects × 1 exam = 4 enrolment rows.
        Assert.Equal(4, Assert.Single(scan.Incomplete).Missing);
        Assert.Equal(QuickEnrolBlock.NoSubjects, Assert.Single(scan.Blocked).Block);

        // The run writes exactly those 4 rows, after which Form 1 is counted as complete.
        Assert.Equal(4, (await quick.RunAsync(new QuickEnrolRequest(1, 3, [Seeded.Form1], [Seeded.Exam]), scope)).Written);
        Assert.Equal(1, (await quick.ScanAsync(1, 3, scope)).CompleteCount);

        // Gives Alice (student 61) a Maths (subject 41) mark, so her row has to survive the drop.
        db.Execute("UPDATE courseenrollment SET StudentMark = 12 WHERE StudentId = 61 AND SubjectId = 41");
        var drops = db.Get<ICourseEnrolmentDropService>();
        var request = new EnrolmentDropRequest(1, 3, Seeded.Form1, [Seeded.Alice, Seeded.Bob], [Seeded.Maths], [Seeded.Exam]);
        // The request covers 2 rows, Alice's and Bob's Maths for the exam: Bob's is droppable and
        // Alice's is counted as marked.
        Assert.Equal((1, 1), ((await drops.PreviewAsync(request)).Droppable, (await drops.PreviewAsync(request)).Marked));
        var dropped = await drops.DropAsync(request, 1);
        Assert.Equal((1, 1), (dropped.Dropped, dropped.LeftBecauseMarked));
        // Only Bob's unmarked row went, taking the table from 4 rows to 3.
        Assert.Equal(3, db.Scalar<long>("SELECT COUNT(*) FROM courseenrollment"));
        // Restoring by the drop's batch id puts back the 1 row, bringing the count back to 4.
        Assert.Equal(1, await drops.RestoreAsync(1, dropped.BatchId, 1));
        Assert.Equal(4, db.Scalar<long>("SELECT COUNT(*) FROM courseenrollment"));
    }

    [Fact]
    public async Task TeacherScope_FollowsApprovedTeachingRequests()
    {
        using var db = new LocalSchool().WithClass().WithMarks(null, null, null, null);
        // Adds user 2 as an employee with no subject assignment, so the scope built below starts
        // with nothing to reach.
        db.Execute("""
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, IsActive) VALUES (2, 'teach', 'x', 'y', 'Tom', 1);
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool) VALUES (2, 2, 1, 3, 1, 1);
            INSERT INTO employees (Id, SchoolId, UserSchoolId, DepartmentId, AcademicYearId, IsActive) VALUES (201, 1, 2, 11, 3, 1);
            """);
        var scopes = db.Get<ITeachingScopeService>();
        var scope = await ScopeAsync(db, Seeded.TeacherUser, "MANAGE_MARKS");
        Assert.Equal((TeachingReach.AssignedSubjects, (long?)Seeded.Teacher), (scope.Reach, scope.EmployeeId));
        Assert.Equal(TeachingReach.None, (await ScopeAsync(db, Seeded.TeacherUser, "VIEW_STUDENTS")).Reach);
        // No request is approved yet, so the allowed class list is empty rather than missing.
        Assert.Empty((await scopes.GetAllowedClassIdsAsync(scope, 1, 3))!);

        var requests = db.Get<ITeachingRequestService>();
        // One request names an existing subject and one proposes a new title. Both are accepted,
        // with 0 duplicates.
        Assert.Equal(new TeachingRequestSubmission(2, 0), await requests.SubmitAsync(1, 3, Seeded.Teacher, [new(Seeded.Form1, Seeded.English), new(Seeded.Form1, null, "Robotics")]));
        // "robotics " differs from "Robotics" only in case and a trailing space, yet it counts as
        // a duplicate, so proposed titles are compared trimmed and without case.
        Assert.Equal(new TeachingRequestSubmission(0, 1), await requests.SubmitAsync(1, 3, Seeded.Teacher, [new(Seeded.Form1, null, "robotics ")]));
        var pending = (await requests.PendingAsync(1, 3)).Single(r => r.SubjectId == Seeded.English);
        // Approves the English request and passes Alice and Bob as the students it concerns. The
        // outcome reports that the teacher was assigned.
        var outcome = await requests.ApproveAsync(1, 3, pending.Id, 1, [Seeded.Alice, Seeded.Bob]);

        Assert.True(outcome.Approved && outcome.TeacherWasAssigned);
        // After approval the same scope object reaches Form 1, and within it only English, so
        // allowed ids are looked up on each call.
        Assert.Equal(new long[] { Seeded.Form1 }, (await scopes.GetAllowedClassIdsAsync(scope, 1, 3))!);
        Assert.Equal(new long[] { Seeded.English }, (await scopes.GetAllowedSubjectIdsAsync(scope, 1, 3, Seeded.Form1))!);
        await scopes.EnsureCanActOnEnrollmentsAsync(scope, 1, [1001]); // Alice's English
        // A refusal is an exception, not a false result, so callers must catch it.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => scopes.EnsureCanActOnEnrollmentsAsync(scope, 1, [1000])); // her Maths
        // The request with a proposed title is untouched by approving the English one and is the
        // only one still pending.
        Assert.Equal("Robotics", Assert.Single(await requests.PendingAsync(1, 3)).ProposedTitle);
    }

    [Fact]
    public async Task MarkWindow_ClosesAtTheDeadline_OpensOnExtension_AndTeachersAreNotified()
    {
        using var db = new LocalSchool().WithClass().WithMarks(12, null, null, null);
        db.Execute(Seeded.MathsTeacherSql);
        var deadlines = db.Get<IMarkDeadlineRepository>();
        var now = db.Get<ISchoolClock>().Now;
        // The deadline is set one day before the school clock's now, so a teacher without an
        // extension finds the window closed.
        await deadlines.SetDeadlineAsync(1, Seeded.Exam, now.AddDays(-1), "Hand in", 1);
        var windows = db.Get<IMarkWindowService>();
        // Reads the window state of the seeded exam in Form 1 for the given writer, taken from the
        // per-exam dictionary the service returns.
        async Task<MarkWindowState> StateAsync(MarkWriter writer) => (await windows.ForExamsAsync(1, [Seeded.Exam], writer, Seeded.Form1))[Seeded.Exam].State;

        Assert.Equal(MarkWindowState.Closed, await StateAsync(new MarkWriter(Seeded.TeacherUser, Seeded.Teacher, false)));
        // A writer with no employee id and true as the third argument gets the administrator
        // state, even though the deadline has passed.
        Assert.Equal(MarkWindowState.OpenAsAdministrator, await StateAsync(new MarkWriter(1, null, true)));
        // An extension for this teacher, ending a day after now, turns the same teacher's closed
        // window into OpenOnExtension.
        await deadlines.GrantExtensionAsync(1, Seeded.Exam, Seeded.Teacher, null, now.AddDays(1), "Sick", 1);
        Assert.Equal(MarkWindowState.OpenOnExtension, await StateAsync(new MarkWriter(Seeded.TeacherUser, Seeded.Teacher, false)));

        // The notices are the server's sweep (the desktop's notifier is built without the progress service).
        using var central = new CentralDatabase("deadlines");
        // Seeds the central database with the same school, class, teacher and marks. The anonymous
        // object supplies the four marks, and only Alice's Maths is entered.
        central.Execute("INSERT INTO schools (Id, SchoolCode, SchoolName) VALUES (1, 'TST01', 'Test School'); UPDATE academicyears SET IsCurrent = 1 WHERE Id = 3;"
            + Seeded.ClassSql + Seeded.MathsTeacherSql + Seeded.MarksSql, new { aliceMaths = 12, aliceEnglish = (double?)null, bobMaths = (double?)null, bobEnglish = (double?)null });
        using var scope = central.Services.CreateScope();
        // The deadline here is two days ahead, so the sweep both announces it and sends a
        // reminder.
        await scope.ServiceProvider.GetRequiredService<IMarkDeadlineRepository>().SetDeadlineAsync(1, Seeded.Exam, now.AddDays(2), null, 1);
        var notifier = scope.ServiceProvider.GetRequiredService<IMarkDeadlineNotifier>();
        var notices = await notifier.SweepAsync();
        Assert.Equal((1, 1), (notices.Announced, notices.Reminded));
        // Both notices go to user 2, the Maths teacher's user.
        Assert.Equal(2, central.Scalar<long>("SELECT COUNT(*) FROM notifications WHERE UserId = 2"));
        // A second sweep finds nothing to do, so notices are not sent twice.
        Assert.False((await notifier.SweepAsync()).DidAnything);

        // The templates are filled in order: greeting with the name, heading with the session, one
        // line per class and subject with the two counts, due time, thanks and signature.
        var letter = MarkQueryLetter.Compose(new("Dear {0},", "Marks for {0}:", "{0} {1}: {2}/{3}", "Due {0}", "Thanks", "Office"),
            "Tom", "First Term", [new("Form 1", "English", 5, 10), new("Form 1", "Mathematics", 1, 10)], new DateTime(2026, 10, 1, 16, 0, 0));
        // The parts are joined by blank lines. The Mathematics line comes before the English one,
        // the reverse of the input order. The due time is written day first with a 24-hour clock.
        Assert.Equal("Dear Tom,\n\nMarks for First Term:\n\nForm 1 Mathematics: 1/10\nForm 1 English: 5/10\n\nDue 01/10/2026 16:00\n\nThanks\n\nOffice", letter.ReplaceLineEndings("\n"));
        // The spaces and leading plus are removed from the number, and the message is URL-escaped,
        // so the space becomes %20.
        Assert.Equal("https://wa.me/237670000000?text=Hi%20there", MarkQueryLetter.WhatsAppLink("+237 670 00 00 00", "Hi there"));
        // A number this short gives no link at all.
        Assert.Null(MarkQueryLetter.WhatsAppLink("12345", "Hi"));
    }

    [Fact]
    public void MarkArithmetic_WeighsExamsAndSubjects_AndTheScaleGivesTheRemark()
    {
        // 30/40 scales to 15 out of 20. The exam with a null mark is skipped, not counted as zero.
        // That gives (15 × 1 + 12 × 0.5) / 1.5 = 14.
        Assert.Equal(14.0, MarkCalculator.SubjectAverage([new(30, 40, 1), new(null, 20, 1), new(12, 20, 0.5)])!.Value, 6); // 15 and 12 out of 20, weighted 2:1
        // When every mark is null, the result is null rather than 0.
        Assert.Null(MarkCalculator.SubjectAverage([new(null, 20, 1)]));
        // Each pair is mark and coefficient: (16 × 4 + 10 × 2) / 6 = 14. The null mark's
        // coefficient of 3 is left out of the divisor.
        Assert.Equal(14.0, MarkCalculator.Average([new(16, 4), new(10, 2), new(null, 3)])!.Value, 6);
        // EqualSubjects ignores the coefficients: (16 + 10) / 2 = 13.
        Assert.Equal(13.0, MarkCalculator.Average([new(16, 4), new(10, 2)], MarkWeighting.EqualSubjects)!.Value, 6);
        // A zero coefficient still weighs 1, so a subject is never dropped from the average.
        Assert.Equal(1, MarkCalculator.WeightOf(0, MarkWeighting.ByCoefficient));

        var scale = GradeRemarkScale.Standard(1);
        // 13.99 is just below the 14 where the next band starts, so it stays in CA.
        Assert.Equal("CA", GradeRemarkScale.Resolve(scale, 13.99)!.Code);
        // A negative average falls below every band and still resolves to the lowest, CNA.
        Assert.Equal("CNA", GradeRemarkScale.Resolve(scale, -1)!.Code);
        // The French wording is used for "fr", and index 1 is the band from 14 to 17.99.
        Assert.Equal(new RemarkBand(14, 17.99, "CWA", "Compétence bien acquise"), GradeRemarkScale.Bands(scale, "fr")[1]);
        var broken = new List<GradeRemark> { new() { MinAverage = 10, RemarkEn = "Pass" }, new() { MinAverage = 10, Code = new string('X', 17) }, new() { MinAverage = 21, RemarkFr = "Trop" } };
        // Problems carry the entry's index. Entry 1 repeats entry 0's start of 10, has no wording
        // and has a 17-character code. Entry 2 starts at 21, out of range. Entries 0 and 2 each
        // have wording in only one language and are not flagged.
        Assert.Equal(new[] { new RemarkScaleProblem(RemarkScaleIssue.SameStart, 1), new(RemarkScaleIssue.NoWording, 1), new(RemarkScaleIssue.CodeTooLong, 1), new(RemarkScaleIssue.StartOutOfRange, 2) },
            GradeRemarkScale.Problems(broken));
    }

    [Fact]
    public async Task MarkCompletion_CountsWhatIsEntered_FlagsOddMarks_AndChasesTheTeacher()
    {
        // Alice's Maths is 25 and Bob's is 8. Neither has an English mark.
        using var db = new LocalSchool().WithClass().WithMarks(25, null, 8, null);
        db.Execute(Seeded.MathsTeacherSql);
        var completion = db.Get<IMarkCompletionService>();
        var rows = await completion.GetCompletionAsync(1, 3, Seeded.Term);
        var maths = rows.Single(r => r.SubjectId == Seeded.Maths);
        // Both Maths marks count as entered, including the suspicious 25.
        Assert.Equal((2, 2, 0), (maths.Expected, maths.Entered, maths.Missing));
        Assert.Equal(2, rows.Single(r => r.SubjectId == Seeded.English).Missing);
        var odd = Assert.Single(await completion.GetSuspiciousMarksAsync(1, 3, Seeded.Term));
        // The one finding is Alice's 25, above the exam total, affecting one row.
        Assert.Equal(("AboveTotal", 1, 25.0), (odd.Finding, odd.Affected, odd.Value!.Value));
        Assert.Equal(Seeded.Teacher, Assert.Single(await completion.GetTeachersAsync(1, 3)).EmployeeId);

        var progress = db.Get<IMarkProgressService>();
        // User 1 holds MANAGE_ALL_ACADEMICS, so the progress view covers every subject.
        var view = await progress.GetProgressAsync(1, 3, Seeded.Term, await ScopeAsync(db, 1, "MANAGE_MARKS", "MANAGE_ALL_ACADEMICS"));
        Assert.Equal(Seeded.Teacher, Assert.Single(view.ByTeacher).EmployeeId);
        // Maths is grouped under its teacher, and English, which has no teacher, is listed as
        // unassigned.
        Assert.Equal(Seeded.English, Assert.Single(view.Unassigned).SubjectId);
        // Employee 999 does not exist, so only one notice is sent and 999 is returned as
        // unreachable.
        var chase = await progress.ChaseAsync(1, 3, [new MarkChaseRequest(Seeded.Teacher, "Marks", "Please"), new MarkChaseRequest(999, "Marks", "Nobody")]);
        Assert.Equal(1, chase.Sent);
        Assert.Equal(999, Assert.Single(chase.Unreachable));
        // The notification goes to the teacher's user, 2, with the request's message.
        Assert.Equal("Please", db.Scalar<string>("SELECT Message FROM notifications WHERE UserId = 2"));
    }

    [Fact]
    public async Task ReportCards_RankTheClass_FromApprovedMarksOnly()
    {
        // Marks are Alice 16 Maths and 10 English, Bob 8 Maths and 14 English.
        using var db = new LocalSchool().WithClass().WithMarks(16, 10, 8, 14);
        db.Execute("UPDATE courseenrollment SET MarkStatus = 'Pending' WHERE StudentId = 62 AND SubjectId = 42"); // Bob's English is not approved
        var cards = db.Get<IReportCardService>();
        var result = await cards.GetClassReportCardAsync(1, 3, Seeded.Form1, "en");
        var alice = result.Rows.Single(r => r.StudentId == Seeded.Alice);
        var bob = result.Rows.Single(r => r.StudentId == Seeded.Bob);
        // With the 6 coefficients split 4 for Maths and 2 for English, Alice's average is (16 × 4
        // + 10 × 2) / 6 = 14, which puts her first.
        Assert.Equal((14.0, 1), (Math.Round(alice.SessionResults[Seeded.Term].Average, 2), alice.SessionResults[Seeded.Term].Position));
        // Bob's pending English is left out, so only his Maths 8 counts and he is second.
        Assert.Equal((8.0, 2), (Math.Round(bob.SessionResults[Seeded.Term].Average, 2), bob.SessionResults[Seeded.Term].Position));

        var print = Assert.Single(await cards.GetReportCardPrintDataAsync(1, 3, Seeded.Form1, Seeded.Alice, Seeded.Term, "en"));
        // GrandTotalCoef is the class's 4 + 2 coefficients, and both students are counted.
        Assert.Equal(("Form 1", 6, 2), (print.ClassName, print.GrandTotalCoef, print.TotalStudents));
        Assert.Equal(2, (await cards.GetSessionPickerItemsAsync(1, 3, "All")).Count); // "All" and the term
    }

    [Fact]
    public async Task Broadsheet_ListsMarksPerSubject_WithRanksAndPassRate()
    {
        using var db = new LocalSchool().WithClass().WithMarks(16, 10, 8, null);
        var broadsheet = await db.Get<IBroadsheetService>().GetBroadsheetAsync(1, 3, Seeded.Form1, Seeded.Term, null);
        // Ordering by code length makes the comparison independent of the order the service
        // returns subjects in.
        Assert.Equal(new[] { "MATH", "ENG" }, broadsheet.Subjects.Select(s => s.SubjectCode).OrderByDescending(c => c.Length));
        var top = broadsheet.Rows.Single(r => r.Position == 1);
        Assert.Equal(Seeded.Alice, top.StudentId);
        // This is the same weighted 14 as on the report card.
        Assert.Equal(14.0, Math.Round(top.Average, 2));
        var bob = broadsheet.Rows.Single(r => r.StudentId == Seeded.Bob);
        Assert.True(bob.Marks.Single(m => m.SubjectId == Seeded.Maths).IsFailingMark);
        Assert.False(bob.Marks.Single(m => m.SubjectId == Seeded.English).HasMark);
        // Alice passes and Bob, on his Maths 8 alone, does not, so the pass rate is 1 of 2 = 0.5.
        Assert.Equal((2, 0.5), (broadsheet.Kpis.TotalStudents, broadsheet.Kpis.PassRate));
        // The "All exams" entry plus the term's one exam gives 2 items.
        Assert.Equal(2, (await db.Get<IBroadsheetService>().GetExamPickerItemsAsync(1, Seeded.Term, "All exams")).Count);
    }

    [Fact]
    public async Task Transcript_GathersEachYearsSubjectsAndAverages()
    {
        using var db = new LocalSchool().WithClass().WithMarks(16, 10, 8, 14);
        var transcripts = db.Get<ITranscriptService>();
        Assert.Contains(await transcripts.GetAcademicYearsAsync(1), y => y.Id == 3);
        Assert.Equal(Seeded.Form1, Assert.Single(await transcripts.GetEnrolmentsAsync(1, [Seeded.Alice], [3])).ClassId);

        var alice = Assert.Single(await transcripts.GetTranscriptsAsync(1, [Seeded.Alice], [3], "en"));
        var year = Assert.Single(alice.Years);
        // One year holds the two subjects and their coefficients of 4 + 2 = 6.
        Assert.Equal(("2026/2027", 2, 6), (year.AcademicYear, year.Subjects.Count, year.TotalCoefficient));
        // Bob's English 14 is approved here, so his average is (8 × 4 + 14 × 2) / 6 = 10, still
        // below Alice's 14.
        Assert.Equal((14.0, 1), (Math.Round(year.AnnualAverage!.Value, 2), year.AnnualPosition!.Value));
    }
}
