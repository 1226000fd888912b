using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The student letters the school prints on its letterhead: admission and attendance
/// certificates. A kind is a certificate kind plus the report code and the file name prefix.
/// </summary>
public static class StudentLetterReports
{
    // -------------------------------------------------------------------- Kinds

    public static readonly StudentLetterKind Admission =
        new(StudentCertificateKind.Admission, "AdmissionLetter", "AdmissionLetter");

    /// <summary>
    /// Its report code and file prefix differ, unlike Admission's, so the saved file name does not
    /// follow the design's catalog code.
    /// </summary>
    public static readonly StudentLetterKind Attendance =
        new(StudentCertificateKind.Attendance, "StudentAttendance", "AttendanceLetter");

    /// <summary>All kinds of letters, in the Reports list.</summary>
    public static IReadOnlyList<StudentLetterKind> All => [Admission, Attendance];

    /// <summary>The kind for a report code; <c>null</c> for one this code does not handle.</summary>
    public static StudentLetterKind? Find(string reportTypeCode)
        => All.FirstOrDefault(k => string.Equals(k.ReportTypeCode, reportTypeCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>Issues each certificate a verification code, so the QR block is printed with a
    /// verifiable token; anonymous when signed out, a no-op when no verification service is
    /// registered.</summary>
    private static async Task IssueVerificationCodesAsync(
        IServiceProvider services,
        ISchoolContext schoolContext,
        IReadOnlyList<(StudentLetterSource Source, StudentCertificateDocument Document)> built,
        string academicYear)
    {
        // When no verification service is registered, the letters keep the QrContent they were
        // built with.
        var verification = services.GetService<IDocumentVerificationService>();
        if (verification is null)
        {
            return;
        }

        var writer = services.GetService<IWriterContext>();
        // The issuer stays null, meaning an anonymous issue, when there is no writer context or it
        // is not yet initialized.
        long? issuedBy = writer is { IsInitialized: true } ? writer.CurrentUserId : null;
        var schoolId = schoolContext.CurrentSchoolId;
        var yearId = schoolContext.CurrentAcademicYearId;

        foreach (var (source, document) in built)
        {
            // A source with an id of zero or below is skipped, so its letter keeps no verification
            // token.
            if (source.StudentId <= 0)
            {
                continue;
            }

            // The codes are awaited one at a time in list order, with the period and headline
            // passed as 0. A blank reference is sent as null rather than as an empty string.
            document.QrContent = await PrintVerification.ForStudentDocumentAsync(
                verification,
                VerifiableDocument.Certificate,
                schoolId,
                source.StudentId,
                periodId: 0,
                yearId,
                headline: 0,
                new CertificateSnapshot(
                    document.Student.FullName,
                    document.Student.ClassName,
                    academicYear,
                    document.Title,
                    string.IsNullOrWhiteSpace(document.Reference) ? null : document.Reference,
                    document.PlaceOfIssue),
                issuedBy);
        }
    }

    // ------------------------------------------------------------------ Preview

    /// <summary>
    /// Opens the viewer with one letter per student, ordered by name, with the current
    /// academic year and the school block of the chosen design.
    /// </summary>
    public static async Task PreviewAsync(
        IServiceProvider services,
        StudentLetterKind kind,
        IReadOnlyCollection<StudentLetterSource> students)
    {
        // Returning here also keeps the built[0] lookup below from failing on an empty list.
        if (students.Count == 0)
        {
            return;
        }

        var runner = services.GetRequiredService<IReportRunner>();
        // A null template path prepares the design chosen in Settings, and a null context is
        // turned into an error telling the user to choose it again.
        var context = await runner.PrepareAsync(kind.ReportTypeCode, null)
            ?? throw new InvalidOperationException(
                "The certificate design chosen in Settings is not available. Choose a design again in Settings > Report designs.");
        var schoolContext = services.GetRequiredService<ISchoolContext>();
        // With no current academic year, the letters are worded with an empty year.
        var academicYear = schoolContext.CurrentAcademicYearName ?? string.Empty;

        // Each student is kept beside the letter built from it, so its verification code is
        // issued for the right student.
        var built = students
            .OrderBy(s => s.FullName, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => (Source: s, Document: ToDocument(kind, s, context.School, academicYear, context.IsFrench)))
            .ToList();

        // Now that every letter has been built: issue + stamp each one's QR token.
        await IssueVerificationCodesAsync(services, schoolContext, built, academicYear);

        // The runner takes plain objects. TitleOf and FileNameOf cast each one back to a letter
        // and give null for anything else.
        var documents = built.Select(b => (object)b.Document).ToList();
        // All letters share the kind, school level and language, so the first letter's title
        // stands for every letter.
        var subject = built[0].Document.Title;
        // The student's name is only used in the viewer title when there is exactly one letter.
        var written = built.Count == 1 ? ((StudentCertificateDocument)documents[0]).Student.FullName : null;

        // For one student the title reads "Title – Name" and the file is named prefix_StudentCode.
        // For three students it reads "Title (3)", and the file gets an extra "s" on the prefix
        // followed by the local time as yyyyMMdd_HHmm.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TitleOf = d => (d as StudentCertificateDocument)?.Student.FullName,
            FileNameOf = d => (d as StudentCertificateDocument) is { } c
                ? ExportFileNames.Compose(c.Student.ClassName, c.Student.StudentCode, c.Student.FullName)
                : null,
            Title = students.Count == 1 ? $"{subject} – {written}" : $"{subject} ({students.Count})",
            FileName = students.Count == 1
                ? $"{kind.FilePrefix}_{((StudentCertificateDocument)documents[0]).Student.StudentCode}"
                : $"{kind.FilePrefix}s_{DateTime.Now:yyyyMMdd_HHmm}",
        });
    }

