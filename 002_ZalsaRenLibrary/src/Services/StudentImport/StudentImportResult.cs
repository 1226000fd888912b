/*
 * Carries one count, ImportedCount, back from a student import.
 */
namespace ZalsaRen.Library.Services.StudentImport;

public sealed class StudentImportResult
{
    public int ImportedCount { get; set; }
}
