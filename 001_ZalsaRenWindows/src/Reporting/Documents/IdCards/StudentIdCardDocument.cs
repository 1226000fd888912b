/*
 * Holds the data bound into a student photo ID card: the school, the bearer, the academic year,
 * the expiry date, the QR payload and an emergency number. Bearer details keep the date of birth
 * as a DateTime, unlike the certificate model, and expose gender flags worked out from the stored
 * gender text.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Lists;

namespace ZalsaRen.Windows.Reporting.Documents.IdCards;

/// <summary>
/// A photo ID card for one student.
/// </summary>
public sealed class StudentIdCardDocument {
    public SchoolIdentity School { get; set; } = new();
    public StudentCardDetails Student { get; set; } = new();

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    /// <summary>
    /// A plain DateTime with no default, so it reads as DateTime.MinValue unless set.
    /// </summary>
    [DisplayName("Valid until")]
    public DateTime ValidUntil { get; set; }

    /// <summary>
    /// What the card's QR code encodes.
    ///
    /// The student code today; a signed, expiring link once card verification is enabled.
    /// </summary>
    [DisplayName("QR code content")]
    [Description("Encoded in the card's QR code. The student code today; a signed verification link once card verification is enabled.")]
    public string QrContent { get; set; } = string.Empty;

    /// <summary>
    /// Separate from the bearer's guardian phone; the samples fill this one and leave the guardian
    /// phone unset.
    /// </summary>
    [DisplayName("Emergency phone")]
    public string? EmergencyPhone { get; set; }
}

/// <summary>One bearer of a card.</summary>
public sealed class StudentCardDetails {
    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    public string Matricule { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a card can be produced for a bearer with no recorded birth date.
    /// </summary>
    [DisplayName("Date of birth")]
    public DateTime? DateOfBirth { get; set; }

    [DisplayName("Place of birth")]
    public string? PlaceOfBirth { get; set; }

    public string? Gender { get; set; }
    /// <summary>
    /// Both flags are recomputed from Gender on each read by GenderCount, so setting Gender is
    /// enough to update them.
    /// </summary>
    public bool IsMale => GenderCount.IsMale(Gender);
    public bool IsFemale => GenderCount.IsFemale(Gender);

    [DisplayName("Government unique ID")]
    [Description("The national student identifier issued by the ministry, where the school records one.")]
    public string? GovUniqueId { get; set; }

    /// <summary>
    /// Shared image instances are allowed; the samples give every card the same photo.
    /// </summary>
    public ReportImage? Photo { get; set; }

    [DisplayName("Guardian's phone")]
    public string? GuardianPhone { get; set; }
}
