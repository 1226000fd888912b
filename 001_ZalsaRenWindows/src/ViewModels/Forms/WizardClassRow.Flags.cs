/*
 * The derived flags of a class-picker row: whether the row names its own teacher, and whether the
 * chosen subject is already registered to the class.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed partial class WizardClassRow
{
    /// <summary>The row names a teacher of its own instead of the wizard's default one.</summary>
    public bool HasOwnTeacher => _teacherId.HasValue;

    /// <summary>Counted by the plan as a class that names its own teacher.</summary>
    public bool AlreadyHasTeacher => HasOwnTeacher;

    public bool AlreadyRegistered => _existingRegistrationId.HasValue;
}
