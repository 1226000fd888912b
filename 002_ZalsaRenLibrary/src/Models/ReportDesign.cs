/*
 * One layout of a report type, kept in a template file.
 */
namespace ZalsaRen.Library.Models
{
    public class ReportDesign
    {
        public long Id { get; set; }

        public long ReportTypeId { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string FrxFile { get; set; } = string.Empty;

        public bool IsDefault { get; set; }

        public bool IsSystem { get; set; }
    }
}
