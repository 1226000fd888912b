/*
 * Holds one subject row picked from a sample sheet, with the department, option and category it
 * will be filed under. Row is required when the object is created, and the strings default to
 * empty.
 */
namespace ZalsaRen.Library.Services.SubjectImport;

/// <summary>
/// A subject chosen from the sample sheet, together with the course
/// category it will sit under.
/// </summary>
public sealed class SubjectImportSelection
{
    /// <summary>
    /// The department the subject's option belongs to.
    /// </summary>
    public string DepartmentCode { get; init; } = string.Empty;

    public string DepartmentName { get; init; } = string.Empty;

    public string OptionCode { get; init; } = string.Empty;

    public string OptionName { get; init; } = string.Empty;

    public string? CategoryName { get; init; }

    public required SampleSubjectRow Row { get; init; }
}
