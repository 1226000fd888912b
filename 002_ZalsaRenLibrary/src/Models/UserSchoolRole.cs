/*
 * Gives a user's school link one role.
 */
namespace ZalsaRen.Library.Models
{
    public class UserSchoolRole
    {
        public long Id { get; set; }

        public long UserSchoolId { get; set; }

        public long RoleId { get; set; }
    }
}
