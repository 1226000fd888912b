/*
 * Plain row of the teacher-timetables table holding the teacher's id, name, initials, accent
 * colour string and three workload totals, all set by whoever fills it.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

/// <summary>
/// One row of the teacher-timetables report table: a teacher and their workload totals.
/// </summary>
public class TeacherTimetableRowViewModel
{
    public long TeacherId { get; set; }

    public string TeacherName { get; set; } = string.Empty;

    public string Initials { get; set; } = string.Empty;

    public string AccentBrush { get; set; } = "#2196F3";
    public int TotalSubjects { get; set; }

    /// <summary>
    /// TotalGroups
    /// </summary>
    public int TotalGroups { get; set; }
    /// <summary>
    /// The totals stay at zero until set.
    /// </summary>
    public int TotalPeriods { get; set; }
}
