/*
 * Describes sample sheets: each one is an option within a department and holds ready-made subject
 * rows. Strings default to empty and the subject list to an empty list, so only the optional code
 * and category can be null.
 */
namespace ZalsaRen.Library.Services.SubjectImport;

/// <summary>
/// One option's sample sheet, carrying ready-made subject rows.
/// </summary>
public sealed class SampleSubjectSheet
{
    public string OptionCode { get; init; } = string.Empty;
    public string OptionName { get; init; } = string.Empty;

    /// <summary>
    /// The department the option belongs to.
    /// </summary>
    public string DepartmentCode { get; init; } = string.Empty;
    public string DepartmentName { get; init; } = string.Empty;

    public List<SampleSubjectRow> Subjects { get; init; } = [];
}

/// <summary>
/// One ready-made subject: its code, title and marking defaults.
/// </summary>
public sealed class SampleSubjectRow
{
    public string SubjectCode { get; init; } = string.Empty;
    public string SubjectTitle { get; init; } = string.Empty;

    public string? GceCode { get; init; }

    /// <summary>Which of the school's own course categories to file the subject under.</summary>
    public string? CategoryName { get; init; }
    /// <summary>
    /// A row created without these values gets a coefficient of 2 and a total mark of 20, and
    /// TotalMark may still be set to null.
    /// </summary>
    public int Coefficient { get; init; } = 2;
    public int? TotalMark { get; init; } = 20;
}
