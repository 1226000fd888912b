/*
 * A role held through a school link, with the user the link belongs to.
 */
namespace ZalsaRen.Library.Models
{
    public class UserSchoolRoleAssignment
    {
        public long Id { get; set; }

        public long UserSchoolId { get; set; }

        public long RoleId { get; set; }

        public long UserId { get; set; }

        public UserSchoolRole ToUserSchoolRole() => new() { Id = Id, UserSchoolId = UserSchoolId, RoleId = RoleId };
    }
}
