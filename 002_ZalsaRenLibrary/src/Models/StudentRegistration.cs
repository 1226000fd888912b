/*
 * Places a student in a class for one academic year, with the class the student came from.
 */
namespace ZalsaRen.Library.Models
{
    public class StudentRegistration
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long AcademicYearId { get; set; }

        public long ClassId { get; set; }

        public long StudentId { get; set; }

        public long? PreviousClassId { get; set; }

        public bool IsActive { get; set; }
    }
}
