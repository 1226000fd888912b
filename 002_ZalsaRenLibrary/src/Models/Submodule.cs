/*
 * One page entry under a navigation module, shared by every school.
 */
namespace ZalsaRen.Library.Models
{
    public class Submodule
    {
        public long Id { get; set; }

        public long ModuleId { get; set; }

        public string SubmoduleCode { get; set; } = string.Empty;

        public string SubmoduleName { get; set; } = string.Empty;

        public string? PageName { get; set; }

        public string? IconKind { get; set; }

        public int SortOrder { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
