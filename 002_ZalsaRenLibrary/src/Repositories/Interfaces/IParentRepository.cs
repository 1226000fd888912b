/*
 * Declares school-scoped access to a student's guardian contacts: listing, counting, adding and
 * deleting them, and checking whether a given user is already linked to a student.
 */
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for Parents (guardian CONTACTS). Every method takes schoolId.
    /// </summary>
    public interface IParentRepository
    {
        Task<IEnumerable<StudentParentDto>> GetParentsForStudentAsync(long schoolId, long studentId);
        Task<int> GetParentCountForStudentAsync(long schoolId, long studentId);
        Task<long> InsertParentAsync(long schoolId, Models.Parent parent);
        Task DeleteParentAsync(long schoolId, long parentId);
        Task<bool> ParentLinkExistsAsync(long schoolId, long studentId, long userId);
    }
}
