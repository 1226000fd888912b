/*
 * A school's chosen design, signatory, stamp and letterhead for one report type.
 */
namespace ZalsaRen.Library.Models
{
    public class ReportPreference
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long ReportTypeId { get; set; }

        public long DesignId { get; set; }

        public long? SignatoryId { get; set; }

        public bool ShowStamp { get; set; }

        public string? LetterheadCode { get; set; }
    }
}
