namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// Outcome of <see cref="TimetableRepairService.Apply"/> (docs §7.3 reporting).
/// </summary>
public sealed record RepairResult(int Moved, IReadOnlyList<MisplacedLesson> NeedsAttention);
