/*
 * Read-only shapes of the class queries: classes with their option, classes with counts for a
 * year, one class's student and fee totals, and the records a class delete takes with it. Each
 * property is named after the column or alias that fills it.
 */
namespace ZalsaRen.Library.Models.DTOs;

/// <summary>A class joined to its option; the class id comes as <c>ClassId</c>.</summary>
public class ClassesWithOptions
{
    public long   ClassId    { get; set; }
    public string ClassCode  { get; set; } = string.Empty;
    public string ClassName  { get; set; } = string.Empty;
    public bool   IsActive   { get; set; }
    public long   OptionId   { get; set; }
    public long   SchoolId   { get; set; }
    public string OptionCode { get; set; } = string.Empty;
    public string OptionName { get; set; } = string.Empty;

    public string ClassDisplay => ClassLabel.Format(ClassCode, ClassName);
}

/// <summary>A class with its subject and student counts and compulsory fee total for a year.</summary>
public class ClassWithStatsDto
{
    public long    Id                 { get; set; }
    public long    OptionId           { get; set; }
    public string  ClassCode          { get; set; } = string.Empty;
    public string  ClassName          { get; set; } = string.Empty;
    public string  OptionName         { get; set; } = string.Empty;
    public int     SubjectCount       { get; set; }
    public int     StudentCount       { get; set; }
    public long    TotalCompulsoryFee { get; set; }
    public bool    IsActive           { get; set; }
}

/// <summary>A class with its department and its subject, student, enrolment and teacher counts.</summary>
public class ClassEnrollmentStatsDto
{
    public long   ClassId         { get; set; }
    public string ClassCode       { get; set; } = string.Empty;
    public string ClassName       { get; set; } = string.Empty;
    public long   OptionId        { get; set; }
    public string OptionName      { get; set; } = string.Empty;
    public string DepartmentName  { get; set; } = string.Empty;
    public int    SubjectCount    { get; set; }
    public int    StudentCount    { get; set; }
    public int    EnrollmentCount { get; set; }
    public int    TeacherCount    { get; set; }
}

/// <summary>One class's registered students by gender, and its fee total, for a year.</summary>
public class ClassStudentStatsDto
{
    public int  TotalStudents { get; set; }
    public int  Boys          { get; set; }
    public int  Girls         { get; set; }
    public long TotalFees     { get; set; }
}

/// <summary>How many rows of each kind hang on a class, so a delete can say what goes with it.</summary>
public class ClassDependencies
{
    public static ClassDependencies None => new();

    public int Students       { get; set; }
    public int Subjects       { get; set; }
    public int Exams          { get; set; }
    public int Marks          { get; set; }
    public int SchoolFees     { get; set; }
    public int Discounts      { get; set; }
    public int Payments       { get; set; }
    public int Services       { get; set; }
    public int GradeRemarks   { get; set; }
    public int TeachingGroups { get; set; }

    public bool HasAny => Itemise().Any();

    /// <summary>The non-zero counts, each with its translation key and English fallback.</summary>
    public IEnumerable<(string Key, string Fallback, int Count)> Itemise() =>
        new (string Key, string Fallback, int Count)[]
        {
            ("ClassForm_Dependency_Students", "student registrations", Students),
            ("ClassForm_Dependency_Subjects", "subject registrations", Subjects),
            ("ClassForm_Dependency_Exams", "exam registrations", Exams),
            ("ClassForm_Dependency_Marks", "marks", Marks),
            ("ClassForm_Dependency_SchoolFees", "school fees", SchoolFees),
            ("ClassForm_Dependency_Discounts", "discounts", Discounts),
            ("ClassForm_Dependency_Payments", "payments", Payments),
            ("ClassForm_Dependency_Services", "service registrations", Services),
            ("ClassForm_Dependency_GradeRemarks", "grade remarks", GradeRemarks),
            ("ClassForm_Dependency_TeachingGroups", "teaching group memberships", TeachingGroups),
        }.Where(item => item.Count > 0);
}

/// <summary>Registered students of one class in a year.</summary>
public class ClassStudentCountDto
{
    public string ClassCode    { get; set; } = string.Empty;
    public int    StudentCount { get; set; }
}

/// <summary>Registered boys and girls of one class in a year.</summary>
public class ClassGenderCountDto
{
    public string ClassCode { get; set; } = string.Empty;
    public int    Boys      { get; set; }
    public int    Girls     { get; set; }
    public int    Total     => Boys + Girls;
}
