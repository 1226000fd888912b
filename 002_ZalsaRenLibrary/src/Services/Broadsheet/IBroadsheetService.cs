/*
 * A class's broadsheet for a session or one exam, and the exam choices that go with it.
 */
using ZalsaRen.Library.Models.DTOs.Broadsheet;

namespace ZalsaRen.Library.Services.Broadsheet;

public interface IBroadsheetService
{
    Task<BroadsheetResult> GetBroadsheetAsync(long schoolId, long academicYearId, long classId, long? sessionId, long? examId, CancellationToken ct = default);

    Task<IReadOnlyList<BroadsheetExamPickerItem>> GetExamPickerItemsAsync(long schoolId, long sessionId, string allExamsLabel, CancellationToken ct = default);
}
