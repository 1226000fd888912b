/*
 * Groups a year's students by class and derives every count from the lists themselves. Each class
 * counts its own students, boys and girls, and the document sums those per-class figures. The
 * counts are recomputed by walking the lists on every read, so adding or removing a student shows
 * up without any refresh step.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Lists;

/// <summary>
/// Counting a class's students by gender, however the school wrote it.
/// </summary>
public static class GenderCount
{
    /// <summary>
    /// Both tests pass straight through to the shared Genders rules in the library models, so every
    /// report document classifies genders the same way.
    /// </summary>
    public static bool IsMale(string gender) =>
        Library.Models.Genders.IsMale(gender);

    public static bool IsFemale(string gender) =>
        Library.Models.Genders.IsFemale(gender);
}

/// <summary>
/// Every student in the year, by class.
/// </summary>
public sealed class ClassStudentListDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    public List<ClassStudentGroup> Classes { get; set; } = new();

    [DisplayName("Number of classes")]
    public int ClassCount => Classes.Count;

    /// <summary>
    /// A student whose gender neither test accepts is still counted here but in neither Boys nor
    /// Girls, so Boys plus Girls can fall short of this number.
    /// </summary>
    [DisplayName("Number of students")]
    public int StudentCount => Classes.Sum(c => c.Count);

    /// <summary>
    /// Adds the per-class counts; with no classes the student, boy and girl totals are all 0.
    /// </summary>
    public int Boys => Classes.Sum(c => c.Boys);

    public int Girls => Classes.Sum(c => c.Girls);
}

/// <summary>
/// One class, and the students in it.
/// </summary>
public sealed class ClassStudentGroup
{
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;

    public List<ClassStudentLine> Students { get; set; } = new();

    [DisplayName("Number of students")]
    public int Count => Students.Count;

    public int Boys => Students.Count(s => GenderCount.IsMale(s.Gender));

    public int Girls => Students.Count(s => GenderCount.IsFemale(s.Gender));
}

/// <summary>
/// One student on the school's class list.
/// </summary>
public sealed class ClassStudentLine
{
    [DisplayName("Registration no.")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    public bool IsMale => GenderCount.IsMale(Gender);

    public bool IsFemale => GenderCount.IsFemale(Gender);

    [DisplayName("Date of birth")]
    public string DateOfBirth { get; set; } = string.Empty;

    [DisplayName("Place of birth")]
    public string PlaceOfBirth { get; set; } = string.Empty;
}
