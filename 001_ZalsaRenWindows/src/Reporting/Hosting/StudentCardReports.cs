using System.Globalization;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents;
using ZalsaRen.Windows.Reporting.Documents.IdCards;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>One student/staff card report: which shipped template it uses and what a single file is called.</summary>
public sealed record StudentCardKind(
    string ReportTypeCode,
    string  TitleKey,
    string  TitleFallback,
    string  FilePrefix,
    VerifiableDocument Verifiable);


/// <summary>The student-card reports: build the documents from student rows, preview, export.</summary>
public static class StudentCardReports
{
    /// <summary>Student ID card (ULJ UNIK) – stamped with a time-limited check QR.</summary>
    public static readonly StudentCardKind IdCard = new(
        "StudentIdCard", "StudentDetails_Report_IdCard", "Student ID Card", "IdCard", VerifiableDocument.StudentIdCard);

    /// <summary>Staff access card.</summary>
    public static readonly StudentCardKind AccessCard = new(
        "AccessCard", "StudentDetails_Report_AccessCard", "Access Card", "AccessCard", VerifiableDocument.AccessCard);

    /// <summary>All card reports.</summary>
    public static IReadOnlyList<StudentCardKind> All { get; } = [IdCard, AccessCard];

    /// <summary>The card report with the given report type code, or null.</summary>
    public static StudentCardKind? Find(string reportTypeCode) =>
        All.FirstOrDefault(k => string.Equals(k.ReportTypeCode, reportTypeCode, StringComparison.OrdinalIgnoreCase));

