/*
 * Plain data holder for an exam within a school exam session, with its code, name, total and
 * weighting ratio.
 */
namespace ZalsaRen.Library.Models
{
    public class Examination
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        /// <summary>School-specific FK to examsession.</summary>
        public long SessionId { get; set; }

        public string ExamCode { get; set; } = string.Empty;

        public string ExamName { get; set; } = string.Empty;

        public int ExamTotal { get; set; }

        /// <summary>
        /// Defaults to 1, so an exam carries unit weight unless a ratio is set.
        /// </summary>
        public double ExamRatio { get; set; } = 1;

        public bool IsActive { get; set; } = true;
    }
}
