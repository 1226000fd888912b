/*
 * One period of the school day ("HH:mm" start and end), in SlotOrder, possibly a break, and
 * optionally limited to one timetable type.
 */
namespace ZalsaRen.Library.Models;

public class TimeSlot
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string StartTime { get; set; } = string.Empty;

    public string EndTime { get; set; } = string.Empty;

    public int SlotOrder { get; set; }

    public bool IsBreak { get; set; }

    /// <summary>Null means the slot applies to every timetable type.</summary>
    public long? AppliesToTypeId { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }
}
