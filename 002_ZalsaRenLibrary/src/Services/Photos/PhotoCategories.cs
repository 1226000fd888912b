/*
 * Defines the fixed set of photo category names, which double as folder names and as the Category
 * column value; IsKnown is the gate both the catalogue and the folder use.
 */
namespace ZalsaRen.Library.Services.Photos;

/// <summary>
/// The photo categories the server knows about. An unknown value is refused,
/// which keeps a typo from minting a folder (or a catalogue row) nothing else
/// will ever look for.
/// </summary>
public static class PhotoCategories
{
    public const string Students = "StudentPhotos";

    public const string Employees = "EmployeePhotos";

    public const string Posts = "PostImages";

    /// <summary>
    /// Accepted by the server but absent from SyncedOnDesktop.
    /// </summary>
    public const string Users = "UserPhotos";

    public const string Schools = "SchoolLogos";

    /// <summary>Every category the server accepts.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Students, Employees, Posts, Users, Schools,
    ];

    /// <summary>
    /// The categories the desktop moves to and from the server - a subset of
    /// <see cref="All"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> SyncedOnDesktop =
    [
        Students, Employees, Posts, Schools,
    ];

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "studentphotos" is refused.
    /// </summary>
    public static bool IsKnown(string? category)
        => category is not null && All.Contains(category, StringComparer.Ordinal);
}
