/*
 * Lists, class by class, the subjects taken in a year with their coefficient and teacher. Each
 * class works out its subject count, total coefficient and number of subjects without a teacher
 * from its own list on every read. The document itself adds only a count of classes.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Lists;

/// <summary>
/// The subjects each class takes this year, and the teacher assigned to each.
/// </summary>
public sealed class ClassSubjectListDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    public List<ClassSubjectGroup> Classes { get; set; } = new();

    [DisplayName("Number of classes")]
    public int ClassCount => Classes.Count;
}

/// <summary>
/// One class, and the subjects it does.
/// </summary>
public sealed class ClassSubjectGroup
{
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;

    public List<ClassSubjectLine> Subjects { get; set; } = new();

    [DisplayName("Number of subjects")]
    public int Count => Subjects.Count;

    /// <summary>
    /// Coefficients are decimal, so fractional weights add exactly: 2, 1.5 and 0.5 total 4, and a
    /// class with no subjects totals 0.
    /// </summary>
    [DisplayName("Total coefficient")]
    public decimal TotalCoefficient => Subjects.Sum(s => s.Coefficient);

    /// <summary>
    /// A name that is empty or only whitespace counts as no teacher, so the names "A", "" and "  "
    /// give 2.
    /// </summary>
    [DisplayName("Subjects without a teacher")]
    public int WithoutTeacher => Subjects.Count(s => string.IsNullOrWhiteSpace(s.TeacherName));
}

/// <summary>
/// One subject, its weight, and who teaches it.
/// </summary>
public sealed class ClassSubjectLine
{
    [DisplayName("Subject code")]
    public string SubjectCode { get; set; } = string.Empty;

    [DisplayName("Subject")]
    public string SubjectName { get; set; } = string.Empty;

    [DisplayName("GCE code")]
    public string GceCode { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public decimal Coefficient { get; set; }

    public string TeacherName { get; set; } = string.Empty;
}
