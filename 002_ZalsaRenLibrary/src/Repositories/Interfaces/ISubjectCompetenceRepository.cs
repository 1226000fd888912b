/*
 * Competences attached to a subject registration. The map lookup takes a nullable session and many
 * registration ids at once, and returns a dictionary with long keys and string values.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Contract for subject competence data operations
    /// </summary>
    public interface ISubjectCompetenceRepository
    {
        Task<List<SubjectCompetence>> GetByRegistrationIdAsync(long schoolId, long subjectRegistrationId);
        Task<long> InsertAsync(long schoolId, SubjectCompetence competence);
        Task<bool> UpdateAsync(long schoolId, SubjectCompetence competence);
        Task<bool> DeleteAsync(long schoolId, long id);
        Task<Dictionary<long, string>> GetCompetenceMapAsync(long schoolId, long? sessionId, IEnumerable<long> subjectRegIds);
    }
}
