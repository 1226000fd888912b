using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Contract for subject registration operations
    /// </summary>
    public interface ISubjectRegistrationRepository
    {
        // Get all with details
        Task<List<SubjectRegistrationDetailDto>> GetAllDetailAsync(long schoolId);

        // Get by class with details
        Task<List<SubjectRegistrationDetailDto>> GetByClassDetailAsync(long schoolId, long classId);

        // Get single by ID
        Task<SubjectRegistration?> GetByIdAsync(long schoolId, long id);

        // Get all subject IDs already registered for a class
        Task<HashSet<long>> GetRegisteredSubjectIdsByClassAsync(long schoolId, long classId);

        // Insert
        Task<long> InsertAsync(long schoolId, SubjectRegistration reg);

        // Update
        Task<bool> UpdateAsync(long schoolId, SubjectRegistration reg);

        // Delete
        Task<bool> DeleteAsync(long schoolId, long id);

        // Batch insert
        Task<List<SubjectRegistration>> BatchInsertAsync(long schoolId, IReadOnlyList<SubjectRegistration> registrations);

        // Check if already exists
        Task<bool> ExistsAsync(long schoolId, long classId, long subjectId);
    }
}
