/*
 * Declares staff onboarding from a spreadsheet: the departments and staff the page checks against,
 * the template and credentials workbooks, reading a filled template, and the import itself.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Services.EmployeeImport;

public interface IEmployeeImportService
{
    Task<IReadOnlyList<Department>> GetActiveDepartmentsAsync(long schoolId);
    Task<IReadOnlyList<EmployeeWithUserDto>> GetExistingStaffAsync(long schoolId, long academicYearId);
    Task<HashSet<string>> GetTakenEmailsAsync();
    void WriteTemplate(string filePath, IReadOnlyList<Department> departments, string academicYear, string schoolCode,
        Language language);
    List<EmployeeTemplateRow> ReadWorkbook(string filePath);
    Task<EmployeeImportResult> ImportAsync(long schoolId, long academicYearId, IReadOnlyList<EmployeeImportInput> inputs);
    void WriteCredentials(string filePath, IReadOnlyList<EmployeeCredential> credentials, Language language);
}
