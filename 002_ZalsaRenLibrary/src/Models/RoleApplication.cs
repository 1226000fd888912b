/*
 * A user's request for a role at a school, with its status and review, and the names the
 * listing queries join in.
 */
namespace ZalsaRen.Library.Models
{
    public class RoleApplication
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long UserId { get; set; }

        public long RoleId { get; set; }

        public string Status { get; set; } = string.Empty;

        public string? Note { get; set; }

        public DateTime RequestedAt { get; set; }

        public long? ReviewedBy { get; set; }

        public DateTime? ReviewedAt { get; set; }

        // Joined names, filled by Dapper; no public setter, so a sync payload leaves them out.
        public string? SchoolName { get; private set; }

        public string? RoleName { get; private set; }

        public string? UserFullName { get; private set; }
    }
}
