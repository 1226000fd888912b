/*
 * The three calls form a pipeline: check feasibility, solve to a plan, then apply that plan to the
 * named timetables.
 */
namespace ZalsaRen.Library.Services.Timetable;

/// <summary>Automatic timetable generation: a feasibility check, the solve itself, and applying a plan.</summary>
public interface ITimetableGenerationService
{
    Task<FeasibilityReport> CheckFeasibilityAsync(long schoolId, GenerationRequest request,
        CancellationToken ct = default);

    Task<GenerationResult> SolveAsync(long schoolId, GenerationRequest request,
        IProgress<GenerationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Takes the plan separately from the solve, so a caller can show it before anything is
    /// written.
    /// </summary>
    Task<ApplyResult> ApplyAsync(long schoolId, IReadOnlyList<long> timetableIds, IEnumerable<PlannedEntry> plan,
        CancellationToken ct = default);
}
