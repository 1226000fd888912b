/*
 * A school's stored patch over one design of a report type.
 */
namespace ZalsaRen.Library.Models
{
    public class ReportDesignOverride
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long ReportTypeId { get; set; }

        public string DesignCode { get; set; } = string.Empty;

        public string? Patch { get; set; }

        public DateTime UpdatedAt { get; set; }

        public long? UpdatedBy { get; set; }
    }
}
