/*
 * Whether a teacher can be placed in one time slot on one day of the week (1 = Monday .. 7).
 */
namespace ZalsaRen.Library.Models;

public class TeacherAvailability
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long TeacherId { get; set; }

    public int DayOfWeek { get; set; }

    public long TimeSlotId { get; set; }

    public bool IsAvailable { get; set; } = true;

    public string? Reason { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }
}
