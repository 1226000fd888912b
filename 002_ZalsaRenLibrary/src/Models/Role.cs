/*
 * A role that a user can hold at a school.
 */
namespace ZalsaRen.Library.Models
{
    public class Role
    {
        public long Id { get; set; }

        public string RoleName { get; set; } = string.Empty;

        public string? Description { get; set; }

        public bool IsSystemRole { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
