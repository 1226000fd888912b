/*
 * Stores school news posts and serves three views of them. The first is a cross-school public feed
 * joined to each school's name, code and logo; the second is a per-school feed, and the third is a
 * management list that includes drafts and the author's first name. Both feeds return only
 * published posts whose expiry is unset or later than the current UTC time, which is bound as
 * @Now. Posts can be found by Id or by slug within a school, and SlugExistsAsync lets a caller
 * check that a slug is free before saving.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories
{
    public class PostRepository : IPostRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly IIdGenerator _idGenerator;
        private const string ConnName = "Default";

        /// <summary>
        /// Column list shared by the full-post queries, so each row maps onto Post by column name.
        /// </summary>
        private const string Cols = @"
        Id, SchoolId, UserId, CategoryId, Title, Excerpt, Content, ImageUrl, Slug,
        PostType, Status, Visibility, IsImportant, AllowComments, ViewCount,
        CreatedAtUtc, UpdatedAtUtc, PublishedAtUtc,
        EventStartUtc, EventEndUtc, ExpiresAtUtc";

        private const string NotExpired = "(`ExpiresAtUtc` IS NULL OR `ExpiresAtUtc` > @Now)";

        public PostRepository(IDataAccess dataAccess, IIdGenerator idGenerator)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        }

        /// <summary>
        /// Published, public, unexpired posts across all schools, newest first.
        /// </summary>
        public async Task<IEnumerable<PublicPostDto>> GetPublicPostsAsync(int limit = 10)
        {
            const string sql = @"
            SELECT p.Id, p.SchoolId, p.Title, p.Excerpt, p.ImageUrl, p.Slug,
                   p.PostType, p.IsImportant, p.PublishedAtUtc, p.CreatedAtUtc,
                   p.EventStartUtc,
                   s.SchoolName, s.SchoolCode, s.LogoUrl AS SchoolLogoUrl
              FROM `posts` p
              JOIN `schools` s ON s.Id = p.SchoolId
             WHERE p.Status = 'published' AND p.Visibility = 'public'
               AND (p.ExpiresAtUtc IS NULL OR p.ExpiresAtUtc > @Now)
             ORDER BY p.PublishedAtUtc DESC
             LIMIT @Limit;";
            // Now is read once per call, so a post that expired a moment ago is already excluded.
            // The inner JOIN drops posts with no matching school row, and limit defaults to 10.
            return await _dataAccess.LoadDataAsync<PublicPostDto, object>(sql, new { Limit = limit, Now = DateTime.UtcNow }, ConnName);
        }

        public async Task<IEnumerable<Post>> GetSchoolPostsAsync(long schoolId, int limit = 10)
        {
            // Unlike the public feed, Visibility is not checked here, so a school's non-public
            // published posts are included.
            string sql = $@"
            SELECT {Cols} FROM `posts`
            WHERE `SchoolId` = @SchoolId AND `Status` = 'published' AND {NotExpired}
            ORDER BY `PublishedAtUtc` DESC
            LIMIT @Limit;";
            return await _dataAccess.LoadDataAsync<Post, object>(sql, new { SchoolId = schoolId, Limit = limit, Now = DateTime.UtcNow }, ConnName);
        }

        public async Task<IEnumerable<PostListItemDto>> GetPostsForManagementAsync(long schoolId)
        {
            // No status or expiry filter is applied, so drafts and expired posts are listed too.
            // The LEFT JOIN keeps posts whose author row is missing, with AuthorName null.
            // Unpublished posts sort by CreatedAtUtc in place of their null PublishedAtUtc, and Id
            // breaks ties.
            const string sql = @"
            SELECT p.Id, p.SchoolId, p.UserId, p.Title, p.Excerpt, p.ImageUrl, p.Slug,
                   p.PostType, p.Status, p.Visibility, p.IsImportant, p.ViewCount,
                   p.CreatedAtUtc, p.UpdatedAtUtc, p.PublishedAtUtc,
                   p.EventStartUtc, p.EventEndUtc, p.ExpiresAtUtc,
                   u.FirstName AS AuthorName
              FROM `posts` p
              LEFT JOIN `users` u ON u.Id = p.UserId
             WHERE p.SchoolId = @SchoolId
             ORDER BY COALESCE(p.PublishedAtUtc, p.CreatedAtUtc) DESC, p.Id DESC;";
            return await _dataAccess.LoadDataAsync<PostListItemDto, object>(sql, new { SchoolId = schoolId }, ConnName);
        }

        public async Task<Post?> GetPostByIdAsync(long postId)
        {
            string sql = $"SELECT {Cols} FROM `posts` WHERE `Id` = @Id;";
            // Returns null when no post has this Id; the lookup is not limited to a school.
            return (await _dataAccess.LoadDataAsync<Post, object>(sql, new { Id = postId }, ConnName)).FirstOrDefault();
        }

        public async Task<Post?> GetPostBySlugAsync(long schoolId, string slug)
        {
            string sql = $"SELECT {Cols} FROM `posts` WHERE `SchoolId` = @SchoolId AND `Slug` = @Slug;";
            // The slug match is limited to one school, so two schools can use the same slug.
            return (await _dataAccess.LoadDataAsync<Post, object>(sql, new { SchoolId = schoolId, Slug = slug }, ConnName)).FirstOrDefault();
        }

        /// <summary>True when another post in the school already uses this slug —
        /// two posts sharing a slug would make the slug lookup ambiguous.</summary>
        public async Task<bool> SlugExistsAsync(long schoolId, string slug, long? exceptId = null)
        {
            // With exceptId set, that post is left out, so a post being updated does not clash
            // with its own slug; with null, every post in the school counts.
            const string sql = @"
            SELECT COUNT(*) FROM `posts`
             WHERE `SchoolId` = @SchoolId
               AND `Slug` = @Slug
               AND (@ExceptId IS NULL OR `Id` <> @ExceptId);";
            var count = (await _dataAccess.LoadDataAsync<long, object>(sql,
                new { SchoolId = schoolId, Slug = slug, ExceptId = exceptId }, ConnName)).FirstOrDefault();
            return count > 0;
        }

        public async Task<long> InsertPostAsync(Post post)
        {
            // Any Id on the incoming post is replaced by the next one from the generator, keyed
            // "posts" and the post's school. Every other field, timestamps included, is written
            // exactly as supplied.
            post.Id = await _idGenerator.NextIdAsync(nameof(Post).ToLower() + "s", post.SchoolId);
            const string sql = @"
            INSERT INTO `posts`
                (Id, SchoolId, UserId, CategoryId, Title, Excerpt, Content, ImageUrl, Slug,
                 PostType, Status, Visibility, IsImportant, AllowComments, ViewCount,
                 CreatedAtUtc, UpdatedAtUtc, PublishedAtUtc,
                 EventStartUtc, EventEndUtc, ExpiresAtUtc)
            VALUES
                (@Id, @SchoolId, @UserId, @CategoryId, @Title, @Excerpt, @Content, @ImageUrl, @Slug,
                 @PostType, @Status, @Visibility, @IsImportant, @AllowComments, @ViewCount,
                 @CreatedAtUtc, @UpdatedAtUtc, @PublishedAtUtc,
                 @EventStartUtc, @EventEndUtc, @ExpiresAtUtc);";
            await _dataAccess.SaveDataAsync(sql, post, ConnName);
            return post.Id;
        }

        public async Task<bool> UpdatePostAsync(Post post)
        {
            // UpdatedAtUtc is overwritten with the current time. SchoolId, UserId, CategoryId,
            // CreatedAtUtc and ViewCount are not in the SET list, so an update never changes them
            // and view counts are preserved.
            post.UpdatedAtUtc = DateTime.UtcNow;
            const string sql = @"
            UPDATE `posts` SET
                Title = @Title, Excerpt = @Excerpt, Content = @Content, ImageUrl = @ImageUrl,
                Slug = @Slug, PostType = @PostType, Status = @Status, Visibility = @Visibility,
                IsImportant = @IsImportant, AllowComments = @AllowComments,
                UpdatedAtUtc = @UpdatedAtUtc, PublishedAtUtc = @PublishedAtUtc,
                EventStartUtc = @EventStartUtc, EventEndUtc = @EventEndUtc,
                ExpiresAtUtc = @ExpiresAtUtc
            WHERE Id = @Id;";
            await _dataAccess.SaveDataAsync(sql, post, ConnName);
            // Returns true whenever the statement completes, whether or not a post had that Id.
            return true;
        }

        public async Task<bool> DeletePostAsync(long postId)
        {
            const string sql = "DELETE FROM `posts` WHERE `Id` = @Id;";
            await _dataAccess.SaveDataAsync(sql, new { Id = postId }, ConnName);
            // Returns true whenever the statement completes, even when no post had that Id.
            return true;
        }

        public async Task IncrementViewCountAsync(long postId)
        {
            // The increment is computed in SQL from the stored value, so each call adds exactly
            // one to the stored count; an unknown Id updates nothing.
            const string sql = "UPDATE `posts` SET `ViewCount` = `ViewCount` + 1 WHERE `Id` = @Id;";
            await _dataAccess.SaveDataAsync(sql, new { Id = postId }, ConnName);
        }
    }
}
