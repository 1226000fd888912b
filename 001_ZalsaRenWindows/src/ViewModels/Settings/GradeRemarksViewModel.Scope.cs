/*
 * Whether the grade-remark editor is showing one class's scale rather than the whole school's.
 */
namespace ZalsaRen.Windows.ViewModels.Settings;

public sealed partial class GradeRemarksViewModel
{
    public bool IsClassScope => SelectedScope?.ClassId is not null;
}
