/*
 * PreviewAsync reports what RepairAsync would change for a school, so a caller can show it before
 * committing to it.
 */
namespace ZalsaRen.Library.Services.Timetable;

/// <summary>Finds and repairs broken timetable data, with a preview of what a repair would do.</summary>
public interface ITimetableRepairService
{
    Task<RepairPreview> PreviewAsync(long schoolId, CancellationToken ct = default);

    Task<RepairResult> RepairAsync(long schoolId, CancellationToken ct = default);
}
