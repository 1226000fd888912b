/*
 * Sealed positional records capture what each printed document showed, one record type per
 * document kind, and they compare by value. The receipt nests its lines as SnapshotLine entries.
 */
namespace ZalsaRen.Library.Services.Verification;

/// <summary>What a report card showed when it was issued, kept for later verification. Pure data, no UI or data access.</summary>
public sealed record ReportCardSnapshot(string Student, string Class, string Term, string AcademicYear,
    double? Average, double? OutOf, int? Position, int? ClassSize, string? Decision, string? Remark,
    IReadOnlyList<SnapshotSubject> Subjects);

public sealed record CertificateSnapshot(string Student, string Class, string AcademicYear, string Title,
    string? Reference, string? PlaceOfIssue);

public sealed record SnapshotLine(string Description, long Amount);

/// <summary>
/// Total is stored as given rather than summed from Lines, and Student and Class may be null.
/// </summary>
public sealed record ReceiptSnapshot(string Payer, string? Student, string? Class, string AcademicYear, long Total,
    string Currency, IReadOnlyList<SnapshotLine> Lines);

public sealed record CardSnapshot(string Student, string? Class, string AcademicYear, DateOnly? ValidUntil);
