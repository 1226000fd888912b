/*
 * A kind of report the program prints, with its page size and data source.
 */
namespace ZalsaRen.Library.Models
{
    public class ReportType
    {
        public long Id { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Size { get; set; } = string.Empty;

        public string DataSourceName { get; set; } = string.Empty;

        public bool IsSystem { get; set; }
    }
}
