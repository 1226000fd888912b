/*
 * A subject registered for a class, flattened with its class, subject, category and option names.
 */
namespace ZalsaRen.Library.Models.DTOs;

/// <summary>
/// Holds one subject registration's ids next to their display texts as plain settable properties.
/// Every text except GceCode starts as an empty string, and only GceCode, CategoryId and TotalMark
/// can be null.
/// </summary>
public class SubjectRegistrationDetailDto
{
    public long Id { get; set; }

    public long ClassId { get; set; }

    public string ClassName { get; set; } = string.Empty;

    public long SubjectId { get; set; }

    public string SubjectTitle { get; set; } = string.Empty;

    public string SubjectCode { get; set; } = string.Empty;

    public string? GceCode { get; set; }

    /// <summary>
    /// When CategoryId is null, CategoryName still reads as an empty string unless something sets
    /// it.
    /// </summary>
    public long? CategoryId { get; set; }

    public string CategoryName { get; set; } = string.Empty;

    public long OptionId { get; set; }

    public string OptionCode { get; set; } = string.Empty;

    public int Coefficient { get; set; }

    public int? TotalMark { get; set; }

    public bool IsActive { get; set; }
}
