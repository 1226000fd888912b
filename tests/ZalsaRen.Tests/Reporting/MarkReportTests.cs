/*
 * Report jobs: the mark reports, from the school's approved marks through the
 * library's services and the *Reports facades to the exported PDF.
 */
using Xunit;
using ZalsaRen.Library.Services.Broadsheet;
using ZalsaRen.Library.Services.MarkCompletion;
using ZalsaRen.Library.Services.ReportCard;
using ZalsaRen.Library.Services.Transcript;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Tests.Support;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Reporting.Hosting;

namespace ZalsaRen.Tests.Reporting;

/// <summary>
/// Runs each mark report from start to end. Library services build print data from the seeded
/// marks, a *Reports facade previews it, and the assertions read the PDF text, the run's documents
/// and, for report cards and transcripts, the verification service. Every test starts from
/// WithMarks, so the class, exam, maths teacher and four approved marks are already in place. One
/// test then changes rows with SQL to create a pending mark and an out-of-range mark before calling
/// the services.
/// </summary>
public class MarkReportTests
{
    /// <summary>Alice 16 in Maths and 10 in English, Bob 8 and 14, all approved, and Form 1's Maths teacher.</summary>
    private static ReportApp WithMarks()
    {
        var app = new ReportApp().WithTeacher();
        // The arguments are Alice's Maths, Alice's English, Bob's Maths and Bob's English. None is
        // null, so MarksSql's CASE writes all four rows as Approved.
        app.School.WithMarks(16, 10, 8, 14);
        return app;
    }

    [Fact]
    public async Task ReportCards_PrintOneCardPerPupil_WithAVerifiableCode()
    {
        using var app = WithMarks();
        // The arguments are school 1, year 3, Form 1, null for the student (the whole class; the
        // primary test passes Seeded.Alice in this place), the first term, and English.
        var cards = await app.Get<IReportCardService>().GetReportCardPrintDataAsync(1, 3, Seeded.Form1, null, Seeded.Term, "en");

        await ReportCardReports.PreviewAsync(app.Services, cards, _ => "");

        var (pages, text) = await app.Pdf();
        // Two pupils give two pages, one card each.
        Assert.Equal(2, pages);
        Assert.Contains("Alice", text);
        Assert.Contains("Bob", text);
        Assert.Contains("Mathematics", text);
        var alice = app.Previews[0].Run.Documents.Cast<ReportCardDocument>().Single(d => d.StudentName.Contains("Alice"));
        // Alice's average is weighted by coefficient: (16×4 + 10×2) / (4 + 2) = 84 / 6 = 14.0,
        // checked to two decimal places. An unweighted mean would be 13.
        Assert.Equal(14.0, alice.Average!.Value, 2);
        // The code must start with the upper-cased verification base URL from LocalSchool's
        // configuration. It must then resolve through the verification service to Confirmed.
        Assert.StartsWith("HTTPS://VERIFY.ZALSAREN.TEST/V/", alice.QrContent);
        Assert.Equal(VerificationOutcome.Confirmed, (await app.Get<IDocumentVerificationService>().VerifyAsync(alice.QrContent!)).Outcome);
    }

    [Fact]
    public async Task ReportCards_OfAPrimarySchool_UseThePrimaryTemplateOfTheChosenDesign()
    {
        using var app = WithMarks();
        // Changing the seeded school's Level from Secondary to Primary must make the preview
        // choose the primary template, which shows in TemplatePathOverride.
        app.School.Execute("UPDATE schools SET Level = 'Primary'");
        var cards = await app.Get<IReportCardService>().GetReportCardPrintDataAsync(1, 3, Seeded.Form1, Seeded.Alice, Seeded.Term, "en");

        await ReportCardReports.PreviewAsync(app.Services, cards, _ => "");

        Assert.Equal("ReportCard/Primary/ReportCard.Primary.Default.smrt.json", app.Previews[0].Run.TemplatePathOverride);
        Assert.Contains("Alice", (await app.Pdf()).Text);
    }

    [Fact]
    public async Task Transcript_PrintsEachYearsSubjects_WithAVerifiableCode()
    {
        using var app = WithMarks();
        // Asks for school 1, only Alice, only year 3, in English.
        var transcripts = await app.Get<ITranscriptService>().GetTranscriptsAsync(1, [Seeded.Alice], [3], "en");

        await TranscriptReports.PreviewAsync(app.Services, transcripts, _ => null);

        var text = (await app.Pdf()).Text;
        Assert.Contains("Alice", text);
        // 2026/2027 is the label expected for academic year 3, the only year requested.
        Assert.Contains("2026/2027", text);
        Assert.Contains("Mathematics", text);
        // Only the transcript's QR prefix is checked; unlike the report card test, this one does
        // not resolve the code through the verification service.
        Assert.StartsWith("HTTPS://VERIFY.ZALSAREN.TEST/V/", Assert.IsType<TranscriptDocument>(app.Previews[0].Run.Documents[0]).QrContent);
    }

    [Fact]
    public async Task Broadsheet_PrintsEveryPupilsMarksPerSubject()
    {
        using var app = WithMarks();
        var result = await app.Get<IBroadsheetService>().GetBroadsheetAsync(1, 3, Seeded.Form1, Seeded.Term, null);

        // The class name, class code and term name are passed as text alongside the grid the
        // service built.
        await BroadsheetReports.PreviewAsync(app.Services, result, "Form 1", "F1", "First Term", "");

        var text = (await app.Pdf()).Text;
        Assert.Contains("Form 1", text);
        // The broadsheet names subjects by their code, MATH, not by their title.
        Assert.Contains("MATH", text);
        Assert.Contains("Alice", text);
        Assert.Contains("Bob", text);
    }