    /// <summary>
    /// Opens the viewer on sample letters drawn with the given design, so a design can be
    /// checked from Settings before it is used.
    /// </summary>
    public static async Task PreviewSampleAsync(
        IServiceProvider services,
        StudentLetterKind kind,
        string templatePath,
        string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // Passing the template path makes the runner prepare this design rather than the one
        // chosen in Settings.
        var context = await runner.PrepareAsync(kind.ReportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // Two sample students are created, with their images looked for under Assets/AppImages
        // beside the application.
        var samples = StudentCertificateSamples
            .Create(kind.Kind, 2, Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages"))
            .ToList();
        foreach (var sample in samples)
        {
            // Each sample is given the prepared school and then reworded, so its title, reference,
            // place and bodies follow that school and language. Each sample keeps its own academic
            // year, and no verification codes are issued for samples.
            sample.School = context.School;
            Retell(kind, sample, context.School, sample.AcademicYear, context.IsFrench);
        }

        var preview = services.GetRequiredService<ILocalizationService>()
            .Translate("Settings_ReportDesigns_Preview", "Preview");

        runner.Preview(context, new ReportRun
        {
            Documents = samples.Cast<object>().ToList(),
            TemplatePathOverride = templatePath,
            TitleOf = d => (d as StudentCertificateDocument)?.Student.FullName,
            FileNameOf = d => (d as StudentCertificateDocument) is { } c
                ? ExportFileNames.Compose(c.Student.ClassName, c.Student.StudentCode, c.Student.FullName)
                : null,
            Title = $"{preview} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }

    /// <summary>
    /// Builds one letter for the given student, with the title, reference, place of issue and
    /// the English and French wording written for the chosen language.
    /// </summary>
    internal static StudentCertificateDocument ToDocument(
        StudentLetterKind kind, StudentLetterSource source, SchoolIdentity school,
        string academicYear, bool french)
    {
        // The name, code and class are copied as they are. The optional fields are trimmed, and a
        // blank field becomes null.
        var student = new StudentCertificateDetails
        {
            FullName = source.FullName,
            StudentCode = source.StudentCode,
            ClassName = source.ClassName,
            OptionName = Trimmed(source.OptionName),
            DateOfBirth = Trimmed(source.DateOfBirth),
            PlaceOfBirth = Trimmed(source.PlaceOfBirth),
            GovUniqueId = Trimmed(source.GovUniqueId),
            Gender = Trimmed(source.Gender),
            Photo = string.IsNullOrWhiteSpace(source.PhotoPath) || !File.Exists(source.PhotoPath)
                ? null
                : ReportImage.FromFile(source.PhotoPath),
        };

        var document = new StudentCertificateDocument
        {
            School = school,
            AcademicYear = academicYear,
            Student = student,
        };
        // The wording is filled only after Student is set, because the reference and both bodies
        // read document.Student.
        Retell(kind, document, school, academicYear, french);
        return document;
    }

    /// <summary>
    /// Both the English and French bodies are always written. The french flag only chooses the
    /// title's language, and the place of issue comes from the school address.
    /// </summary>
    private static void Retell(
        StudentLetterKind kind, StudentCertificateDocument document,
        SchoolIdentity school, string academicYear, bool french)
    {
        document.Title = StudentCertificateText.Title(kind.Kind, school.Level, french);
        document.Reference = StudentCertificateText.Reference(kind.Kind, document.Student.StudentCode, academicYear);
        document.PlaceOfIssue = PlaceOfIssue(school);

        document.BodyEnglish = StudentCertificateText.Body(
            kind.Kind, document.Student, school.Name, school.Level, academicYear, french: false);
        document.BodyFrench = StudentCertificateText.Body(
            kind.Kind, document.Student, school.Name, school.Level, academicYear, french: true);
    }

    /// <summary>
    /// Where the letter is issued: the last word of the last comma-separated part of the
    /// school address.
    /// </summary>
    internal static string? PlaceOfIssue(SchoolIdentity school)
    {
        // A null or all-blank address gives no place of issue.
        var address = school.Address?.Trim();
        if (string.IsNullOrEmpty(address))
        {
            return null;
        }

        // For "12 Main Road, North District", the last comma part is "North District" and its last
        // word is "District". A trailing comma leaves an empty last part, so the result is null.
        var place = address.Split(',')[^1].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return string.IsNullOrWhiteSpace(place) ? null : place;
    }

    /// <summary>
    /// Keeps blank optional fields out of the letter as null instead of whitespace, and trims
    /// surrounding spaces from the others.
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>One kind of student letter the school prints on its letterhead.</summary>
public sealed record StudentLetterKind(
    StudentCertificateKind Kind,
    string ReportTypeCode,   // The catalog code the report engine designs it under.
    string FilePrefix);      // The name the file is saved under.
