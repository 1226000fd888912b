/*
 * Report engine jobs: the shipped catalogue compiles and renders, the school's
 * choices (design, letterhead, patch, branding, signing) reach the printed page, and the renderers,
 * imposition and signature cleaning keep their rules.
 */
using ClosedXML.Excel;
using SkiaSharp;
using Xunit;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Tests.Support;
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Documents;
using ZalsaRen.Windows.Reporting.Documents.Finance;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Reporting.Renderers.Excel;
using ZalsaRen.Windows.Reporting.Renderers.Image;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Tests.Reporting;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary folder here and
/// loses it again through Dispose.
/// </summary>
public class EngineTests : IDisposable
{
    /// <summary>The test's own folder for what it writes, removed after it whether it passed or not.</summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zalsaren-engine-").FullName;

    /// <summary>
    /// The delete is recursive, so whatever the test wrote under the folder goes with it: PDFs,
    /// workbooks, subfolders and links.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// These sample pictures sit beside the test binaries and are handed to
    /// SampleDocuments.ForTemplate, which builds the sample data.
    /// </summary>
    private static readonly string Images = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");

    /// <summary>
    /// Every render in this class goes through this context: English strings and a fixed printer
    /// name. The letterhead stays null unless one is passed, so most renders print with no
    /// letterhead.
    /// </summary>
    private static ReportContext Context(IReportEngineHost host, CompiledTemplate? letterhead = null) =>
        new(new ReportInfo { Language = "en", PrintedBy = "Ada Admin" }, host.Strings) { Letterhead = letterhead };

    /// <summary>
    /// Resolves a catalogue path to a compiled template through the host, then uses the overload
    /// below.
    /// </summary>
    private static RenderedReport Render(ReportEngineHost host, string path, int samples) =>
        Render(host, host.LoadTemplate(path), samples);

    /// <summary>
    /// Builds `samples` sample documents from the template's own key and data schema, so each
    /// template gets data of the shape it expects. It renders them with no letterhead.
    /// </summary>
    private static RenderedReport Render(ReportEngineHost host, CompiledTemplate template, int samples) =>
        ReportRenderer.Render(host, template, SampleDocuments.ForTemplate(template.Template.Key, template.Template.DataSchema, samples, Images), Context(host));

    /// <summary>A staff list template of one text line.</summary>
    private static string Template(string text, int version = 1) => $$"""
        { "schemaVersion": {{version}}, "name": "t", "key": "t", "reportType": "StaffList", "dataSchema": "StaffListDocument",
          "page": { "width": 150, "height": 20 },
          "sides": [ { "name": "Front", "elements": [ { "type": "text", "x": 2, "y": 2, "width": 146, "height": 9, "text": "{{text}}" } ] } ] }
        """;

    /// <summary>
    /// Being a property with a body, each read builds a new group holding one staff member. Several
    /// tests look for these exact names in the printed text.
    /// </summary>
    private static StaffDepartmentGroup Science => new() { DepartmentName = "Science", Staff = [new StaffLine { FullName = "Grace Tabi", Gender = "Female" }] };

