/*
 * Links a navigation submodule to a permission that opens it.
 */
namespace ZalsaRen.Library.Models
{
    public class SubmodulePermission
    {
        public long Id { get; set; }

        public long SubmoduleId { get; set; }

        public long PermissionId { get; set; }
    }
}