    [Fact]
    public async Task Marksheets_PrintOneSheetPerSubjectOfTheClass_OrOfTheTeacher()
    {
        using var app = WithMarks();

        // ClassSheetsAsync gathers Form 1's sheets and the preview prints them. Two registered
        // subjects give two pages.
        await StudentMarkReports.PreviewMarksheetsAsync(app.Services, "Form 1", "F1", await StudentMarkReports.ClassSheetsAsync(app.Services, Seeded.Form1));
        var (pages, text) = await app.Pdf();
        Assert.Equal(2, pages);
        Assert.Contains("Mathematics", text);
        Assert.Contains("English", text);
        // Tom Teacher comes from the subjectteachers row for Maths in Form 1.
        Assert.Contains("Tom Teacher", text);

        // The teacher variant for employee 201 must give a single sheet, Maths with both Form 1
        // students, because the seed assigns no teacher to English.
        await StudentMarkReports.PreviewTeacherMarksheetsAsync(app.Services, "Tom Teacher", await StudentMarkReports.TeacherSheetsAsync(app.Services, 201));
        var teachers = Assert.IsType<MarksheetDocument>(Assert.Single(app.Previews[1].Run.Documents));
        Assert.Equal(("Mathematics", 2), (teachers.SubjectTitle, teachers.Students.Count));
        Assert.Contains("Alice", (await app.Pdf()).Text);
    }

    [Fact]
    public async Task FormB_ListsThePupilsCoursesPerSession()
    {
        using var app = WithMarks();

        // The source carries only the student and class ids and display fields. First Term and
        // both subjects must still appear, so the session and courses come from the database.
        await StudentMarkReports.PreviewFormBAsync(app.Services, [new FormBStudentSource(Seeded.Alice, Seeded.Form1, "Alice Abena", "S1", "Form 1", "General")]);

        var text = (await app.Pdf()).Text;
        Assert.Contains("Alice Abena", text);
        Assert.Contains("First Term", text);
        Assert.Contains("Mathematics", text);
        Assert.Contains("English", text);
    }

    [Fact]
    public async Task MarkCompletion_Progress_AndSuspiciousMarks_PrintWhatTheLibraryFinds()
    {
        using var app = WithMarks();
        // Alice's Maths mark becomes 25 out of a total of 20, and her English mark becomes pending
        // with no value. These rows set up the suspicious case and the missing case that are
        // checked below.
        app.School.Execute("UPDATE courseenrollment SET StudentMark = 25 WHERE Id = 1000; UPDATE courseenrollment SET StudentMark = NULL, MarkStatus = 'Pending' WHERE Id = 1001");
        var completion = app.Get<IMarkCompletionService>();
        var rows = await completion.GetCompletionAsync(1, 3, Seeded.Term);
        var teachers = await completion.GetTeachersAsync(1, 3);

        // For this data the facade returns 2, and English, whose mark is now missing, must appear
        // in the text.
        Assert.Equal(2, await MarkReports.PreviewCompletionAsync(app.Services, rows, teachers, "First Term"));
        var text = (await app.Pdf()).Text;
        Assert.Contains("English", text);
        Assert.Contains("Tom Teacher", text);

        Assert.Equal(1, await MarkReports.PreviewProgressAsync(app.Services, rows, teachers, "First Term"));
        Assert.Contains("Tom Teacher", (await app.Pdf()).Text);

        // Only the Maths mark of 25 out of 20 is reported, so the count is 1 and 25 appears in the
        // text.
        Assert.Equal(1, await MarkReports.PreviewSuspiciousAsync(app.Services, await completion.GetSuspiciousMarksAsync(1, 3, Seeded.Term), teachers, "First Term"));
        text = (await app.Pdf()).Text;
        Assert.Contains("Mathematics", text);
        Assert.Contains("25", text);
    }

    [Fact]
    public async Task MarkReminders_WriteOneLetterPerTeacher_ListingOnlyWhatIsMissing()
    {
        using var app = WithMarks();

        // Each source ends with two counts. They differ only for Tom's Maths (2 and 1). Where they
        // match, as for Tom's English and Ann's Physics, nothing is outstanding.
        var letters = await MarkReminderReports.PreviewAsync(app.Services,
        [
            new MarkReminderSource(201, "Tom Teacher", "Form 1", "Mathematics", "Sequence 1", 2, 1),
            new MarkReminderSource(201, "Tom Teacher", "Form 1", "English", "Sequence 1", 2, 2),
            new MarkReminderSource(202, "Ann Done", "Form 2", "Physics", "Sequence 1", 3, 3),
        ], "First Term", new DateTime(2026, 11, 30));

        // Only Tom has a gap, so there is one letter, listing Maths but not English, and Ann gets
        // no letter.
        Assert.Equal(1, letters);
        var text = (await app.Pdf()).Text;
        Assert.Contains("Tom Teacher", text);
        Assert.Contains("Mathematics", text);
        Assert.DoesNotContain("English", text);
        Assert.DoesNotContain("Ann Done", text);
    }
}
