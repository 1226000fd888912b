namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The columns a student-card query projects, carried from the query that ran them to the screen
/// that prints them.
/// </summary>
/// <param name="PhotoPath">The student's photo file.</param>
/// <param name="GovUniqueId">The student's official ID; may be null.</param>
public sealed record StudentCardSource(
    string FullName,
    string StudentCode,
    string? ClassName,
    string? DateOfBirth,
    string? PlaceOfBirth,
    string? Gender,
    string? PhotoPath,
    string? GovUniqueId = null,
    long StudentId = 0);
