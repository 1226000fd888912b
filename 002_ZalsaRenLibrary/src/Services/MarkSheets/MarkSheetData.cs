/*
 * One mark sheet's class, subject and coefficient, with its exams and students as read-only lists.
 */
namespace ZalsaRen.Library.Services.MarkSheets;

public sealed record MarkSheetData(
    MarkSheetKey Key,
    string ClassCode,
    string ClassName,
    string SubjectCode,
    string SubjectTitle,
    double Coefficient,
    IReadOnlyList<MarkSheetExam> Exams,
    IReadOnlyList<MarkSheetStudent> Students);
