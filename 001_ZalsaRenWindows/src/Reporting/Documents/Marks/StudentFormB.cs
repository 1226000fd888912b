/*
 * Describes a student's form B as a list of terms, each listing the subjects taken with their
 * coefficient and teacher. The document's totals are summed over every term on each read, so they
 * follow any change to the lists. With no terms they are 0.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Marks;

/// <summary>
/// A student's form B: the subjects the student takes, term by term, with their coefficients and
/// teachers.
/// </summary>
public sealed class StudentFormBDocument : ISchoolDocument
{
    /// <summary>The school the form belongs to.</summary>
    public SchoolIdentity School { get; set; } = new();
    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    [DisplayName("Student")]
    public string StudentName { get; set; } = string.Empty;

    [DisplayName("Student number")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Option")]
    public string OptionName { get; set; } = string.Empty;

    /// <summary>The terms, in the order the sheet prints them.</summary>
    public List<FormBSession> Sessions { get; set; } = [];

    /// <summary>
    /// Counts rows, not distinct subjects, so a subject taken in all three terms counts three
    /// times: three terms of 5 subjects give 15.
    /// </summary>
    [DisplayName("Number of subjects")]
    public int SubjectCount { get => Sessions.Sum(s => s.Count); }

    /// <summary>
    /// Adds every term's coefficients in the same way, e.g. terms totalling 20, 20 and 18 give 58.
    /// </summary>
    [DisplayName("Total coefficient")]
    public int TotalCoefficient { get => Sessions.Sum(s => s.TotalCoefficient); }
}

/// <summary>One term of a student's form B: the subjects of the term, their coefficients and their teachers.</summary>
public sealed class FormBSession
{
    /// <summary>The term, as the school names its sessions.</summary>
    [DisplayName("Term")]
    public string SessionName { get; set; } = string.Empty;

    /// <summary>The subjects the student takes.</summary>
    public List<FormBCourse> Courses { get; set; } = [];

    [DisplayName("Number of subjects")]
    public int Count { get => Courses.Count; }

    /// <summary>
    /// A term with no courses adds 0 to both document totals.
    /// </summary>
    [DisplayName("Total coefficient")]
    public int TotalCoefficient { get => Courses.Sum(c => c.Coefficient); }
}

/// <summary>One row of the student's form B: a subject, its coefficient for the term and the teacher.</summary>
public sealed class FormBCourse
{
    [DisplayName("Code")]
    public string SubjectCode { get; set; } = string.Empty;

    [DisplayName("Subject")]
    public string SubjectTitle { get; set; } = string.Empty;

    [DisplayName("Teacher")]
    public string TeacherName { get; set; } = string.Empty;

    /// <summary>The subject's coefficient for the term.</summary>
    public int Coefficient { get; set; }
}
