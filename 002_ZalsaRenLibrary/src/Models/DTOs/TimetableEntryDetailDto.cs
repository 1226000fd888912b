/*
 * One timetable entry as the grid shows it: the entry joined with its slot, group, class, subject,
 * resolved teacher and room, and how many classes its joint lesson reaches.
 */
namespace ZalsaRen.Library.Models.DTOs;

public class TimetableEntryDetailDto
{
    public long Id { get; set; }

    public long TimetableId { get; set; }

    public int DayOfWeek { get; set; }

    public long TimeSlotId { get; set; }

    public string TimeSlotName { get; set; } = string.Empty;

    public string StartTime { get; set; } = string.Empty;

    public string EndTime { get; set; } = string.Empty;

    public int SlotOrder { get; set; }

    public bool IsBreak { get; set; }

    public long TeachingGroupId { get; set; }

    public string TeachingGroupName { get; set; } = string.Empty;

    public string TeachingGroupCode { get; set; } = string.Empty;

    /// <summary>Null for a school-wide timetable.</summary>
    public long? ClassId { get; set; }

    public string? ClassCode { get; set; }

    public string? ClassName { get; set; }

    public long? SubjectId { get; set; }

    public string? SubjectName { get; set; }

    public long? TeacherId { get; set; }

    public string? TeacherName { get; set; }

    public long? RoomId { get; set; }

    public string? RoomName { get; set; }

    public string? Notes { get; set; }

    public bool IsLocked { get; set; }

    public string EntryType { get; set; } = string.Empty;

    public string Origin { get; set; } = string.Empty;

    public string? Color { get; set; }

    public long? JointKey { get; set; }

    public int JointClassCount { get; set; } = 1;
}
