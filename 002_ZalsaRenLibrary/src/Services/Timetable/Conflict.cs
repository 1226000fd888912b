namespace ZalsaRen.Library.Services.Timetable;

/// <summary>One clash found while checking a timetable entry.</summary>
public sealed record Conflict(
    ConflictKind Kind,
    ConflictSeverity Severity,
    string Message,
    long? OffendingEntryId = null,
    long? TeacherId = null,
    long? RoomId = null,
    long? TeachingGroupId = null,
    long? ClassId = null,
    int? DayOfWeek = null,
    long? TimeSlotId = null);