    /// <summary>
    /// Prints every shipped template, letterheads included, to a real PDF with two samples each.
    /// Failures are gathered rather than thrown, so one run names every broken template.
    /// </summary>
    [Fact]
    public void EveryCatalogueTemplate_CompilesAndPrintsItsSamples_UnderEachLetterhead()
    {
        using var host = ReportEngineHost.ForRendering();
        // Letterheads are compiled once up front, so each template can be paired with one of them
        // in rotation.
        var letterheads = LetterheadCatalog.All.Select(l => host.LoadTemplate(l.TemplatePath)).ToList();
        // Each design can give a main, an alternate and a primary path. OfType<string> drops the
        // null ones and Distinct stops a shared file from printing twice; the 124 checked at the
        // end counts paths after both steps.
        var paths = ReportCatalog.All.SelectMany(d => new[] { d.TemplatePath, d.AlternateTemplatePath, d.PrimaryTemplatePath })
            .Concat(LetterheadCatalog.All.Select(l => l.TemplatePath)).OfType<string>().Distinct().ToList();
        var failures = new List<string>();
        // The index does three jobs. It picks the letterhead as i % count, so with 3 letterheads
        // template 4 prints under letterheads[1]. It also names the PDF file and points to the
        // path named in a failure.
        for (var i = 0; i < paths.Count; i++)
        {
            // The try sits inside the loop, so an exception from one template becomes one line in
            // the failures and the loop goes on.
            try
            {
                var template = host.LoadTemplate(paths[i]);
                var documents = SampleDocuments.ForTemplate(template.Template.Key, template.Template.DataSchema, 2, Images);
                using var rendered = ReportRenderer.Render(host, template, documents, Context(host, letterheads[i % letterheads.Count]));
                var pdf = PdfExporter.Export(rendered.Documents, Path.Combine(_folder, i + ".pdf"), new PdfExportOptions());
                // A template fails when it has no samples or raises any engine warning. It also
                // fails when the exporter's page count differs from the renderer's, or when it
                // gives fewer pages than there are samples, since each sample must print at least
                // one page.
                if (documents.Count == 0 || rendered.Engine.Warnings.Count > 0 || pdf.PageCount != rendered.PageCount || pdf.PageCount < documents.Count)
                    failures.Add($"{paths[i]}: {documents.Count} samples, {pdf.PageCount} pages, {string.Join("; ", rendered.Engine.Warnings)}");
            }
            catch (Exception ex)
            {
                failures.Add($"{paths[i]}: {ex.Message}");
            }
        }
        // Pins the catalogue size, so adding or removing a template means changing this number as
        // well.
        Assert.Equal(124, paths.Count);
        Assert.Empty(failures);
    }

    /// <summary>
    /// Previews one design per report type through the same dispatch the Settings page uses.
    /// DistinctBy keeps the first design listed for each type.
    /// </summary>
    [Fact]
    public async Task EveryReportTypesSamplePreview_PrintsThroughItsOwnFacade()
    {
        using var app = new ReportApp();
        var failures = new List<string>();
        foreach (var design in ReportCatalog.All.DistinctBy(d => d.ReportType))
        {
            try
            {
                await PreviewSampleAsync(app.Services, design.ReportType, design.TemplatePath, design.Name);
                // Previews[^1] is the preview this step just recorded. The check makes sure the
                // facade passed on the design's own template path as the override and that the PDF
                // has pages.
                if (app.Previews[^1].Run.TemplatePathOverride != design.TemplatePath || (await app.Pdf()).Pages == 0)
                    failures.Add(design.ReportType);
            }
            catch (Exception ex)
            {
                failures.Add($"{design.ReportType}: {ex.Message}");
            }
        }
        // Once failures is empty, this means exactly 33 distinct report types were each previewed
        // once.
        Assert.Equal(33, app.Previews.Count + failures.Count);
        Assert.Empty(failures);
    }

