/*
 * Links an exam to a class, naming the grading system used and whether the link is active.
 */
namespace ZalsaRen.Library.Models
{
    public class ExamRegistration
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long ClassId { get; set; }

        public long ExamId { get; set; }

        public string GradingSystem { get; set; } = "Default";

        public bool IsActive { get; set; } = true;
    }
}
