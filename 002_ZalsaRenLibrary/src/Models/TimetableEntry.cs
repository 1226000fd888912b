/*
 * One lesson placed on a timetable: a teaching group on a day (1 = Monday .. 7) and time slot, with
 * its teacher, room, kind and origin (stored as TimetableEntryType and TimetableEntryOrigin names).
 * Rows of one joint lesson taught to several classes share a JointKey.
 */
namespace ZalsaRen.Library.Models;

public class TimetableEntry
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long TimetableId { get; set; }

    public int DayOfWeek { get; set; }

    public long TimeSlotId { get; set; }

    public long TeachingGroupId { get; set; }

    public long? TeacherId { get; set; }

    public long? RoomId { get; set; }

    public string? Notes { get; set; }

    public bool IsLocked { get; set; }

    public string EntryType { get; set; } = nameof(TimetableEntryType.Lesson);

    public string Origin { get; set; } = nameof(TimetableEntryOrigin.Manual);

    public string? Color { get; set; }

    public long? JointKey { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }

    /// <summary>A generated row is the solver's to move; a manual one stays where the user put it.</summary>
    public bool IsGeneratorOwned => Origin == nameof(TimetableEntryOrigin.Generated);
}