    /// <summary>The Settings page's "preview a sample" dispatch (ManagementSettingsPageViewModel, a WPF page).</summary>
    private static Task PreviewSampleAsync(IServiceProvider services, string type, string path, string name) =>
        StudentCardReports.Find(type) is { } card ? StudentCardReports.PreviewSampleAsync(services, card, path, name)
        : StudentLetterReports.Find(type) is { } letter ? StudentLetterReports.PreviewSampleAsync(services, letter, path, name)
        : ReceiptReports.IsReceipt(type) ? ReceiptReports.PreviewSampleAsync(services, type, path, name)
        : type switch
        {
            "FeeRequest" => FeeRequestReports.PreviewSampleAsync(services, path, name, null),
            "MarkReminderLetter" => MarkReminderReports.PreviewSampleAsync(services, path, name),
            "Payslip" => PayslipReports.PreviewSampleAsync(services, path, name),
            "UserCredentialSlip" => CredentialSlipReports.PreviewSampleAsync(services, path, name),
            "ClassStudentList" or "ClassSubjectList" => ClassListReports.PreviewSampleAsync(services, type, path, name),
            "StaffList" => StaffListReports.PreviewSampleAsync(services, path, name),
            "UserCredentials" => UserCredentialListReports.PreviewSampleAsync(services, path, name),
            "FeeControl" or "FeeSummary" => FeeReports.PreviewSampleAsync(services, type, path, name),
            "IncomeStatement" or "ExpenditureStatement" or "IncomeExpenditureStatement" => StatementReports.PreviewSampleAsync(services, type, path, name),
            "PayrollRegister" or "PayrollBankTransfer" => PayrollListReports.PreviewSampleAsync(services, type, path, name),
            "SuspiciousMarks" or "MarkTeacherProgress" or "MarkCompletion" => MarkReports.PreviewSampleAsync(services, type, path, name),
            "Marksheet" or "StudentFormB" => StudentMarkReports.PreviewSampleAsync(services, type, path, name),
            "StaffDetails" => StaffDetailsReports.PreviewSampleAsync(services, path, name),
            "GeneralTimetable" or "TeacherTimetable" => TimetableReports.PreviewSampleAsync(services, type, path, name),
            "ReportCard" => ReportCardReports.PreviewSampleAsync(services, path, name),
            "Broadsheet" => BroadsheetReports.PreviewSampleAsync(services, path, name),
            "Transcript" => TranscriptReports.PreviewSampleAsync(services, path, name),
            _ => throw new NotSupportedException(type),
        };

