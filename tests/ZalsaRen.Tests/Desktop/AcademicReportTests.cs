/*
 * Desktop jobs (Academic reports): the results broadsheet and the mark-completion reports,
 * the report-card summary and printing, teacher timetables and transcripts. Each test gathers what
 * the page's view model gathers and hands to its report; the rendering is the report jobs' part.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Broadsheet;
using ZalsaRen.Library.Services.MarkCompletion;
using ZalsaRen.Library.Services.ReportCard;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Transcript;
using ZalsaRen.Windows.Reporting.Hosting;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

public class AcademicReportTests
{
    [Fact]
    public async Task ResultsPage_PicksTheTermAndExam_ShowsTheExamsBroadsheet_AndItsDeadline()
    {
        using var db = new LocalSchool().WithClass().WithMarks(16, 10, 8, 14);
        // The page drops the "All" entry of the session picker and starts on the first term.
        var sessions = await db.Get<IReportCardService>().GetSessionPickerItemsAsync(1, 3, "All Sessions");
        var term = sessions.First(s => !s.IsAllSessions);
        Assert.Equal(Seeded.Term, term.Id);
        var broadsheets = db.Get<IBroadsheetService>();
        var exams = await broadsheets.GetExamPickerItemsAsync(1, term.Id, "All Exams (Session Avg)");
        Assert.True(exams[0].IsAllExams);
        var exam = exams.Single(e => !e.IsAllExams);

        var result = await broadsheets.GetBroadsheetAsync(1, 3, Seeded.Form1, term.Id, exam.Id);
        // Ordering by Position puts Alice ahead of Bob, so with these marks Alice ranks first in
        // the exam.
        Assert.Equal(new[] { Seeded.Alice, Seeded.Bob }, result.Rows.OrderBy(r => r.Position).Select(r => r.StudentId));
        // A pass rate of 1.0 means every ranked pupil passed this exam.
        Assert.Equal(1.0, result.Kpis.PassRate);

        // LoadMarkDeadlineAsync: the exam's real deadline, when one is set.
        var deadlines = db.Get<IMarkDeadlineRepository>();
        // A seeded exam starts with no deadline, so the page has nothing to show until one is set.
        // The set deadline then reads back with the same closing time.
        Assert.Empty(await deadlines.GetDeadlinesAsync(1, [exam.Id]));
        var closes = new DateTime(2026, 11, 30, 18, 0, 0);
        await deadlines.SetDeadlineAsync(1, exam.Id, closes, null, 1);
        Assert.Equal(closes, Assert.Single(await deadlines.GetDeadlinesAsync(1, [exam.Id])).ClosesAt);
    }

    [Fact]
    public async Task MarkCompletionReports_StopOnAnEmptyScope_AndListWhatEachTeacherOwes()
    {
        using var empty = new LocalSchool().WithClass();
        Assert.True((await empty.Get<IMarkCompletionService>().GetScopeAsync(1, 3, Seeded.Term)).HasNothingToReportOn); // NothingEnrolled

        // Only the first of the four marks is entered, giving four enrolments and one entered
        // mark. MathsTeacherSql gives the class at least one assigned teacher, so HasTeachers is
        // true.
        using var db = new LocalSchool().WithClass().WithMarks(12, null, null, null);
        db.Execute(Seeded.MathsTeacherSql);
        var completion = db.Get<IMarkCompletionService>();
        var scope = await completion.GetScopeAsync(1, 3, Seeded.Term, Seeded.Exam);
        Assert.Equal((4, 1, false, true), (scope.Enrolments, scope.Entered, scope.NobodyHasStarted, scope.HasTeachers));

        var rows = await completion.GetCompletionAsync(1, 3, Seeded.Term, Seeded.Exam);
        var teachers = await completion.GetTeachersAsync(1, 3);
        // Completion gives one block for the single class, and the Mathematics row names its
        // assigned teacher.
        var byClass = Assert.Single(MarkReports.Completion(rows, teachers));
        Assert.Equal("Tom Teacher", byClass.Rows.Single(r => r.SubjectTitle == "Mathematics").TeacherNames);
        var progress = Assert.Single(MarkReports.Progress(rows, teachers));
        // There is one group for the teacher, with two marks expected and one entered, so it is
        // not done.
        Assert.Equal((1, 0, 2, 1), (progress.Groups, progress.Done, progress.Expected, progress.Entered));
    }

    [Fact]
    public async Task ReportCards_RankTheWholeYear_AndPrintACardForEachPupilOrOne()
    {
        using var db = new LocalSchool().WithClass().WithMarks(16, 10, 8, 14);
        var cards = db.Get<IReportCardService>();
        var year = await cards.GetClassReportCardAsync(1, 3, Seeded.Form1, "en");
        var alice = year.Rows.Single(r => r.StudentId == Seeded.Alice);
        var bob = year.Rows.Single(r => r.StudentId == Seeded.Bob);
        // The year-long ranking puts Alice first and Bob second, with Alice's annual average
        // rounded to 14.
        Assert.Equal((1, 2), (alice.AnnualPosition, bob.AnnualPosition));
        Assert.Equal(14.0, Math.Round(alice.AnnualAverage, 2));
        // Unlike the results page, the report-card picker keeps the "All" entry in first place.
        Assert.True((await cards.GetSessionPickerItemsAsync(1, 3, "All Sessions"))[0].IsAllSessions);

        // With no pupil and no session given, a card is printed for each of the class's two
        // pupils.
        Assert.Equal(2, (await cards.GetReportCardPrintDataAsync(1, 3, Seeded.Form1, null, null, "en")).Count);
        // Naming Bob and the term narrows the print data to his single card, here in French.
        Assert.Equal(Seeded.Bob, Assert.Single(await cards.GetReportCardPrintDataAsync(1, 3, Seeded.Form1, Seeded.Bob, Seeded.Term, "fr")).StudentId);
    }

    [Fact]
    public async Task TeacherTimetables_ShowOnlyPublishedTimetables_AndATeachersGridNamesTheClasses()
    {
        using var db = new LocalSchool().WithClass();
        var week = await AcademicsTests.TimetableAsync(db);
        var timetables = db.Get<ITimetableService>();
        // A lesson is placed on day 3 in the second period for the maths group and the seeded
        // teacher. It is in a timetable that is not yet published.
        await timetables.SaveEntryAsync(1, new TimetableEntry { TimetableId = week.Form1Timetable, DayOfWeek = 3, TimeSlotId = week.P2, TeachingGroupId = week.MathsGroup, TeacherId = Seeded.Teacher, EntryType = "Lesson" });
        // The timetable type filters ListAsync below, so it must be one of the school's known
        // types.
        var type = (await db.Get<ITimetableRepository>().GetByIdAsync(1, week.Form1Timetable))!.TimetableTypeId;
        Assert.Contains(await db.Get<ITimetableTypeRepository>().GetAllAsync(1), t => t.Id == type);

        // Gathers the grid entries of every published timetable of that type, as the
        // teacher-timetable page does.
        async Task<List<ZalsaRen.Library.Models.DTOs.TimetableEntryDetailDto>> PublishedEntriesAsync()
        {
            var entries = new List<ZalsaRen.Library.Models.DTOs.TimetableEntryDetailDto>();
            foreach (var timetable in (await timetables.ListAsync(1, 3, null, type)).Where(t => t.IsPublished))
                entries.AddRange(await timetables.GetGridAsync(1, timetable.Id));
            return entries;
        }

        // The class timetable is still unpublished, so no entry is listed until PublishAsync runs.
        Assert.Empty(await PublishedEntriesAsync());
        await timetables.PublishAsync(1, week.Form1Timetable);
        var lesson = Assert.Single(await PublishedEntriesAsync(), e => e.TeacherId == Seeded.Teacher && !e.IsBreak);
        Assert.Equal("Tom Teacher", lesson.TeacherName);
        // In a teacher's grid, rows[1] is P2 and Cells[2] is day 3, because cells start at day 1.
        // The cell shows the class code "F1" where a class grid shows the group code, and its
        // teacher field stays empty.
        var (_, rows) = TimetableReports.Grid(await db.Get<ITimeSlotRepository>().GetAllAsync(1), [lesson], forTeacher: true);
        Assert.Equal(("F1", string.Empty), (rows[1].Cells[2].Code, rows[1].Cells[2].Teacher));
    }

    [Fact]
    public async Task Transcripts_CountEachPupilsYears_AndGatherTheTickedPupils()
    {
        using var db = new LocalSchool().WithClass().WithMarks(16, 10, 8, 14);
        var transcripts = db.Get<ITranscriptService>();
        // The cohort is Form 1's pupils in year 3, which are Alice and Bob.
        var cohort = (await db.Get<IStudentRepository>().GetStudentsByClassAsync(1, Seeded.Form1, 3)).Select(s => s.Id).ToList();
        Assert.Equal(new[] { Seeded.Alice, Seeded.Bob }, cohort.Order());
        var enrolments = await transcripts.GetEnrolmentsAsync(1, cohort, [3]);
        // Each pupil has exactly one enrolment for year 3, so each transcript covers one year.
        Assert.All(cohort, s => Assert.Single(enrolments, e => e.StudentId == s));

        // One transcript is produced for each ticked pupil, so two in all.
        var printed = await transcripts.GetTranscriptsAsync(1, cohort, [3], "en");
        Assert.Equal(2, printed.Count);
    }
}
