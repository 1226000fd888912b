/*
 * Copies a school's class and subject structure out to a file and brings a chosen part of one
 * back in.
 */
namespace ZalsaRen.Library.Services.DataTransfer;

public interface ISubjectStructureService
{
  Task<SubjectStructure> ExportAsync(long schoolId);
  Task<StructureImportResult> ImportAsync(long schoolId, SubjectStructure structure, IReadOnlySet<string> classCodes, IProgress<StructureProgress>? progress = null);
}
