/*
 * One term (session) of a school's academic year, with its code, ratio, start and end, and the
 * active and regular flags.
 */
namespace ZalsaRen.Library.Models;

public class Session
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long AcademicYearId { get; set; }

    public string SessionName { get; set; } = string.Empty;

    public string SessionCode { get; set; } = string.Empty;

    public double SessionRatio { get; set; } = 1;

    public DateTime SessionStart { get; set; }

    public DateTime SessionEnd { get; set; }

    public bool IsActive { get; set; } = true;

    public bool IsRegular { get; set; } = true;
}
