/*
 * A permission, known by its short code and grouped by module.
 */
namespace ZalsaRen.Library.Models
{
    public class Permission
    {
        public long Id { get; set; }

        public string PermissionCode { get; set; } = string.Empty;

        public string PermissionName { get; set; } = string.Empty;

        public string? ModuleName { get; set; }

        public string? Description { get; set; }
    }
}
