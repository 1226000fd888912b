namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// One block put where it runs: the block itself, where it was placed,
/// and the teacher who would take it.
/// </summary>
public sealed record BlockPlacement(
    BlockRequest Block,
    int DayOfWeek,
    int StartPosition,
    long? TeacherId);
