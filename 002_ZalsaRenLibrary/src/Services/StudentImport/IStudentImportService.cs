using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Services.StudentImport;

/// <summary>
/// Bulk student import. No server usage by product decision
/// — a stateless AcceptChanges client handed a book it never fetched would accept every row as
/// new, which the import's own duplicate guard cannot see, so this stores nothing upward and needs
/// no change entry and no contract section.
/// </summary>
public interface IStudentImportService
{
    /// <summary>The chair's class list, assistant classrooms included — one definition shared by the
    /// template and the import checks.</summary>
    Task<IReadOnlyList<Class>> GetActiveClassesAsync(long schoolId);

    /// <summary>One sheet per class: a note on how the scores are read, a field list, then a tiny
    /// example child. <paramref name="academicYear"/> labels the book's file name the way the old flow did,
    /// <paramref name="schoolCode"/> names the stamp, and <paramref name="language"/> picks the
    /// sample pupils.</summary>
    void WriteTemplate(string filePath, IEnumerable<Class> classes, string academicYear, string schoolCode,
        Language language);

    /// <summary>Stream-shaped <see cref="WriteTemplate(String,IEnumerable{Class},String,String,Language)"/>
    /// for the mobile client, which cannot let the Library touch its filesystem — the shared file-based
    /// method here delegates to it, so both write the same book.</summary>
    void WriteTemplate(Stream destination, IEnumerable<Class> classes, string academicYear, string schoolCode,
        Language language);

    /// <summary>The filled-in book read back, title-block lines and the old pupils tab (which had none) skipped.</summary>
    List<StudentTemplateSheet> ReadWorkbook(string filePath);

    /// <summary>Stream-shaped <see cref="ReadWorkbook(String)"/> for the mobile client.</summary>
    List<StudentTemplateSheet> ReadWorkbook(Stream source);

    /// <summary>Every pupil <see cref="ImportAsync"/> keeps a name matching for, whole-school.</summary>
    Task<IReadOnlyList<StudentNameMatchDto>> GetDuplicateIndexAsync(long schoolId, long academicYearId);

    /// <summary>Materializes the rows the form dialog determined: matched pupils are skipped, new
    /// ones inserted with their marks — one transaction, allocated admission ids, one audit line.</summary>
    Task<StudentImportResult> ImportAsync(long schoolId, long academicYearId, long classId,
        List<Student> students);
}
