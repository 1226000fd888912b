namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

/// <summary>
/// One entry of the timetable-type picker bar.
/// </summary>
/// <param name="Id">ID</param>
/// <param name="Name">NAME</param>
public sealed record TimetableTypePickerItem(long Id, string Name);
