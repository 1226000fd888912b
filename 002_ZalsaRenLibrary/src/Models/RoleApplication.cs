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

        public string? SchoolName { get; set; }

        public string? RoleName { get; set; }

        public string? UserFullName { get; set; }
    }
}
