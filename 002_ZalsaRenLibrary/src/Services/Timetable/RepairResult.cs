namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// Outcome of <see cref="TimetableRepairService.Apply"/>.
/// </summary>
public sealed record RepairResult(int Moved, IReadOnlyList<MisplacedLesson> NeedsAttention);
