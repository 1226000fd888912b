/*
 * Declares post storage. It includes a public landing feed that takes no schoolId, school-scoped
 * lists and slug lookups, a management listing, CRUD by post id, and a view counter.
 */
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for school posts (announcements + news).
    /// </summary>
    public interface IPostRepository
    {
        // Public landing page posts
        Task<IEnumerable<PublicPostDto>> GetPublicPostsAsync(int limit = 10);
        Task<IEnumerable<Models.Post>> GetSchoolPostsAsync(long schoolId, int limit = 10);
        Task<IEnumerable<PostListItemDto>> GetPostsForManagementAsync(long schoolId);
        /// <summary>
        /// The id-based calls take no schoolId, unlike the slug lookup and the slug check.
        /// </summary>
        Task<Models.Post?> GetPostByIdAsync(long postId);
        Task<Models.Post?> GetPostBySlugAsync(long schoolId, string slug);
        /// <summary>
        /// exceptId lets an edit keep its own slug. Left null, every post of the school is checked.
        /// </summary>
        Task<bool> SlugExistsAsync(long schoolId, string slug, long? exceptId = null);
        Task<long> InsertPostAsync(Models.Post post);
        Task<bool> UpdatePostAsync(Models.Post post);
        Task<bool> DeletePostAsync(long postId);
        Task IncrementViewCountAsync(long postId);
    }
}
