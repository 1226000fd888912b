/*
 * Links a user to a school, with the academic year it was made in and the default-school flag.
 */
namespace ZalsaRen.Library.Models
{
    public class UserSchool
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public long SchoolId { get; set; }

        public long? AcademicYearId { get; set; }

        public bool IsActive { get; set; }

        public bool IsDefaultSchool { get; set; }
    }
}
