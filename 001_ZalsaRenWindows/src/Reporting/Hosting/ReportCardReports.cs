/*
 * Turns report-card print data into report documents and sends them to the report runner for
 * preview, and can also preview two sample cards for a chosen design. PreviewAsync builds one
 * document per card through Document, gives each the school prepared by the runner, then lets
 * IssueVerificationCodesAsync overwrite each QR content before the batch is previewed. Document
 * lays subject rows out as category, subject and subtotal lines in one flat list. Primary-level
 * schools get a separate template from ReportCatalog in both previews.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs.ReportCard;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;
namespace ZalsaRen.Windows.Reporting.Hosting
{
    public static class ReportCardReports
    {
        public const string ReportTypeCode = "ReportCard";

        /// <summary>
        /// Does nothing when no IDocumentVerificationService is registered, so each card keeps the
        /// QrContent it was built with. The issuing user stays null unless an initialized
        /// IWriterContext exists. An annual card with no SessionId is sent as session 0. The
        /// average goes in as a whole number of hundredths, rounded away from zero: 13.456 becomes
        /// 1345.6 and then 1346, and a null average becomes 0.
        /// </summary>
        private static async Task IssueVerificationCodesAsync(IServiceProvider services, ISchoolContext schoolContext, IReadOnlyList<(ReportCardPrintData Card, ReportCardDocument Document)> built, string year)
        {
            if (services.GetService<IDocumentVerificationService>() is not { } verification)
                return;
            var issuedBy = services.GetService<IWriterContext>() is { IsInitialized: true } w ? (long?)w.CurrentUserId : null;
            var schoolId = schoolContext.CurrentSchoolId;
            var yearId = schoolContext.CurrentAcademicYearId;
            foreach (var (card, document) in built)
                document.QrContent = await PrintVerification.ForStudentDocumentAsync(verification, VerifiableDocument.ReportCard, schoolId, card.StudentId, card.SessionId ?? 0, yearId, (long)Math.Round((document.Average ?? 0) * 100, MidpointRounding.AwayFromZero), SnapshotOf(document, year), issuedBy);
        }

        /// <summary>
        /// Position and OutOf of 0 or less become null, and the promotion comment is dropped when
        /// no promotion was decided. A constant 20 is passed both as the snapshot's OutOf and
        /// as the third value of every subject entry. Only Subject lines go into the snapshot, so
        /// category and subtotal lines never appear in it.
        /// </summary>
        private static ReportCardSnapshot SnapshotOf(ReportCardDocument document, string year) => new(
            Student: document.StudentName, Class: document.ClassName, Term: document.SessionName, AcademicYear: year,
            Average: document.Average, OutOf: 20, Position: document.Position > 0 ? document.Position : null,
            ClassSize: document.OutOf > 0 ? document.OutOf : null,
            Decision: document.PromotionDecided ? document.PromotionComment : null,
            Remark: string.IsNullOrWhiteSpace(document.OverallRemark) ? null : document.OverallRemark,
            Subjects:
            [
                .. document.Lines.Where(l => l.IsSubject).Select(l => new SnapshotSubject(l.Title, l.Average, 20, l.Coefficient, null, string.IsNullOrWhiteSpace(l.Remark) ? null : l.Remark)),
            ]);

        public static ReportCardDocument Document(ReportCardPrintData data, string photoPath, string academicYear)
        {
            // Exams are sorted by slot so the mark columns match the exam headers. MarkIn reads
            // only slots 1 to 5, and any other slot shows an empty mark.
            var exams = data.Exams.OrderBy(e => e.SlotIndex).ToList();
            var document = new ReportCardDocument
            {
                SessionName = data.SessionId is not null ? data.SessionName : string.Empty,
                StudentName = data.FullName,
                StudentCode = data.StudentCode,
                GovUniqueIdentifier = data.GovUniqueIdentifier,
                Gender = data.Gender,
                DateOfBirth = data.DateOfBirth,
                PlaceOfBirth = data.PlaceOfBirth,
                ClassName = data.ClassName,
                OptionName = data.OptionName,
                AcademicYear = academicYear,
                Photo = !string.IsNullOrWhiteSpace(photoPath) && File.Exists(photoPath) ? ReportImage.FromFile(photoPath) : null,
                QrContent = data.QrContent,
                Exams = [.. exams.Select(e => new ReportCardExam { Name = e.ExamName, Code = e.ExamCode, Total = e.ExamTotal })],
                GrandTotalCoef = data.GrandTotalCoef,
                GrandTotalMarks = data.GrandTotalMarks,
                SubjectsMarked = data.MarkedSubjectCount,
                PromotionDecided = data.Promotion is not null,
                IsPromoted = data.Promotion?.IsPromoted == true,
                PromotionComment = data.Promotion?.Comment ?? string.Empty,
                NextClassName = data.NextClassName,
                OverallRemark = data.OverallRemark,
                OverallRemarkCode = data.OverallRemarkCode,
                RemarkScale = [.. data.RemarkScale.Select(b => new ReportCardRemarkBand { From = b.From, To = b.To, Code = b.Code, Text = b.Text })],
                ClassAverage = data.ClassAverage,
                AnnualAverage = data.AnnualAverage,
                AnnualPosition = data.AnnualPosition,
                FeeBalance = data.FeeBalance,
                Terms = [.. data.SessionSummaries.OrderBy(s => s.DisplayOrder)
                    .Select(s => new ReportCardTerm { Name = s.SessionName, Order = s.DisplayOrder, Average = s.Average, Position = s.Position, OutOf = s.OutOf })],
            };

            // The Position, OutOf and Average set here depend on whether the card is for one
            // session or for the whole year.
            var hasSubjectMarks = data.SubjectRows.Any(r => r.HasMarks);
            if (data.SessionId is { } session)
            {
                // OutOf falls back to the school-wide TotalStudents when the session row is
                // missing or its OutOf is 0. The session average is shown only when at least one
                // subject has marks. For example, a session row with OutOf 0 and 35 total students
                // gives "out of 35".
                var row = data.SessionSummaries.FirstOrDefault(s => s.SessionId == session);
                document.Position = row?.Position ?? 0;
                document.OutOf = row is { OutOf: > 0 } ? row.OutOf : data.TotalStudents;
                document.Average = hasSubjectMarks && row is not null ? row.Average : null;
            }
            else
            {
                // A card with no session takes the annual figures. A missing annual position is
                // stored as 0.
                document.Position = data.AnnualPosition ?? 0;
                document.OutOf = data.TotalStudents;
                document.Average = data.AnnualAverage;
            }

            // Groups keep the order in which their first row appears in SubjectRows; CategoryOrder
            // is part of the key but does not sort the groups. Each group adds one Category line,
            // one line per subject and one Subtotal line, in that order.
            foreach (var group in data.SubjectRows.GroupBy(r => (r.CategoryOrder, r.CategoryName)))
            {
                // Holds one empty mark per exam, each carrying that exam's total. The same list
                // instance is given to both the Category and the Subtotal line of this group.
                var marks = new List<ReportCardMark>(exams.Select(e => ReportCardMark.Of(null, e.ExamTotal)));
                document.Lines.Add(new ReportCardLine
                {
                    Kind = ReportCardLineKind.Category,
                    Title = group.Key.CategoryName,
                    Marks = marks,
                });

                foreach (var row in group)
                {
                    // An unmarked subject still shows its raw exam marks, but its Average and
                    // Total are left null so the card shows no result for it.
                    var marked = row.HasMarks;
                    document.Lines.Add(new ReportCardLine
                    {
                        Kind = ReportCardLineKind.Subject,
                        Code = row.SubjectCode,
                        Title = row.SubjectTitle,
                        Teacher = row.TeacherName,
                        Competence = row.SubjectCompetence,
                        Marks = [.. exams.Select(e => ReportCardMark.Of(MarkIn(row, e.SlotIndex), row.TotalMark))],
                        Coefficient = row.Coefficient,
                        Average = marked ? row.SubjectAverage : null,
                        Total = marked ? row.SubjectTotal : null,
                        Remark = row.RemarkCode,
                    });
                }

                // The category figures are read from the group's first row, so every row in a
                // category is expected to carry the same category totals. A category coefficient
                // of 0 leaves the subtotal with no average, no total and an empty remark.
                var first = group.First();
                var hasTotal = first.CategoryTotalCoef > 0;
                document.Lines.Add(new ReportCardLine
                {
                    Kind = ReportCardLineKind.Subtotal,
                    Title = group.Key.CategoryName,
                    Marks = marks,
                    Coefficient = first.CategoryTotalCoef,
                    Average = hasTotal ? first.CategoryAverage : null,
                    Total = hasTotal ? first.CategoryTotalMarks : null,
                    Remark = hasTotal ? first.CategoryRemarkCode : string.Empty,
                });
            }

            return document;
        }

        /// <summary>
        /// Maps an exam slot to one of the row's five fixed mark fields; a slot outside 1 to 5
        /// gives null.
        /// </summary>
        private static double? MarkIn(ReportCardSubjectRow row, int slot) => slot switch
        {
            1 => row.ExamMark1,
            2 => row.ExamMark2,
            3 => row.ExamMark3,
            4 => row.ExamMark4,
            5 => row.ExamMark5,
            _ => null,
        };

        public static async Task PreviewAsync(IServiceProvider services, IReadOnlyList<ReportCardPrintData> cards, Func<string, string> photoPathOf)
        {
            // An empty batch returns before the runner is prepared, so nothing is opened and no
            // error is raised.
            if (cards.Count == 0)
                return;

            var runner = services.GetRequiredService<IReportRunner>();
            var context = await runner.PrepareAsync(ReportTypeCode)
                ?? throw new InvalidOperationException("The report card design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

            var schoolContext = services.GetRequiredService<ISchoolContext>();
            var year = schoolContext.CurrentAcademicYearName ?? string.Empty;

            // ToList runs the projection once, so photo lookup and document building happen a
            // single time per card before verification codes are issued.
            var built = cards.Select(c =>
            {
                var document = Document(c, photoPathOf(c.StudentCode), year);
                document.School = context.School;
                return (Card: c, Document: document);
            }).ToList();

            // This step must run after Document has set each Average, because the verification
            // code is built from that average and from the snapshot.
            await IssueVerificationCodesAsync(services, schoolContext, built, year);

            var documents = built.Select(b => (object)b.Document).ToList();
            var title = services.GetRequiredService<ILocalizationService>().Translate("ReportCards_Action_Preview", "Report card");
            // The preview title and batch file name come from the first card, so a batch is named
            // after that card's class. For a batch, the class name keeps only letters and digits
            // and gets today's date: "Form 2A" on a given day gives ReportCards_Form2A_ followed
            // by that date as yyyyMMdd.
            var first = built[0].Document;
            runner.Preview(context, new ReportRun
            {
                Documents = documents,
                TemplatePathOverride = PrimaryTemplate(context),
                TitleOf = d => (d as ReportCardDocument)?.StudentName,
                FileNameOf = d => d is ReportCardDocument r ? ExportFileNames.Compose(r.ClassName, r.StudentCode, r.StudentName) : null,
                Title = cards.Count == 1 ? $"{title} – {first.StudentName}" : $"{title} – {first.ClassName} ({cards.Count})",
                FileName = cards.Count == 1 ? "ReportCard_" + cards[0].StudentCode : $"ReportCards_{new string(first.ClassName.Where(char.IsLetterOrDigit).ToArray())}_{DateTime.Now:yyyyMMdd}",
            });
        }

        /// <summary>
        /// Returns null for schools that are not primary, so no template override is passed.
        /// Primary schools get the template ReportCatalog pairs with the selected design code and
        /// school level.
        /// </summary>
        private static string? PrimaryTemplate(ReportRunContext context)
        {
            if (!ReportCatalog.IsPrimary(context.School.Level))
                return null;

            return ReportCatalog.TemplateFor(ReportTypeCode, context.Design.Code, context.School.Level);
        }

        public static async Task PreviewSampleAsync(IServiceProvider services, string templatePath, string designName)
        {
            var runner = services.GetRequiredService<IReportRunner>();
            var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
                ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

            // For a primary school, the chosen template is swapped for its primary counterpart
            // when ReportCatalog has one. Otherwise the given path is used unchanged.
            if (ReportCatalog.IsPrimary(context.School.Level) && ReportCatalog.PrimaryFor(templatePath) is { } forced)
                templatePath = forced;

            var assetDir = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
            // Two sample cards are built, with their images taken from the application's
            // Assets/AppImages folder. The primary variant is used when the school level is
            // primary.
            var samples = ReportCatalog.IsPrimary(context.School.Level)
                ? MarkReportSamples.PrimaryReportCard(2, assetDir)
                : MarkReportSamples.ReportCard(2, assetDir);

            // Each sample gets the school prepared by the runner before it is previewed. Samples
            // skip IssueVerificationCodesAsync, so their QR content is whatever the sample builder
            // set.
            var documents = samples.Select(d =>
            {
                d.School = context.School;
                return (object)d;
            }).ToList();
            var title = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
            runner.Preview(context, new ReportRun
            {
                Documents = documents,
                TemplatePathOverride = templatePath,
                TitleOf = d => (d as ReportCardDocument)?.StudentName,
                FileNameOf = d => d is ReportCardDocument r ? ExportFileNames.Compose(r.ClassName, r.StudentCode, r.StudentName) : null,
                Title = $"{title} – {designName}",
                FileName = "Sample_" + designName,
            });
        }
    }
}