    /// <param name="services">Container registered like the application shell's (runner + verification service behind the scenes).</param>
    /// <param name="kind">Which card, e.g. <see cref="IdCard"/> or <see cref="AccessCard"/>.</param>
    /// <param name="students">One row => single preview; several => a batch document.</param>
    /// <param name="batch">Propose a "sheets on A3" batch document for multiple students.</param>
    public static async Task PreviewAsync(
    IServiceProvider services, StudentCardKind kind,
    IReadOnlyList<StudentCardSource> students, bool batch)
    {
        // An empty list returns before any service is resolved. The titles below also read
        // students[0], which relies on this check.
        if (students.Count == 0)
            return;

        var runner = services.GetRequiredService<IReportRunner>();
        // A null template path leaves the choice of design to the runner. A null context becomes
        // an exception whose message sends the user back to Settings.
        var context = await runner.PrepareAsync(kind.ReportTypeCode, null)
            ?? throw new InvalidOperationException(
                $"The {kind.TitleFallback} design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

        var localization = services.GetRequiredService<ILocalizationService>();
        var (yearName, validUntil) = await CurrentYearAsync(services);

        var label = localization.Translate(kind.TitleKey, kind.TitleFallback);
        // Cards keep the order of the student rows because IssueVerificationCodesAsync pairs them
        // by index.
        var cards = students.Select(s => ToDocument(s, context.School, yearName, validUntil)).ToList();

        await IssueVerificationCodesAsync(services, kind, students, cards, yearName, validUntil);

        // With three students in batch mode, the title is the label plus "(3)" and the file name
        // is the prefix plus "s_" and today's yyyyMMdd. A single card uses the prefix and the
        // student code instead. The sheets layout opens only when batch is set and there is more
        // than one row.
        runner.Preview(context, new ReportRun
        {
            Documents = cards.Cast<object>().ToList(),
            TitleOf = d => d is StudentIdCardDocument c ? $"{c.Student.FullName} ({c.Student.Matricule})" : null,
            FileNameOf = d => d is StudentIdCardDocument c
                ? ExportFileNames.Compose(c.Student.ClassName, c.Student.Matricule, c.Student.FullName)
                : null,
            Title = batch ? $"{label} ({students.Count})" : $"{label} – {students[0].FullName}",
            FileName = batch ? $"{kind.FilePrefix}s_{DateTime.Now:yyyyMMdd}" : $"{kind.FilePrefix}_{students[0].StudentCode}",
            StartWithSheets = batch && students.Count > 1,
        });
    }
    
    /// <summary>Preview a shared card design (<paramref name="templatePath"/>) with sample cards – the card
    /// designer's Preview button.</summary>
    public static async Task PreviewSampleAsync(
        IServiceProvider services, StudentCardKind kind, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(kind.ReportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        var (yearName, validUntil) = await CurrentYearAsync(services);
        // The expiry day number is clamped to zero, matching the clamp in
        // IssueVerificationCodesAsync.
        var day = Math.Max(0, DocumentCode.DayNumber(DateOnly.FromDateTime(validUntil)));
        // The six sample cards take their images from Assets/AppImages under the application's
        // base directory.
        var sample = StudentIdCardSamples.Create(6, Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages")).ToList();
        foreach (var card in sample)
        {
            card.School = context.School;
            card.AcademicYear = yearName;
            card.ValidUntil = validUntil;
            // Every sample card gets the same sample QR content for this card kind and expiry day.
            // Nothing is issued through the verification service.
            card.QrContent = SampleVerification.For(kind.Verifiable, 10000142L, day);
        }

        // The design path is passed again as an override, so the preview renders the design being
        // edited.
        runner.Preview(context, new ReportRun
        {
            Documents = sample,
            TemplatePathOverride = templatePath,
            TitleOf = d => d is StudentIdCardDocument c ? c.Student.FullName : null,
            FileNameOf = d => d is StudentIdCardDocument c
                ? ExportFileNames.Compose(c.Student.ClassName, c.Student.Matricule, c.Student.FullName)
                : null,
            Title = $"{services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview")} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }

    /// <summary>
    /// Replaces each card's QrContent with a code issued for the matching student row. The students
    /// and cards lists must have the same length and order.
    /// </summary>
    static async Task IssueVerificationCodesAsync(
        IServiceProvider services, StudentCardKind kind, IReadOnlyList<StudentCardSource> students,
        IReadOnlyList<StudentIdCardDocument> cards, string academicYear, DateTime validUntil)
    {
        // The verification service is optional. When it is absent, the preview goes ahead without
        // codes instead of failing.
        var verification = services.GetService<IDocumentVerificationService>();
        if (verification is null)
            return;

        var schoolContext = services.GetRequiredService<ISchoolContext>();
        var writerContext = services.GetService<IWriterContext>();
        // issuedBy stays null unless a writer context is registered and already initialized.
        var issuedBy = (writerContext is { IsInitialized: true } writer) ? writer.CurrentUserId : (long?)null;
        var schoolId = schoolContext.CurrentSchoolId;
        var yearId = schoolContext.CurrentAcademicYearId;
        var expires = DateOnly.FromDateTime(validUntil);
        // A negative day number is clamped to zero. A zero headline also records no expiry in the
        // snapshot.
        var headline = DocumentCode.DayNumber(expires);
        if (headline < 0)
            headline = 0;

        for (var i = 0; i < cards.Count; i++)
        {
            // Rows with a StudentId of zero or below get no issued code and keep an empty QR.
            if (students[i].StudentId <= 0)
                continue;

            cards[i].QrContent = await PrintVerification.ForStudentDocumentAsync(
                verification, kind.Verifiable, schoolId, students[i].StudentId, yearId, yearId, headline,
                new CardSnapshot(cards[i].Student.FullName, cards[i].Student.ClassName, academicYear, headline > 0 ? expires : null),
                issuedBy);
        }
    }

    /// <summary>
    /// Builds one card with an empty QR placeholder and the school's phone as the emergency number.
    /// A blank UNIK becomes null and any other is trimmed. The photo is loaded only when the file
    /// exists, so a missing file leaves no photo instead of failing.
    /// </summary>
    internal static StudentIdCardDocument ToDocument(StudentCardSource s, Documents.Common.SchoolIdentity school, string yearName, DateTime validUntil) => new()
    {
        School = school,
        AcademicYear = yearName,
        ValidUntil = validUntil,
        QrContent = string.Empty,
        EmergencyPhone = school.Phone,
        Student = new StudentCardDetails
        {
            FullName = s.FullName,
            Matricule = s.StudentCode,
            ClassName = s.ClassName,
            DateOfBirth = ParseDate(s.DateOfBirth),
            PlaceOfBirth = s.PlaceOfBirth,
            Gender = s.Gender,
            GovUniqueId = string.IsNullOrWhiteSpace(s.GovUniqueId) ? null : s.GovUniqueId.Trim(),
            Photo = !string.IsNullOrWhiteSpace(s.PhotoPath) && File.Exists(s.PhotoPath)
                ? ReportImage.FromFile(s.PhotoPath)
                : null,
        },
    };

    /// <summary>
    /// Formats are tried in array order, so an ambiguous "03/04/2010" matches dd/MM/yyyy first and
    /// reads as 3 April.
    /// </summary>
    static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd-MM-yyyy", "MM/dd/yyyy",
    ];

    static async Task<(string Name, DateTime ValidUntil)> CurrentYearAsync(IServiceProvider services)
    {
        var context = services.GetRequiredService<ISchoolContext>();
        // Any failure while reading the year record falls through to the name-based fallback
        // below.
        try
        {
            var repository = services.GetService<Library.Repositories.Interfaces.IAcademicYearRepository>();
            if (repository is not null)
            {
                var year = await repository.GetByIdAsync(context.CurrentAcademicYearId);
                // A YearEnd left at DateTime.MinValue counts as unset. Otherwise its date, without
                // the time, is the expiry.
                if (year is not null && year.YearEnd > DateTime.MinValue)
                    return (year.Name, year.YearEnd.Date);
            }
        }
        catch
        {
            // Year record not available: fall back to the year name.
        }

        var name = context.CurrentAcademicYearName;
        // The year name is split on '/', '-' and spaces, and only integers above 1900 are kept.
        // For example, "2023/2024" keeps 2023 and 2024, and the end year is 2024.
        var numbers = name.Split(['/', '-', ' '])
            .Select(p => int.TryParse(p, out var y) ? y : 0)
            .Where(y => y > 1900)
            .ToList();
        // When the name holds no year, the current calendar year is used, plus one from September
        // onward.
        var end = numbers.Count > 0 ? numbers.Max() : DateTime.Today.Year + (DateTime.Today.Month >= 9 ? 1 : 0);
        return (name, new DateTime(end, 8, 31));
    }

    /// <summary>
    /// Returns null for blank or unparsable text. The exact formats are tried first, then a loose
    /// invariant-culture parse, and the time part is always dropped.
    /// </summary>
    internal static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        text = text.Trim();
        if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var exact))
            return exact.Date;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var loose) ? loose.Date : null;
    }
}
