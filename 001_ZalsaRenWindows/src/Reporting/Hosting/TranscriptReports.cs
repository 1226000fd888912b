/*
 * Turns one student's transcript print data into a TranscriptDocument. The document holds header
 * fields and one block per school year. In each block, Year builds the column list and
 * SubjectLines builds each subject's cells, both walking Sessions and then Exams in the same
 * nested order, so cell i always sits under column i. PreviewAsync prepares the transcript design
 * and builds one document per student. It then stamps each document with a verification code
 * through IssueVerificationCodesAsync, and only then passes the documents to the runner's preview.
 * PreviewSampleAsync skips data and verification, and renders generated sample transcripts with a
 * given design file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs.Transcript;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Builds the academic-transcript document from print data and hands it to the report engine.
/// </summary>
public static class TranscriptReports
{
    /// <summary>
    /// Both previews pass this code to runner.PrepareAsync to pick the transcript design.
    /// </summary>
    public const string ReportTypeCode = "Transcript";

    /// <summary>
    /// The transcript report input for one student, ready for a live print preview.
    ///
    /// <para><see cref="TranscriptDocument.QrContent"/> is left empty here: a verification code is issued in
    /// <see cref="PreviewAsync"/>, once the whole selection is known.</para>
    /// </summary>
    public static TranscriptDocument Document(TranscriptPrintData data, string? photoPath)
    {
        // The photo is loaded only when the path is non-blank and the file exists; otherwise Photo
        // is null and the transcript still builds. Years keep the order of data.Years.
        return new TranscriptDocument
        {
            StudentName = data.FullName,
            StudentCode = data.StudentCode,
            Gender = data.Gender,
            DateOfBirth = data.DateOfBirth,
            PlaceOfBirth = data.PlaceOfBirth,
            Photo = !string.IsNullOrWhiteSpace(photoPath) && File.Exists(photoPath) ? ReportImage.FromFile(photoPath) : null,
            CurrentClass = data.CurrentClassName,
            PeriodLabel = data.PeriodLabel,
            CumulativeAverage = data.CumulativeAverage,
            CumulativeRemark = data.CumulativeRemark,
            Years = data.Years.Select(Year).ToList()
        };
    }

    /// <summary>
    /// One schooling-year block of the transcript table.
    ///
    /// <para>The column layout:
    /// <c>Subject | [Coef] | per period: per exam mark (leaf) + period average | annual average | total | appreciation</c>.
    /// The data arrives as a wide matrix (one row per subject), which this flattens into the 2-row header
    /// (period band over exam/average leaves).</para>
    /// </summary>
    private static TranscriptYear Year(TranscriptYearBlock block)
    {
        // The two-row header: a period band over an exam/average leaf per column. A period's exam columns share that
        // period as their band label.
        var columns = new List<TranscriptColumn>();
        // Each session adds one column per exam and then one average column. For example, sessions
        // with 2 and 3 exams give 3 + 4 = 7 columns.
        foreach (var session in block.Sessions)
        {
            // The short code is preferred, and the full name is used only when the code is blank;
            // exam labels below follow the same rule.
            var term = string.IsNullOrWhiteSpace(session.SessionCode) ? session.SessionName : session.SessionCode;
            columns.AddRange(session.Exams.Select(e => new TranscriptColumn
            {
                Term = term,                                           // the band label shared by the period
                Exam = string.IsNullOrWhiteSpace(e.ExamCode) ? e.ExamName : e.ExamCode
            }));
            // This average column must stay after the session's exams, because SubjectLines
            // appends the period-average cell at the same position.
            columns.Add(new TranscriptColumn { Term = term, IsAverage = true });  // the period average (blank exam)
        }

        // A missing annual position is shown as 0 rather than left null.
        return new TranscriptYear
        {
            AcademicYear = block.AcademicYear,
            ClassName = block.ClassName,
            OptionName = block.OptionName,
            Columns = columns,
            Average = block.AnnualAverage,
            Position = block.AnnualPosition ?? 0,
            ClassSize = block.ClassSize,
            Remark = block.AnnualRemark,
            TotalCoefficient = block.TotalCoefficient,
            TotalMarks = block.TotalMarks,
            Subjects = SubjectLines(block)
        };
    }

    /// <summary>
    /// The subject line for each row, in column order, grouped by their subject category.
    ///
    /// A new category starts a group, and a group's title is emitted as a heading line directly above that group's
    /// subjects; a subject with no category, and so no title, gets no heading.
    /// </summary>
    private static List<TranscriptSubject> SubjectLines(TranscriptYearBlock block)
    {
        var lines = new List<TranscriptSubject>();
        // current starts as null, while a category is never null (at least ""), so the first
        // subject always opens a group.
        string? current = null;
        // Starting at -1 makes the first group's index 0.
        var groupIndex = -1;

        foreach (var subject in block.Subjects)
        {
            // Trimming and mapping null to "" make " Science" and "Science" one category, and
            // treat null and blank categories alike.
            var category = subject.CategoryName?.Trim() ?? string.Empty;
            // Only consecutive runs form a group. The categories Sci, Sci, Arts, Sci give indices
            // 0, 0, 1, 2, and Sci gets two headings.
            if (!string.Equals(category, current, StringComparison.Ordinal))
            {
                current = category;
                groupIndex++;
                // A blank category still uses up a group index but emits no heading line.
                if (category.Length > 0)
                {
                    lines.Add(new TranscriptSubject { IsGroupHeading = true, Title = category, GroupIndex = groupIndex });
                }
            }

            // The cells are padded so that each row is exactly as wide as the column list. A
            // missing session score, or fewer marks than exams, yields null cells instead of a
            // shorter row.
            var cells = new List<TranscriptCell>();
            for (var i = 0; i < block.Sessions.Count; i++)
            {
                var score = i < subject.SessionScores.Count ? subject.SessionScores[i] : null;
                for (var e = 0; e < block.Sessions[i].Exams.Count; e++)
                {
                    // For example, a session with 3 exams and a score holding 2 marks gives cells
                    // [m0, m1, null].
                    cells.Add(new TranscriptCell { Value = score is not null && e < score.ExamMarks.Count ? score.ExamMarks[e] : null });
                }
                // The period average.
                cells.Add(new TranscriptCell { Value = score?.SessionAverage, IsAverage = true });
            }

            lines.Add(new TranscriptSubject
            {
                GroupIndex = Math.Max(0, groupIndex),
                Code = subject.SubjectCode,
                Title = subject.SubjectTitle,
                Coefficient = subject.Coefficient,
                Cells = cells,
                Average = subject.AnnualAverage,
                Total = subject.AnnualTotal,
                Remark = subject.RemarkCode
            });
        }

        return lines;
    }

    /// <summary>Preview the transcripts (one document per student).</summary>
    /// <remarks>
    /// A verification code (and its QR) is issued for every transcript after building the documents and before the
    /// preview shows.
    /// </remarks>
    public static async Task PreviewAsync(
        IServiceProvider services, IReadOnlyList<TranscriptPrintData> transcripts, Func<string, string?> photoPathOf)
    {
        // An empty selection returns before any design is prepared, so no preview opens.
        if (transcripts.Count == 0)
        {
            return;
        }

        var runner = services.GetRequiredService<IReportRunner>();
        // With no template path, a null context means the configured design could not be prepared,
        // and it becomes an exception telling the user to choose it again.
        var context = await runner.PrepareAsync(ReportTypeCode, null)
                      ?? throw new InvalidOperationException("The transcript design chosen in Settings is not available. Choose a design again in Settings > Report designs.");
        var title = services.GetRequiredService<ILocalizationService>().Translate("Transcripts_Report_Title", "Academic transcript");

        // ToList runs the photo lookups and construction once. The same document instances then
        // receive their codes and go into the preview.
        var built = transcripts.Select(t =>
        {
            var document = Document(t, photoPathOf(t.StudentCode));
            document.School = context.School;
            document.Title = title;
            return (Data: t, Document: document);
        }).ToList();

        // Codes must be stamped before the documents list is handed to Preview, because QrContent
        // is set on these exact objects.
        await IssueVerificationCodesAsync(services, built);

        var documents = built.Select(b => (object)b.Document).ToList();
        // built[0] exists because the empty case returned above.
        var first = built[0].Document;

        // One student gets a title with the student's name and a file name with the student's
        // code. Several students get a count in the title, for example "Academic transcript (3)",
        // and a file name with today's date as yyyyMMdd.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TitleOf = d => d is TranscriptDocument t ? t.StudentName : null,
            FileNameOf = d => d is TranscriptDocument t ? ExportFileNames.Compose(t.CurrentClass, t.StudentCode, t.StudentName) : null,
            Title = transcripts.Count == 1 ? $"{title} – {first.StudentName}" : $"{title} ({transcripts.Count})",
            FileName = transcripts.Count == 1 ? $"Transcript_{first.StudentCode}" : $"Transcripts_{DateTime.Now:yyyyMMdd}"
        });
    }

    /// <summary>Issues one code per transcript and stamps it onto the document's <see cref="TranscriptDocument.QrContent"/>.</summary>
    private static async Task IssueVerificationCodesAsync(IServiceProvider services, IReadOnlyList<(TranscriptPrintData Data, TranscriptDocument Document)> built)
    {
        // The verification service is optional. When it is not registered, no codes are issued,
        // QrContent stays empty and the preview still runs.
        var verification = services.GetService<IDocumentVerificationService>();
        if (verification is null)
        {
            return;
        }

        var schoolContext = services.GetRequiredService<Library.Services.ISchoolContext>();
        var userContext = services.GetService<Library.Services.IWriterContext>();
        // issuedBy is null when there is no writer context or it is not initialized.
        long? issuedBy = userContext is { IsInitialized: true } ? userContext.CurrentUserId : null;
        var schoolId = schoolContext.CurrentSchoolId;
        var yearId = schoolContext.CurrentAcademicYearId;

        // Codes are issued one at a time, awaiting each call. The cumulative average is sent as
        // hundredths rounded away from zero: 12.345 gives 1234.5, which becomes 1235, and a null
        // average gives 0.
        foreach (var (data, document) in built)
        {
            // The cumulative figures the printed transcript shows, fixed at issue so a later edit never changes them.
            document.QrContent = await PrintVerification.ForStudentDocumentAsync(
                verification, VerifiableDocument.Transcript,
                schoolId, data.StudentId, 0, yearId,
                (long)Math.Round((document.CumulativeAverage ?? 0) * 100, MidpointRounding.AwayFromZero),
                new ReportCardSnapshot(
                    Student: document.StudentName,
                    Class: document.CurrentClass,
                    Term: document.PeriodLabel,
                    AcademicYear: schoolContext.CurrentAcademicYearName ?? string.Empty,
                    Average: document.CumulativeAverage,
                    OutOf: 20d,
                    Position: null,
                    ClassSize: null,
                    Decision: null,
                    Remark: string.IsNullOrWhiteSpace(document.CumulativeRemark) ? null : document.CumulativeRemark,
                    Subjects: null),
                issuedBy);
        }
    }

    /// <summary>The design-studio sample for the transcript (two sample students), rendered with the supplied archived design.</summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // A template that cannot be prepared raises an exception naming its path.
        var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
                      ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");
        // The sample images are read from Assets/AppImages under the application base directory.
        var assets = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");

        // The two sample documents get the design's school but no verification codes.
        var documents = MarkReportSamples.Transcript(2, assets)
            .Select(d => { d.School = context.School; return (object)d; })
            .ToList();

        var title = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
        // TemplatePathOverride makes the runner render with the supplied design file rather than
        // the configured one.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TemplatePathOverride = templatePath,
            TitleOf = d => d is TranscriptDocument t ? t.StudentName : null,
            FileNameOf = d => d is TranscriptDocument t ? ExportFileNames.Compose(t.CurrentClass, t.StudentCode, t.StudentName) : null,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}"
        });
    }
}
