/*
 * One top-level entry of the navigation menu, shared by every school.
 */
namespace ZalsaRen.Library.Models
{
    public class Module
    {
        public long Id { get; set; }

        public string ModuleCode { get; set; } = string.Empty;

        public string ModuleName { get; set; } = string.Empty;

        public string? IconKind { get; set; }

        public int SortOrder { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
