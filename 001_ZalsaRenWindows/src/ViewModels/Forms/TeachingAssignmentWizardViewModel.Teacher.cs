/*
 * The teacher flags of the teaching assignment wizard: whether it was opened for one employee,
 * which hides the teacher picker, and whether a default teacher is chosen.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed partial class TeachingAssignmentWizardViewModel
{
    public bool IsTeacherPreset => PresetEmployeeId.HasValue;

    public bool HasTeacher => _defaultTeacherId.HasValue;
}
