/*
 * One mark for one student and exam, where Mark may be null beside RawValue.
 */
namespace ZalsaRen.Library.Services.MarkSheets;

public sealed record MarkSheetUpload(
    string SheetName,
    int RowNumber,
    string StudentName,
    string ExamName,
    long EnrollmentId,
    double? Mark,
    string RawValue);
