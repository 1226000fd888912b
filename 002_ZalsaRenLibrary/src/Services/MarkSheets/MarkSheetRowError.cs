/*
 * Carries the same location fields as an upload, with a Problem in place of EnrollmentId and Mark.
 */
namespace ZalsaRen.Library.Services.MarkSheets;

public sealed record MarkSheetRowError(
    string SheetName,
    int RowNumber,
    string StudentName,
    string ExamName,
    string RawValue,
    MarkSheetRowProblem Problem);
