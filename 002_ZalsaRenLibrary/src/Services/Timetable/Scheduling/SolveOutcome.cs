namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// What a finished attempt returns: where the blocks now run, what
/// has to go in by hand, and how good the result is.
/// </summary>
public sealed record SolveOutcome(
    IReadOnlyList<BlockPlacement> Placements,
    IReadOnlyList<BlockRequest> Unplaced,
    ScheduleQuality.Breakdown Quality,
    int Iterations,
    int Improvements,
    TimeSpan Elapsed);
