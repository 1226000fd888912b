/*
 * Report jobs: student ID and access cards, admission and attendance certificates, and
 * the general and teacher timetables, through their *Reports facades to PDF.
 */
using Xunit;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Tests.Support;
using ZalsaRen.Windows.Reporting.Documents.IdCards;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Reporting.Hosting;

namespace ZalsaRen.Tests.Reporting;

/// <summary>
/// Prints pupil documents and timetables through their facades and checks both the PDF and the run
/// behind it. The card and certificate tests loop over the kinds, read the latest run with
/// Previews[^1] and confirm each QR code through the verification service. The timetable test
/// inserts two time slots and builds teaching groups and class timetables from the seeded
/// registrations. It then places one lesson and prints the class grid and the teacher grid.
/// </summary>
public class PupilReportTests
{
    [Fact]
    public async Task StudentCards_PrintEachPupilsCard_WithAVerifiableCode()
    {
        using var app = new ReportApp();
        // Bob is copied from Alice's record with a with-expression that changes only the name,
        // code and id, so both pupils share every other field.
        var alice = new StudentCardSource("Alice Abena", "S1", "Form 1", "2012-03-04", "Buea", "Female", null, StudentId: Seeded.Alice);
        var pupils = new[] { alice, alice with { FullName = "Bob Bello", StudentCode = "S2", StudentId = Seeded.Bob } };

        // Each pair is a card kind and the number of pages it prints per pupil: two for the ID
        // card and one for the access card. With two pupils that gives 4 and 2 pages.
        foreach (var (kind, sides) in new[] { (StudentCardReports.IdCard, 2), (StudentCardReports.AccessCard, 1) })
        {
            await StudentCardReports.PreviewAsync(app.Services, kind, pupils, batch: true);
            var run = app.Previews[^1].Run;
            // A batch run starts with sheets, and the card at document index 1 must verify as
            // Confirmed.
            Assert.True(run.StartWithSheets);
            var card = Assert.IsType<StudentIdCardDocument>(run.Documents[1]);
            Assert.Equal(VerificationOutcome.Confirmed, (await app.Get<IDocumentVerificationService>().VerifyAsync(card.QrContent)).Outcome);
            var (pages, text) = await app.Pdf();
            Assert.Equal(2 * sides, pages);
            Assert.Contains("Bob Bello", text);
            Assert.Contains("S2", text);
        }
    }

    [Fact]
    public async Task Certificates_StateTheAdmissionOrAttendance_WithAVerifiableCode()
    {
        using var app = new ReportApp();
        var alice = new StudentLetterSource("Alice Abena", "S1", "Form 1", "General", StudentId: Seeded.Alice);

        // Every kind in All is previewed in turn. The title check after the loop reads the first
        // two runs, so All must hold at least two kinds.
        foreach (var kind in StudentLetterReports.All)
        {
            await StudentLetterReports.PreviewAsync(app.Services, kind, [alice]);
            var letter = Assert.IsType<StudentCertificateDocument>(app.Previews[^1].Run.Documents[0]);
            Assert.Equal(VerificationOutcome.Confirmed, (await app.Get<IDocumentVerificationService>().VerifyAsync(letter.QrContent)).Outcome);
            var text = (await app.Pdf()).Text;
            Assert.Contains("Alice Abena", text);
            Assert.Contains("Form 1", text);
            // 2026/2027 is the label expected for year 3, which LocalSchool marks as the current
            // year.
            Assert.Contains("2026/2027", text);
        }
        // Different certificate kinds must produce runs with different titles.
        Assert.NotEqual(app.Previews[0].Run.Title, app.Previews[1].Run.Title);
    }

    [Fact]
    public async Task Timetables_PlaceEachLessonInItsDayAndPeriod_ForTheClassAndForTheTeacher()
    {
        using var app = new ReportApp().WithTeacher();
        // Two lesson periods that are not breaks, P1 from 08:00 and P2 from 09:00, ordered by
        // SlotOrder.
        app.School.Execute("""
            INSERT INTO timeslots (Id, SchoolId, Name, StartTime, EndTime, SlotOrder, IsBreak) VALUES (711, 1, 'P1', '08:00', '09:00', 1, 0), (712, 1, 'P2', '09:00', '10:00', 2, 0);
            """);
        // Teaching groups are built from subject registration, which gives F1-MATH, and the class
        // timetables are built from those groups.
        await app.Get<ITeachingGroupService>().GenerateFromSubjectRegistrationAsync(1, 3);
        var service = app.Get<ITimetableService>();
        await service.GenerateClassTimetablesAsync(1, 3);
        // The generated rows' ids are not chosen by the test, so they are read back by class and
        // by group name.
        var form1 = app.School.Scalar<long>("SELECT Id FROM timetables WHERE ClassId = 31");
        var maths = app.School.Scalar<long>("SELECT Id FROM teachinggroups WHERE Name = 'F1-MATH'");
        // Places Maths for teacher 201 on day 2 in slot 712 (09:00 to 10:00). Day 2 must print as
        // Tuesday in the teacher's timetable below.
        Assert.True((await service.SaveEntryAsync(1, new TimetableEntry { TimetableId = form1, TeachingGroupId = maths, TeacherId = 201, DayOfWeek = 2, TimeSlotId = 712 })).Success);
        var entries = (await service.GetGridAsync(1, form1)).ToList();

        await TimetableReports.PreviewGeneralAsync(app.Services, "Form 1", await app.Get<ITimeSlotRepository>().GetAllAsync(1), entries);
        var text = (await app.Pdf()).Text;
        Assert.Contains("F1-MATH", text);
        Assert.Contains("09:00", text);

        // The teacher timetable is given only employee 201's entries, filtered here from the class
        // grid.
        await TimetableReports.PreviewTeacherAsync(app.Services, "Form 1", "Tom Teacher", entries.Where(e => e.TeacherId == 201));
        text = (await app.Pdf()).Text;
        Assert.Contains("Tom Teacher", text);
        Assert.Contains("Tuesday", text);
    }
}
