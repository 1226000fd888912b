/*
 * A school's timetable settings: its workdays as a bit mask (Monday 1 ... Sunday 64), the first
 * day of its week and the default period length.
 */
namespace ZalsaRen.Library.Models
{
    public class SchoolScheduleSettings
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public int WorkdaysMask { get; set; }

        public int FirstDayOfWeek { get; set; }

        public int DefaultPeriodMinutes { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public DateTime? DeletedAt { get; set; }

        public int RowVersion { get; set; }
    }
}
