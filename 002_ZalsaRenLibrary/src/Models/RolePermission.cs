/*
 * Grants one permission to one role.
 */
namespace ZalsaRen.Library.Models
{
    public class RolePermission
    {
        public long Id { get; set; }

        public long RoleId { get; set; }

        public long PermissionId { get; set; }
    }
}
