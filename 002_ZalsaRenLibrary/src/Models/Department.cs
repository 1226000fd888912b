/*
 * Plain data holder for a school department: code, name, optional details and an active flag.
 */
namespace ZalsaRen.Library.Models
{
    public class Department
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public string DepartmentCode { get; set; } = string.Empty;

        public string DepartmentName { get; set; } = string.Empty;

        public string? Details { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
