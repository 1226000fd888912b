/*
 * Holds one employee's profile for a single-page report. Plain fields are bound directly, and the
 * flags, initials and counts are computed on each read. The class and subject lines come as a flat
 * list, which the template groups using each line's StartsClass flag. DisplayName attributes
 * supply the readable field names used in binding.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Lists;

/// <summary>
/// One employee's full profile: identification, employment record and every
/// class/subject they currently teach. One page per employee.
/// </summary>
public sealed class StaffDetailsDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();
    public string Title { get; set; } = string.Empty;
    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    [DisplayName("Name")]
    public string EmployeeName { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    /// <summary>
    /// Both gender flags are worked out by GenderCount from the Gender string each time they are
    /// read.
    /// </summary>
    [DisplayName("Is a man")]
    public bool IsMale => GenderCount.IsMale(Gender);
    [DisplayName("Is a woman")]
    public bool IsFemale => GenderCount.IsFemale(Gender);

    [DisplayName("Department")]
    public string DepartmentName { get; set; } = string.Empty;
    public string Grade { get; set; } = string.Empty;
    [DisplayName("Employment type")]
    public int EmploymentTypeId { get; set; }
    [DisplayName("Recruited on")]
    public DateTime? DateRecruited { get; set; }

    public string Telephone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;

    /// <summary>The passport photo; null when absent.</summary>
    public ReportImage? Photo { get; set; }

    [DisplayName("Has a photo")]
    public bool HasPhoto => Photo is not null;
    /// <summary>
    /// Takes the first letters of the first two name parts, after dropping any part that ends in a
    /// dot and the titles Mme and Mlle in any case. For example, "Mme Abc Def Ghi" gives "AD". An
    /// empty name gives an empty string, and a one-word name gives a single letter.
    /// </summary>
    public string Initials => string.Concat(
        EmployeeName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.EndsWith('.') && !p.Equals("Mme", StringComparison.OrdinalIgnoreCase)
                        && !p.Equals("Mlle", StringComparison.OrdinalIgnoreCase))
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>One employee: a single row.</summary>
    public List<StaffDetailsDocument> Sheet => [this];

    public List<StaffSubjectLine> Subjects { get; set; } = [];

    [DisplayName("Number of subjects")]
    public int SubjectCount => Subjects.Count;
    /// <summary>
    /// Counts distinct class names with a case-insensitive current-culture comparison, so several
    /// lines for one class count once. It is zero when Subjects is empty.
    /// </summary>
    [DisplayName("Number of classes")]
    public int ClassCount => Subjects.Select(s => s.ClassName).Distinct(StringComparer.CurrentCultureIgnoreCase).Count();
    /// <summary>
    /// Integer sum of the line coefficients; for the first sample profile it is 4 + 4 + 3 + 3 + 5 +
    /// 5 + 2 = 26.
    /// </summary>
    [DisplayName("Total coefficient")]
    public int TotalCoefficient => Subjects.Sum(s => s.Coefficient);
}

/// <summary>
/// Nothing here computes StartsClass. Whoever builds the list sets it on the first line of each
/// class and keeps a class's lines together.
/// </summary>
public sealed class StaffSubjectLine
{
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;
    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;
    [DisplayName("Subject code")]
    public string SubjectCode { get; set; } = string.Empty;
    [DisplayName("Subject")]
    public string SubjectTitle { get; set; } = string.Empty;
    public int Coefficient { get; set; }

    /// <summary>True on the first subject of a class - the report groups by class.</summary>
    [DisplayName("Starts a class")]
    public bool StartsClass { get; set; }
}
