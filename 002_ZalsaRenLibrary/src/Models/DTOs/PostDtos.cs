/*
 * Read-only shapes of the post queries: the cross-school public feed with each school's name,
 * code and logo, the management list with the author's first name, and the active schools with
 * their student counts. Each property is named after the column or alias that fills it.
 */
namespace ZalsaRen.Library.Models.DTOs;

/// <summary>A published public post with the school that wrote it.</summary>
public class PublicPostDto
{
    public long      Id             { get; set; }
    public long      SchoolId       { get; set; }
    public string    Title          { get; set; } = string.Empty;
    public string?   Excerpt        { get; set; }
    public string?   ImageUrl       { get; set; }
    public string    Slug           { get; set; } = string.Empty;
    public string    PostType       { get; set; } = string.Empty;
    public bool      IsImportant    { get; set; }
    public DateTime? PublishedAtUtc { get; set; }
    public DateTime  CreatedAtUtc   { get; set; }
    public DateTime? EventStartUtc  { get; set; }
    public string    SchoolName     { get; set; } = string.Empty;
    public string    SchoolCode     { get; set; } = string.Empty;
    public string?   SchoolLogoUrl  { get; set; }
}

/// <summary>A post of the school in the management list, drafts included.</summary>
public class PostListItemDto
{
    public long      Id             { get; set; }
    public long      SchoolId       { get; set; }
    public long?     UserId         { get; set; }
    public string    Title          { get; set; } = string.Empty;
    public string?   Excerpt        { get; set; }
    public string?   ImageUrl       { get; set; }
    public string    Slug           { get; set; } = string.Empty;
    public string    PostType       { get; set; } = string.Empty;
    public string    Status         { get; set; } = string.Empty;
    public string    Visibility     { get; set; } = string.Empty;
    public bool      IsImportant    { get; set; }
    public int       ViewCount      { get; set; }
    public DateTime? CreatedAtUtc   { get; set; }
    public DateTime? UpdatedAtUtc   { get; set; }
    public DateTime? PublishedAtUtc { get; set; }
    public DateTime? EventStartUtc  { get; set; }
    public DateTime? EventEndUtc    { get; set; }
    public DateTime? ExpiresAtUtc   { get; set; }
    public string?   AuthorName     { get; set; }

    public bool IsExpired => ExpiresAtUtc is DateTime expires && expires <= DateTime.UtcNow;
}

/// <summary>An active school with its active students.</summary>
public class SchoolStudentCountDto
{
    public string SchoolCode   { get; set; } = string.Empty;
    public string SchoolName   { get; set; } = string.Empty;
    public int    StudentCount { get; set; }
}
