using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Contract for subject data operations
    /// </summary>
    public interface ISubjectRepository
    {
        // Get all subjects
        Task<IEnumerable<Subject>> GetSubjectsAsync(long schoolId);

        // Get single subject by ID
        Task<Subject?> GetSubjectByIdAsync(long schoolId, long subjectId);

        // Get subjects by option
        Task<IEnumerable<Subject>> GetSubjectsByOptionAsync(long schoolId, long optionId);

        // Get subjects by category
        Task<IEnumerable<Subject>> GetSubjectsByCategoryAsync(long schoolId, long categoryId);

        // Insert new subject
        Task<long> InsertSubjectAsync(long schoolId, Subject subject);

        // Update existing subject
        Task<bool> UpdateSubjectAsync(long schoolId, Subject subject);

        // Delete subject
        Task<bool> DeleteSubjectAsync(long schoolId, long subjectId);

        // Bulk import subjects
        Task<int> BatchInsertSubjectsAsync(long schoolId, List<Subject> subjects);

        // Check if subject exists
        Task<bool> SubjectExistsAsync(long schoolId, long subjectId);

        // Check if subject code is already in use
        Task<bool> SubjectCodeExistsAsync(long schoolId, string subjectCode, long? excludeSubjectId = null);
    }
}