    /// <summary>
    /// Builds a private root holding only test templates. Fonts and Strings are linked from the
    /// shipped Reporting folder so the host can start from it.
    /// </summary>
    [Fact]
    public void LoadTemplate_RefusesBrokenOrForeignFiles_AndRecompilesAnEditedOne()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "Reporting");
        Directory.CreateSymbolicLink(Path.Combine(_folder, "Fonts"), Path.Combine(shipped, "Fonts"));
        Directory.CreateSymbolicLink(Path.Combine(_folder, "Strings"), Path.Combine(shipped, "Strings"));
        var templates = Directory.CreateDirectory(Path.Combine(_folder, "Templates")).FullName;
        File.WriteAllText(Path.Combine(templates, "good.smrt.json"), Template("{Title}"));
        File.WriteAllText(Path.Combine(templates, "unknown-field.smrt.json"), Template("{Nope}"));
        File.WriteAllText(Path.Combine(templates, "newer.smrt.json"), Template("{Title}", version: 2));
        // The host is rooted at the test folder, so template paths are read relative to its
        // Templates subfolder.
        using var host = ReportEngineHost.ForRendering(_folder);

        var first = host.LoadTemplate("good.smrt.json");
        // Loading the same unchanged file a second time hands back the same compiled instance.
        Assert.Same(first, host.LoadTemplate("good.smrt.json"));
        // Moving the last-write time one minute ahead is enough for the next load to compile a new
        // instance instead of reusing the cached one.
        File.SetLastWriteTimeUtc(Path.Combine(templates, "good.smrt.json"), DateTime.UtcNow.AddMinutes(1));
        Assert.NotSame(first, host.LoadTemplate("good.smrt.json"));

        // An expression naming a field the StaffListDocument schema lacks is refused at load time.
        // The exception message names the field.
        Assert.Contains("Nope", Assert.Throws<InvalidOperationException>(() => host.LoadTemplate("unknown-field.smrt.json")).Message);
        // A file written with schemaVersion 2 is refused as a format error.
        Assert.Throws<TemplateFormatException>(() => host.LoadTemplate("newer.smrt.json"));
        Assert.Throws<FileNotFoundException>(() => host.LoadTemplate("missing.smrt.json"));
        // A relative path that climbs out of Templates is refused with ArgumentException, even
        // though it points inside the host's own root.
        Assert.Throws<ArgumentException>(() => host.LoadTemplate("../Strings/report-strings.json"));
    }

    /// <summary>
    /// Each row compiles a one-line template against StaffListDocument and prints one document
    /// (Title "Staff", the Science group). The text is then read back from the PDF. Rows four and
    /// six expect out-of-range indexes, division by zero and member access on a list to print
    /// blank. In row six even the brackets vanish after Trim. Row five expects a true comparison to
    /// print as "Yes".
    /// </summary>
    [Theory] // the expression rules every template rests on
    [InlineData("{Departments[0].DepartmentName}: {Departments[0].Staff[0].FullName}", "Science: Grace Tabi")]
    [InlineData("{count(Departments, d => d.Count > 0)} of {DepartmentCount}, {sum(Departments, d => d.Men)} men", "1 of 1, 0 men")]
    [InlineData("{money(1500)} = {words(1500)}", "1 500 FCFA = One thousand five hundred francs CFA")]
    [InlineData("[{Departments[3].DepartmentName}{StaffCount / 0}]", "[]")]
    [InlineData("{StaffCount > 0 ? upper(Title) : 'none'} {Women > 0} {t('Footer_Page')}", "STAFF Yes Page")]
    [InlineData("[{(Women > 5 ? Departments[0] : Departments).DepartmentName}]", "")]
    public void Expressions_ReadTheDocument_AndPrintMissingValuesBlank(string text, string printed)
    {
        using var host = ReportEngineHost.ForRendering();
        var compiled = CompiledTemplate.Compile(TemplateSerializer.Deserialize(Template(text)), DocumentSchemas.Get("StaffListDocument"), host.Strings, host.Fonts);
        using var rendered = ReportRenderer.Render(host, compiled, [new StaffListDocument { Title = "Staff", Departments = [Science] }], Context(host));
        var path = Path.Combine(_folder, "e.pdf");

        PdfExporter.Export(rendered.Documents, path, new PdfExportOptions());

        // Compilation reported no errors, so the blanks in the expected text come from values
        // missing at render time, not from rejected expressions.
        Assert.False(compiled.HasErrors);
        // Surrounding whitespace from PDF text extraction is trimmed before comparing.
        Assert.Equal(printed, ReportApp.PdfText(path).Trim());
    }

    /// <summary>
    /// A design and letterhead saved through IReportDesignService must reach the preview context
    /// and pick the template that prints.
    /// </summary>
    [Fact]
    public async Task TheSchoolsChosenDesignAndLetterhead_PickTheTemplate()
    {
        using var app = new ReportApp();
        var designs = app.Get<IReportDesignService>();
        var classic = (await designs.GetDesignsAsync("StaffList")).Single(d => d.Code == "Classic");
        await designs.SetSelectedDesignAsync("StaffList", classic.Id);
        await designs.SetLetterheadAsync("StaffList", "Modern");

        await StaffListReports.PreviewAsync(app.Services, [Science]);

        // Single also proves the facade ran exactly one preview.
        var (context, _) = Assert.Single(app.Previews);
        Assert.Equal(("StaffList/StaffList.Classic.smrt.json", LetterheadCatalog.Modern), (context.Design.TemplatePath, context.Letterhead));
        Assert.Contains("GRACE TABI", (await app.Pdf()).Text.ToUpperInvariant());
        // TemplateFor takes a type, a design code and a level. "Primary" resolves into a Primary
        // subfolder, "Secondary" to the plain file, and a design code a type lacks gives null.
        Assert.Equal("ReportCard/Primary/ReportCard.Primary.Classic.smrt.json", ReportCatalog.TemplateFor("ReportCard", "Classic", "Primary"));
        Assert.Equal("ReportCard/ReportCard.Classic.smrt.json", ReportCatalog.TemplateFor("ReportCard", "Classic", "Secondary"));
        Assert.Null(ReportCatalog.TemplateFor("Payslip", "Bold", null));
        // AlternateFor works both ways, from the landscape receipt to its portrait twin and back
        // again.
        var portrait = ReportCatalog.AlternateFor("FeeReceipt/FeeReceipt.Bold.smrt.json");
        Assert.Equal("FeeReceipt/FeeReceipt.Bold.Portrait.smrt.json", portrait);
        Assert.Equal("FeeReceipt/FeeReceipt.Bold.smrt.json", ReportCatalog.AlternateFor(portrait!));
    }

    [Fact]
    public async Task ASavedDesignPatch_ChangesThePrint_AndAnUnreadableOneLeavesTheShippedDesign()
    {
        using var app = new ReportApp();
        var type = (await app.Get<IReportTypeRepository>().GetAllAsync()).Single(t => t.Code == "StaffList").Id;
        var overrides = app.Get<IReportDesignOverrideRepository>();
        // The patch hides the element keyed "titleSub". The test expects the year text "2026/2027"
        // to disappear with it.
        await overrides.UpsertAsync(LocalSchool.SchoolId, type, "Default", """{ "elements": { "titleSub": { "hidden": true } } }""", null);

        await StaffListReports.PreviewAsync(app.Services, [Science]);
        Assert.DoesNotContain("2026/2027", (await app.Pdf()).Text);

        // The same row is overwritten with text that is not JSON. The print must fall back to the
        // shipped design, with the year showing again.
        await overrides.UpsertAsync(LocalSchool.SchoolId, type, "Default", "{ not json", null);
        // Invalidate runs before the second preview so the provider reads the stored patch again.
        app.Get<IReportDesignPatchProvider>().Invalidate();
        await StaffListReports.PreviewAsync(app.Services, [Science]);
        Assert.Contains("2026/2027", (await app.Pdf()).Text);
    }

    [Fact]
    public async Task TheSchoolsProfileAndChosenSignatory_HeadAndSignThePrint()
    {
        using var app = new ReportApp();
        var profiles = app.Get<ISchoolReportProfileRepository>();
        var profile = await profiles.GetOrCreateAsync(LocalSchool.SchoolId);
        profile.MinistryEn = "MINISTRY OF TESTING";
        await profiles.UpdateAsync(LocalSchool.SchoolId, profile);
        var signatory = new SchoolSignatory { Kind = "Signature", Name = "Paul Principal", TitleEn = "The Head" };
        // A plain 40×20 black PNG stands in for the scanned signature. It is passed with its size
        // to the protector, which stores it on the signatory.
        app.Get<ISignatureImageProtector>().Protect(signatory, Support.Images.Png(40, 20, SKColors.Black), 40, 20);
        var id = await app.Get<ISchoolSignatoryRepository>().SaveAsync(LocalSchool.SchoolId, signatory);
        // Sets this signatory as the StaffList signer with no stamp. The preview context must then
        // carry a signature, and the page must show the name and title.
        await app.Get<IReportDesignService>().SetSigningAsync("StaffList", id, showStamp: false);

        await StaffListReports.PreviewAsync(app.Services, [Science]);

        var (context, _) = Assert.Single(app.Previews);
        Assert.NotNull(context.School.Signature);
        var text = (await app.Pdf()).Text;
        Assert.Contains("MINISTRY OF TESTING", text);
        Assert.Contains("Paul Principal", text);
        Assert.Contains("The Head", text);
    }

    [Fact]
    public void PdfExport_EncryptsWithThePassword_SplitsPerDocument_AndRefusesEncryptedPdfA()
    {
        using var host = ReportEngineHost.ForRendering();
        using var rendered = Render(host, "StaffList/StaffList.Default.smrt.json", 2);
        var locked = Path.Combine(_folder, "locked.pdf");

        // With a user password set, text extraction without it returns nothing, while with it text
        // comes back.
        PdfExporter.Export(rendered.Documents, locked, new PdfExportOptions { Encryption = new PdfEncryption { UserPassword = "s3cret" } });
        Assert.Empty(ReportApp.PdfText(locked));
        Assert.NotEmpty(ReportApp.PdfText(locked, "s3cret"));

        // Both documents get the same file name, so ExportSeparate must tell them apart. The
        // second becomes "Staff (2).pdf".
        var named = rendered.Documents.Select(d => d with { FileName = "Staff" }).ToList();
        var split = PdfExporter.ExportSeparate(named, Path.Combine(_folder, "split"), new PdfExportOptions());
        Assert.Equal(["Staff.pdf", "Staff (2).pdf"], split.Files.Select(Path.GetFileName));
        Assert.Equal(rendered.PageCount, split.PageCount);

        // PDF/A combined with encryption is refused with ArgumentException before anything is
        // written.
        Assert.Throws<ArgumentException>(() => PdfExporter.Export(rendered.Documents, locked,
            new PdfExportOptions { PdfA = true, Encryption = new PdfEncryption { UserPassword = "x" } }));
    }

    [Fact]
    public void ImageExport_DrawsThePageAtTheAskedResolution()
    {
        using var host = ReportEngineHost.ForRendering();
        using var rendered = Render(host, "StaffList/StaffList.Default.smrt.json", 1);

        // The second argument is the resolution; no format is given here, and the result decodes
        // as a bitmap.
        using var bitmap = SKBitmap.Decode(ImageExporter.Encode(rendered.Documents[0].Pages[0], 100));

        // 827×1170 fits an A4 page of 595×842 points at 100 dpi with sizes rounded up: 595 / 72 ×
        // 100 ≈ 826.4 and 842 / 72 × 100 ≈ 1169.4.
        Assert.Equal((827, 1170), (bitmap.Width, bitmap.Height));
        // x = 413 is about mid-width. Finding any non-white pixel in rows 100–299 there shows
        // content was drawn, not just a blank page.
        Assert.Contains(Enumerable.Range(0, 200).Select(y => bitmap.GetPixel(413, 100 + y)), c => c != SKColors.White);
        // Passing ImageFormat.Jpeg changes the encoding. It is checked by reading the encoded
        // header with SKCodec, not by the file size.
        Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new SKMemoryStream(ImageExporter.Encode(rendered.Documents[0].Pages[0], 50, ImageFormat.Jpeg))).EncodedFormat);
    }

    [Fact]
    public void ExcelExport_WritesOneSheetPerDocumentWithItsRows_ForListsOnly()
    {
        using var host = ReportEngineHost.ForRendering();
        var list = host.LoadTemplate("StaffList/StaffList.Default.smrt.json");
        var path = Path.Combine(_folder, "staff.xlsx");
        var documents = new object[]
        {
            new StaffListDocument { Title = "Staff", Departments = [Science] },
            new StaffListDocument { Title = "Staff", Departments = [new() { DepartmentName = "Arts", Staff = [new StaffLine { FullName = "Ben Okoro" }] }] },
        };

        // Two documents give two worksheets, each holding only its own staff.
        ExcelExporter.Export(list, documents, Context(host), path);

        using var workbook = new XLWorkbook(path);
        Assert.Equal(2, workbook.Worksheets.Count);
        Assert.Contains(workbook.Worksheet(1).CellsUsed(), c => c.GetString() == "Grace Tabi");
        Assert.Contains(workbook.Worksheet(2).CellsUsed(), c => c.GetString() == "Ben Okoro");
        // An ID card template is not a list, so CanExport refuses it.
        Assert.False(ExcelExporter.CanExport(host.LoadTemplate("StudentIdCard/StudentIdCard.Default.smrt.json")));

        // A fee summary's dynamic columns, one per fee, each take the student's cell for their own fee.
        var fees = new FeeSummaryDocument { Title = "Fees", Classes = [new() { ClassName = "Form 1", Fees = [new() { Code = "T1" }, new() { Code = "T2" }],
            Students = [new() { FullName = "Ada Ngu", Cells = [new() { Paid = 1500 }, new() { Paid = 2500 }] }] }] };
        var feesPath = Path.Combine(_folder, "fees.xlsx");
        ExcelExporter.Export(host.LoadTemplate("FeeSummary/FeeSummary.Default.smrt.json"), [fees], Context(host), feesPath);
        using var summary = new XLWorkbook(feesPath);
        // Finds the student's name cell, then takes every used cell on that row. Both fee amounts
        // must appear there.
        var row = summary.Worksheet(1).CellsUsed().Single(c => c.GetString() == "Ada Ngu").WorksheetRow().CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Contains("1500", row);
        Assert.Contains("2500", row);
    }

    [Fact]
    public void Imposition_GangsCardsOnA4Sheets_MirroringTheBacks()
    {
        using var host = ReportEngineHost.ForRendering();
        using var rendered = Render(host, "StudentIdCard/StudentIdCard.Default.smrt.json", 6);
        var fronts = rendered.Documents.Select(d => d.Pages[0]).ToList();
        // 85.6×54 mm is the standard bank-card size. For returns null for sizes with no layout, as
        // shown below, hence the `!`.
        var layout = SheetLayout.For(85.6f, 54f)!;

        // adoptPages: false is passed to both calls, because the same front pages are laid out
        // twice.
        var sheets = Imposition.NUp(fronts, layout, adoptPages: false);
        var backs = Imposition.NUp(fronts, layout, mirrorColumns: true, adoptPages: false);

        // Ten cards fit on each sheet, so the six fronts fill one sheet.
        Assert.Equal((10, 1), (layout.PerSheet, sheets.Count));
        // 595×842 points is A4 portrait.
        Assert.Equal((595, 842), ((int)Math.Round(sheets[0].Width), (int)Math.Round(sheets[0].Height)));
        // The first TransformOp's X translation is where the first card lands on the sheet.
        float FirstCardX(RenderPage sheet) => sheet.Ops.OfType<TransformOp>().First().Matrix.TransX;
        // With mirrored columns the first card moves to the far column, more than 200 points
        // right. This way each back lines up with its front when printed double-sided.
        Assert.True(FirstCardX(backs[0]) > FirstCardX(sheets[0]) + 200);
        using var receipt = Render(host, "FeeReceipt/FeeReceipt.Default.smrt.json", 1);
        // Receipt pages are not card-sized for this layout, so ganging them is refused.
        Assert.Throws<ArgumentException>(() => Imposition.NUp(receipt.Documents[0].Pages, layout, adoptPages: false));
        Assert.Null(SheetLayout.For(90, 60));
        // A 90×60 card has no portrait layout, but asking for landscape returns the shared
        // landscape layout instance.
        Assert.Same(SheetLayout.LandscapeCardsOnA4Landscape, SheetLayout.For(90, 60, SheetOrientation.Landscape));
    }

    [Fact]
    public void SignatureCleaning_MakesThePaperTransparent_AndTrimsToTheInk()
    {
        // Off-white paper, 200×100 pixels. The ink forms an L: a bar across x 50–149, rows 40–44,
        // plus a stem at x 50–54, rows 45–59. Its bounding box is therefore 100×20.
        using var scan = new SKBitmap(200, 100);
        scan.Erase(new SKColor(250, 250, 245));
        for (var x = 50; x < 150; x++) for (var y = 40; y < 60; y++) if (y < 45 || x < 55) scan.SetPixel(x, y, SKColors.Navy);

        var result = SignatureImageCleaner.Clean(SKImage.FromBitmap(scan).Encode(SKEncodedImageFormat.Png, 100).ToArray());

        using var clean = SKBitmap.Decode(result.Png);
        Assert.True(result.Trimmed);
        // The ranges allow a small margin around the 100×20 ink box.
        Assert.InRange(clean.Width, 100, 110);
        Assert.InRange(clean.Height, 20, 30);
        // The bottom-right corner of the trimmed image lies in the empty part of the L, so the
        // paper there must be fully transparent.
        Assert.Equal(0, clean.GetPixel(clean.Width - 1, clean.Height - 1).Alpha);
        // Six rows above the centre falls in the top bar. With no margin, for example, the centre
        // is (50, 10) and (50, 4) lies within bar rows 0–4, so the pixel is fully opaque.
        Assert.Equal(255, clean.GetPixel(clean.Width / 2, clean.Height / 2 - 6).Alpha);
        // An image with no ink comes back flagged as empty.
        Assert.True(SignatureImageCleaner.Clean(Support.Images.Png(20, 20, SKColors.White)).IsEmpty);
    }
}
