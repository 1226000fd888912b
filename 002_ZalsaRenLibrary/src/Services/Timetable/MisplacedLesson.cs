namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// An entry sitting on a timetable its own data says it should not be on --
/// the empirical signature of a blanket DataShare PC.Timetable.id renumber.
/// A record because the repair service reports sets of these.
/// </summary>
public sealed record MisplacedLesson(
    long EntryId,
    string GroupCode,
    string CurrentTimetable,
    string BelongsTo,
    long? TargetTimetableId,
    string TargetTimetable,
    int DayOfWeek,
    long TimeSlotId,
    string? Blocker)
{
    /// <summary>True when there is a target timetable and nothing blocks the move.</summary>
    public bool CanMove => TargetTimetableId.HasValue && Blocker == null;
}
