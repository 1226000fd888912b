/*
 * Defines the fixed string values for post type, status and visibility, and a service that
 * prepares Post entities before IPostRepository stores them. Every save turns the RichDocument
 * body into sanitised JSON plus a plain-text excerpt and assigns a slug through MakeSlugAsync,
 * which pairs the static Slugify with repeated SlugExistsAsync checks scoped to the post's
 * SchoolId. PublishedAtUtc is filled the first time a post is saved as published and is not
 * cleared afterwards.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Content;

/// <summary>
/// Shared vocabulary for the CMS. Kept here rather than in entity helpers because
/// the abuse detector, the permission evaluator and the audit labels all reference
/// the same set.
/// </summary>
public static class PostTypes
{
    public const string Announcement = "announcement";
    public const string News         = "news";
    public const string Event        = "event";
    public const string Circular     = "circular";
    public const string Achievement  = "achievement";
    public const string Vacancy      = "vacancy";

    /// <summary>
    /// Holds the constants in declaration order; IsKnown looks values up here with ordinal,
    /// case-sensitive equality, so "News" is not a known type.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Announcement, News, Event, Circular, Achievement, Vacancy,
    ];

    public static bool IsKnown(string? value) => value is not null && All.Contains(value);
}

public static class PostStatuses
{
    public const string Draft     = "draft";
    public const string Published = "published";
    public const string Archived  = "archived";

    public static readonly IReadOnlyList<string> All = [Draft, Published, Archived];
}

public static class PostVisibilities
{
    public const string Public  = "public";
    public const string Private = "private";

    public static readonly IReadOnlyList<string> All = [Public, Private];
}

// -- Posts --------------------------------------------------------------

/// <summary>
/// Owns the slug and body conventions. Controllers hand over an already-validated
/// entity; this service decides how it is stored, never *who* may store it.
/// </summary>
public sealed class PostService : IPostService
{
    private readonly IPostRepository _posts;

    public PostService(IPostRepository posts)
    {
        _posts = posts ?? throw new ArgumentNullException(nameof(posts));
    }

    public async Task<long> CreateAsync(Post draft, RichDocument body, long authorUserId)
    {
        var now = DateTime.UtcNow;
        draft.UserId        = authorUserId;
        // Content holds the sanitised tree, but the excerpt is read from the body as passed in.
        draft.Content       = body.Sanitised().ToJson();
        draft.Excerpt       = body.Excerpt();
        draft.Slug          = await MakeSlugAsync(draft.SchoolId, draft.Title);
        draft.CreatedAtUtc  = now;
        draft.UpdatedAtUtc  = now;
        // A post created straight as published gets one instant for CreatedAtUtc, UpdatedAtUtc and
        // PublishedAtUtc; any other status leaves PublishedAtUtc null until it is published.
        draft.PublishedAtUtc = draft.Status == PostStatuses.Published ? now : null;

        return await _posts.InsertPostAsync(draft);
    }

    public async Task UpdateAsync(Post post, RichDocument body)
    {
        post.Content = body.Sanitised().ToJson();
        post.Excerpt = body.Excerpt();

        // A slugged post keeps its URL once it has been shared; a draft that has
        // never left the building is free to adopt a better slug from a new title.
        if (post.Status == PostStatuses.Draft || string.IsNullOrWhiteSpace(post.Slug))
            post.Slug = await MakeSlugAsync(post.SchoolId, post.Title, post.Id);

        if (post.Status == PostStatuses.Published && post.PublishedAtUtc is null)
            post.PublishedAtUtc = DateTime.UtcNow;

        post.UpdatedAtUtc = DateTime.UtcNow;
        await _posts.UpdatePostAsync(post);
    }

    public async Task SetStatusAsync(Post post, string status)
    {
        post.Status = status;

        // Archiving or returning to draft leaves PublishedAtUtc untouched, and republishing keeps
        // the original date because it is only set while null.
        if (status == PostStatuses.Published && post.PublishedAtUtc is null)
            post.PublishedAtUtc = DateTime.UtcNow;

        post.UpdatedAtUtc = DateTime.UtcNow;
        await _posts.UpdatePostAsync(post);
    }

    /// <summary>
    /// Derives a stable, URL-safe slug from a title, suffixing <c>-2</c>, <c>-3</c>…
    /// until it is unique within the school. Titles that reduce to nothing
    /// (emoji-only, for instance) fall back to <c>post</c>.
    /// </summary>
    public async Task<string> MakeSlugAsync(long schoolId, string title,
                                            long? exceptId = null)
    {
        var baseSlug = Slugify(title);

        if (baseSlug.Length == 0)
            baseSlug = "post";

        if (!await _posts.SlugExistsAsync(schoolId, baseSlug, exceptId))
            return baseSlug;

        // Tries "-2" through "-199": with "open-day" and "open-day-2" taken, the loop returns
        // "open-day-3". After 198 clashes it falls through to the timestamp suffix.
        for (var suffix = 2; suffix < 200; suffix++)
        {
            var candidate = $"{baseSlug}-{suffix}";
            if (!await _posts.SlugExistsAsync(schoolId, candidate, exceptId))
                return candidate;
        }

        // Pathological collision on the same title. A timestamp is unique enough.
        return $"{baseSlug}-{DateTime.UtcNow:yyyyMMddHHmmss}";
    }

    /// <summary>
    /// Title → slug. Diacritics are folded to their base letter because a slug that
    /// renders as gibberish once encoded is worse than an imperfect one.
    /// </summary>
    public static string Slugify(string? title)
    {
        // Null, empty and whitespace titles give an empty string, which MakeSlugAsync replaces
        // with "post".
        if (string.IsNullOrWhiteSpace(title))
            return string.Empty;

        // FormD splits an accented letter into its base letter plus a combining mark, so "é"
        // becomes "e" followed by a mark that the loop then skips.
        var normalised = title.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalised.Length);
        var lastWasDash = false;

        foreach (var c in normalised)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Letters and digits are kept lowercased; any other character starts at most one dash,
            // and none is written before the first kept character, so "  Sports Day!! Room 12"
            // becomes "sports-day-room-12".
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
                lastWasDash = false;
            }
            else if (!lastWasDash && sb.Length > 0)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }

        var slug = sb.ToString().TrimEnd('-');

        // Caps slugs at 80 characters; when the cut leaves a dash past index 20 the slug is
        // shortened to its last whole word, otherwise the hard cut stands.
        if (slug.Length > 80)
        {
            slug = slug[..80];
            var lastDash = slug.LastIndexOf('-');
            if (lastDash > 20) slug = slug[..lastDash];
        }

        return slug;
    }
}
