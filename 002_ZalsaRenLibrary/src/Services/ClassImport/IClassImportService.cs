/*
 * Declares the class import from the bundled sample catalogue: the catalogue's sheets, the codes
 * the school already has, and the import of the chosen rows with its counts.
 */
namespace ZalsaRen.Library.Services.ClassImport;

/// <summary>Creates a school's classes from the embedded sample class catalogue.</summary>
public interface IClassImportService
{
    /// <summary>The catalogue for the school's level, one sheet per option.</summary>
    Task<List<SampleClassSheet>> LoadCatalogAsync(long schoolId);

    /// <summary>Class codes the school already has, case-insensitively.</summary>
    Task<HashSet<string>> GetExistingClassCodesAsync(long schoolId);

    /// <summary>Inserts the selected rows whose code is new, creating missing departments and options.</summary>
    Task<ClassImportResult> ImportAsync(long schoolId, List<ClassImportSelection> selections);
}

/// <summary>A class row picked from a sample sheet, with the department and option it is filed under.</summary>
public sealed class ClassImportSelection
{
    public string DepartmentCode { get; init; } = string.Empty;
    public string DepartmentName { get; init; } = string.Empty;
    public string OptionCode { get; init; } = string.Empty;
    public string OptionName { get; init; } = string.Empty;
    public required SampleClassRow Row { get; init; }
}

/// <summary>Classes added and classes skipped because their code was already taken.</summary>
public sealed class ClassImportResult
{
    public int ImportedCount { get; init; }
    public int SkippedCount { get; init; }
}
