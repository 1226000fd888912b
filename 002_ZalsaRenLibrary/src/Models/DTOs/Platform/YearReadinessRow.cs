/*
 * One active school and whether it holds an active registration for a given academic year.
 */
namespace ZalsaRen.Library.Models.DTOs.Platform;

public sealed class YearReadinessRow
{
    public long   SchoolId   { get; set; }
    public string SchoolName { get; set; } = string.Empty;
    public string SchoolCode { get; set; } = string.Empty;
    public bool   Ready      { get; set; }
}
