namespace ZalsaRen.Library.Models.Academics;

/// <summary>
/// A marks‑exempt subject for one student. Skipped by mark entry,
/// averaging and position. Mirrors the <c>subject_exemption</c> table.
/// </summary>
public sealed record SubjectExemption(
    long Id,
    long SchoolId,
    long AcademicYearId,
    long ClassId,
    long SubjectId,
    long StudentId,
    string? Reason = null,
    long? SetBy    = null,
    DateTime? SetAt = null);
