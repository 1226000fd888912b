/*
 * One subject of a school's catalogue, under an option and optionally a category, with its codes,
 * coefficient and total mark.
 */
namespace ZalsaRen.Library.Models;

public class Subject
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long OptionId { get; set; }

    public long? CategoryId { get; set; }

    public string SubjectCode { get; set; } = string.Empty;

    public string SubjectTitle { get; set; } = string.Empty;

    public string? GceCode { get; set; }

    public int Coefficient { get; set; }

    public int? TotalMark { get; set; }

    public bool IsActive { get; set; } = true;
}
