/*
 * Gives the UI one entry point for student import: it lists a school's active classes, writes
 * blank class templates and reads filled ones back through its own writer and reader, fetches the
 * name index used to spot duplicates, and imports one class's students. An import first draws a
 * single batch of student codes sized to the list and stamps them onto the students in order. Only
 * then does it pass the list to the repository, which inserts the students together with their fee
 * billings.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.StudentImport;

/// <summary>
/// Wires the student-import components together. The UI reads classes and writes and reads
/// templates through here. <see cref="ImportAsync"/> mints the student codes first and then
/// hands the list to the repository's registration pipeline, which adds the fee billings.
/// </summary>
public sealed class StudentImportService : IStudentImportService
{
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly IStudentCodeGenerator _codeGenerator;
    /// <summary>
    /// The writer and reader take no injected dependencies, so each service instance creates its
    /// own rather than receiving them through the constructor.
    /// </summary>
    private readonly StudentImportTemplateWriter _writer = new();
    private readonly StudentTemplateWorkbookReader _reader = new();

    public StudentImportService(
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        IStudentCodeGenerator codeGenerator)
    {
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _codeGenerator = codeGenerator ?? throw new ArgumentNullException(nameof(codeGenerator));
    }

    // ===================== UI side =====================
    // Thin wrappers over the repository / writer / reader, so the UI can drive the whole flow
    // without also newing up three constructor-injected dependencies of its own.

    public async Task<IReadOnlyList<Class>> GetActiveClassesAsync(long schoolId)
    {
        // The repository returns every class, and inactive ones are dropped here. The rest are
        // ordered by class code ignoring case, so "a-02" sorts after "A-01".
        var all = await _classRepo.GetClassesAsync(schoolId);
        return all.Where(c => c.IsActive)
                  .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase)
                  .ToList();
    }

    public void WriteTemplate(string filePath, IEnumerable<Class> classes,
        string academicYear, string schoolCode, Language language)
        => _writer.Write(filePath, classes, academicYear, schoolCode, language);

    public void WriteTemplate(Stream destination, IEnumerable<Class> classes,
        string academicYear, string schoolCode, Language language)
        => _writer.Write(destination, classes, academicYear, schoolCode, language);

    public List<StudentTemplateSheet> ReadWorkbook(string filePath) => _reader.Read(filePath);

    public List<StudentTemplateSheet> ReadWorkbook(Stream source) => _reader.Read(source);

    public async Task<IReadOnlyList<StudentNameMatchDto>> GetDuplicateIndexAsync(long schoolId, long academicYearId)
    {
        var index = await _studentRepo.GetStudentNameSearchIndexAsync(schoolId, academicYearId);
        return index.ToList();
    }

    public async Task<StudentImportResult> ImportAsync(
        long schoolId,
        long academicYearId,
        long classId,
        List<Student> students)
    {
        // A null or empty list returns a fresh, empty result without drawing any codes or touching
        // the repository.
        if (students is null || students.Count == 0)
            return new StudentImportResult();

        // One lookup, however many students were sent across.
        var codes = await _codeGenerator.GenerateBatchAsync(students.Count);

        // Codes are matched to students by index, so the generator must return at least as many
        // codes as it was asked for. The Student objects in the caller's list are changed in
        // place.
        for (var i = 0; i < students.Count; i++)
            students[i].StudentCode = codes[i];

        // The repository inserts the students and adds their fee billings in one pipeline.
        var imported = await _studentRepo.BatchInsertStudentsWithRegistrationAsync(
            schoolId,
            academicYearId,
            classId,
            students);

        return new StudentImportResult
        {
            ImportedCount = imported,
        };
    }
}
