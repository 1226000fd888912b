/*
 * Whether a time slot runs on one day of the week (1 = Monday .. 7).
 */
namespace ZalsaRen.Library.Models;

public class TimeSlotDay
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long TimeSlotId { get; set; }

    public int DayOfWeek { get; set; }

    public bool IsEnabled { get; set; }
}
