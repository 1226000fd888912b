/*
 * One row of a school's activity history: who did what to which record, from which device, and when.
 */
namespace ZalsaRen.Library.Models
{
    public class ActivityLog
    {
        public long Id { get; set; }

        public long? SchoolId { get; set; }

        public long? UserId { get; set; }

        public string ActivityType { get; set; } = string.Empty;

        public string? EntityName { get; set; }

        public long? EntityId { get; set; }

        public string? Description { get; set; }

        public string? IpAddress { get; set; }

        public string? DeviceName { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
