/*
 * Maps an average range to a remark in English and French plus a code, for a school and optionally
 * one class.
 */
namespace ZalsaRen.Library.Models
{
    public class GradeRemark
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        /// <summary>Null means this remark applies to all classes in the grading system.</summary>
        public long? ClassId { get; set; }

        public string RemarkEn { get; set; } = string.Empty;

        public string RemarkFr { get; set; } = string.Empty;

        /// <summary>
        /// MinAverage and MaxAverage bound the range this remark covers; nothing here checks that
        /// the minimum is below the maximum.
        /// </summary>
        public double MinAverage { get; set; }

        public double MaxAverage { get; set; }

        public string Code { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;
    }
}
