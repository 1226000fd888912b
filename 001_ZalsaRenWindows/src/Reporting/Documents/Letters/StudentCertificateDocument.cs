/*
 * Holds the data bound into a certificate of admission or attendance: the issuing school, title,
 * reference, academic year, both language bodies, the certified student, and the verification text
 * for the QR code. DisplayName and Description attributes give designer-facing labels, and
 * unlabelled properties keep their own names.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Letters;

/// <summary>
/// A certificate of admission or of attendance for one student.
/// </summary>
public sealed class StudentCertificateDocument : ISchoolDocument {
    public SchoolIdentity School { get; set; } = new();
    public string Title { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    [DisplayName("Statement in English")]
    public string BodyEnglish { get; set; } = string.Empty;

    [DisplayName("Statement in French")]
    public string BodyFrench { get; set; } = string.Empty;

    /// <summary>
    /// The nested details feed both this document's fields and the wording built for the two
    /// bodies.
    /// </summary>
    public StudentCertificateDetails Student { get; set; } = new();

    [DisplayName("Place of issue")]
    public string PlaceOfIssue { get; set; } = string.Empty;

    [DisplayName("Verification link")]
    [Description("Encoded in the QR code. A signed link to the page that confirms the school issued it.")]
    public string QrContent { get; set; } = string.Empty;
}

/// <summary>
/// The learner being certified.
/// </summary>
public sealed class StudentCertificateDetails {
    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    [DisplayName("Student code")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    /// <summary>
    /// When blank, the group printed in the body is the class alone, with no bracketed option.
    /// </summary>
    [DisplayName("Option")]
    public string? OptionName { get; set; }

    /// <summary>
    /// Kept as text, so it is printed as given. The birth clause appears only when this is filled,
    /// and the place of birth is added only alongside it.
    /// </summary>
    [DisplayName("Date of birth")]
    public string? DateOfBirth { get; set; }

    [DisplayName("Place of birth")]
    public string? PlaceOfBirth { get; set; }

    /// <summary>
    /// The national-number clause in the body is left out when this is blank.
    /// </summary>
    [DisplayName("Government ID")]
    public string? GovUniqueId { get; set; }

    public string? Gender { get; set; }
    /// <summary>
    /// Null when the sample default photo file is not found.
    /// </summary>
    public ReportImage? Photo { get; set; }
}
