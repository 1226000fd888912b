/*
 * Subject categories of one school: list, a single lookup that may return null, insert, update,
 * delete, and an existence check for a category id, each scoped by school id.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Contract for subject category data operations
    /// </summary>
    public interface ISubjectCategoryRepository
    {
        Task<IEnumerable<SubjectCategory>> GetCategoriesAsync(long schoolId);
        Task<SubjectCategory?> GetCategoryByIdAsync(long schoolId, long categoryId);
        Task<long> InsertCategoryAsync(long schoolId, SubjectCategory category);
        Task<bool> UpdateCategoryAsync(long schoolId, SubjectCategory category);
        Task<bool> DeleteCategoryAsync(long schoolId, long categoryId);
        Task<bool> CategoryExistsAsync(long schoolId, long categoryId);
    }
}
