/*
 * One call returns a SchedulingSnapshot for a school, so conflict detection and generation share a
 * single load instead of querying per row.
 */
namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// Loads the tables one detection pass reads and the solver plans against, once each and without the
/// navigation views, which re-read a further table per row on this provider.
/// Both <see cref="IConflictDetectionService"/> and <see cref="ITimetableGenerationService"/> are thin over it.
/// </summary>
public interface ISchedulingSnapshotLoader
{
    Task<SchedulingSnapshot> LoadAsync(long schoolId, CancellationToken ct = default);
}
