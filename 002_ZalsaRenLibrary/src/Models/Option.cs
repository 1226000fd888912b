/*
 * Plain data holder for a study option, which belongs to a department within a school.
 */
namespace ZalsaRen.Library.Models
{
    public class Option
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long DepartmentId { get; set; }

        public string OptionCode { get; set; } = string.Empty;

        public string OptionName { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;
    }
}
