/*
 * The rows of the class list report screen: one registered student, or one subject registered to
 * a class with its teachers, each numbered within its class.
 */
namespace ZalsaRen.Windows.ViewModels.Reports;

public sealed class ClassStudentReportRow
{
    public int RowNumber { get; init; }
    public string ClassName { get; init; } = string.Empty;
    public string ClassCode { get; init; } = string.Empty;
    public string StudentCode { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public string Gender { get; init; } = string.Empty;
    public string DateOfBirth { get; init; } = string.Empty;
    public string PlaceOfBirth { get; init; } = string.Empty;
}

public sealed class ClassSubjectReportRow
{
    public int RowNumber { get; init; }
    public string ClassName { get; init; } = string.Empty;
    public string SubjectCode { get; init; } = string.Empty;
    public string SubjectName { get; init; } = string.Empty;
    public string GceCode { get; init; } = string.Empty;
    public string CategoryName { get; init; } = string.Empty;
    public int Coefficient { get; init; }
    public string? TeacherName { get; init; }
}
