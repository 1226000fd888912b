/*
 * Chooses which of the two certificate letter layouts is printed. Admission is the unset, zero
 * value.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Letters;

/// <summary>
/// Admission certificate or attendance certificate — the two letter layouts
/// of a student certificate.
/// </summary>
public enum StudentCertificateKind
{
    Admission,
    Attendance,
}
