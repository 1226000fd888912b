/*
 * Links a parent to a student at a school, with an optional user account, a type that defaults to
 * "Guardian", and an approval flag.
 */
namespace ZalsaRen.Library.Models
{
    public class Parent
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long? UserId { get; set; }

        public long StudentId { get; set; }

        public string ParentType { get; set; } = "Guardian";

        public bool IsApproved { get; set; }
    }
}
