/*
 * A school news post or announcement: its body, type, status, visibility and UTC dates.
 */
namespace ZalsaRen.Library.Models
{
    /// <summary>
    /// Only plain settable properties, so any loader can fill every member; no member checks or
    /// derives another.
    /// </summary>
    public class Post
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        /// <summary>
        /// UserId and CategoryId are nullable, unlike SchoolId, so a post can hold no user or
        /// category id.
        /// </summary>
        public long? UserId { get; set; }

        public long? CategoryId { get; set; }

        public string Title { get; set; } = string.Empty;

        public string? Excerpt { get; set; }

        public string? Content { get; set; }

        public string? ImageUrl { get; set; }

        public string Slug { get; set; } = string.Empty;

        /// <summary>
        /// PostType, Status and Visibility take any text, with an empty default.
        /// </summary>
        public string PostType { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string Visibility { get; set; } = string.Empty;

        public bool IsImportant { get; set; }

        public bool AllowComments { get; set; }

        public int ViewCount { get; set; }

        /// <summary>
        /// All six dates are nullable; a caller comparing them with local time must convert first.
        /// </summary>
        public DateTime? CreatedAtUtc { get; set; }

        public DateTime? UpdatedAtUtc { get; set; }

        public DateTime? PublishedAtUtc { get; set; }

        public DateTime? EventStartUtc { get; set; }

        public DateTime? EventEndUtc { get; set; }

        public DateTime? ExpiresAtUtc { get; set; }
    }
}
