/*
 * Immutable record pairing a subject registration's marking figures with its exams and students.
 */
using System.Collections.Generic;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Record equality compares the two lists with their own Equals.
/// </summary>
public sealed record MarksheetSource(
    long SubjectRegistrationId,
    string SubjectCode,
    string SubjectTitle,
    double Coefficient,
    double TotalMark,
    IReadOnlyList<MarksheetExamSource> Exams,
    IReadOnlyList<MarksheetStudentSource> Students);
