/*
 * Mark sheets in both directions: which sheets and exams a scope can draw, writing them into a
 * workbook, and reading a filled workbook back and applying its marks.
 */
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Services.MarkSheets;

public interface IMarkSheetService
{
    Task<IReadOnlyList<MarkSheetChoice>> GetAvailableSheetsAsync(long schoolId, long academicYearId, long sessionId, TeachingScope scope, CancellationToken ct = default);

    Task<IReadOnlyList<MarkSheetExam>> GetAvailableExamsAsync(long schoolId, long academicYearId, long sessionId, CancellationToken ct = default);

    Task BuildWorkbookAsync(Stream output, long schoolId, long academicYearId, long sessionId, TeachingScope scope, IReadOnlyCollection<MarkSheetKey> sheets, IReadOnlyCollection<long>? examIds, MarkSheetWorkbookOptions options, CancellationToken ct = default);

    MarkSheetReadResult Read(Stream workbook);

    Task<MarkSheetImportResult> ApplyAsync(long schoolId, TeachingScope scope, MarkSheetReadResult parsed, long? userId, string? source, CancellationToken ct = default);
}
