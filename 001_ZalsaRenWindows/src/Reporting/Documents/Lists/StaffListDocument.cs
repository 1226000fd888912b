/*
 * Groups the staff by department. Each department counts its staff, men and women using the same
 * gender rules as the class lists, and the document sums those per-department counts. All counts
 * are recomputed from the lists on every read.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Lists;

/// <summary>
/// The school's teaching and non-teaching staff, by department.
/// </summary>
public sealed class StaffListDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    public List<StaffDepartmentGroup> Departments { get; set; } = new();

    [DisplayName("Number of staff")]
    public int StaffCount => Departments.Sum(d => d.Count);

    /// <summary>
    /// As with Boys and Girls on the class list, someone whose gender neither test accepts counts
    /// in StaffCount but in neither Men nor Women.
    /// </summary>
    public int Men => Departments.Sum(d => d.Men);

    public int Women => Departments.Sum(d => d.Women);

    [DisplayName("Number of departments")]
    public int DepartmentCount => Departments.Count;
}

/// <summary>
/// One department, and the staff in it.
/// </summary>
public sealed class StaffDepartmentGroup
{
    [DisplayName("Department")]
    public string DepartmentName { get; set; } = string.Empty;

    public List<StaffLine> Staff { get; set; } = new();

    [DisplayName("Number of staff")]
    public int Count => Staff.Count;

    public int Men => Staff.Count(s => GenderCount.IsMale(s.Gender));

    public int Women => Staff.Count(s => GenderCount.IsFemale(s.Gender));
}

/// <summary>
/// One member of staff.
/// </summary>
public sealed class StaffLine
{
    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    public bool IsMale => GenderCount.IsMale(Gender);

    public bool IsFemale => GenderCount.IsFemale(Gender);

    public string Grade { get; set; } = string.Empty;

    /// <summary>
    /// Null when no recruitment date is known; unlike the text fields this stays a real date, so
    /// its formatting is left to the page.
    /// </summary>
    [DisplayName("Date recruited")]
    public DateTime? DateRecruited { get; set; }

    [DisplayName("Employment")]
    public string EmploymentType { get; set; } = string.Empty;
}
