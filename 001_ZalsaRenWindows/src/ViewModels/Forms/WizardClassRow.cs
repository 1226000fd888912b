/*
 * Holds the state of one class-picker row: identifying values copied once from a
 * ClassesWithOptions record, plus mutable selection, teacher, registration and foreign-option
 * fields. Changing the selection or the teacher id stores the new value first and then raises
 * SelectionChanged, so a listener reading the row sees the update. The teacher name and foreign
 * flag only go through SetField.
 */
using System;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One row of the wizard's class picker. Wraps a <see cref="ClassesWithOptions"/> plus
/// per-row state (selected toggle, per-class teacher pick).
/// </summary>
public sealed partial class WizardClassRow : ViewModelBase
{
    private bool _isSelected;
    private long? _teacherId;
    private string? _teacherName;
    private long? _existingRegistrationId;
    private bool _isForeignOption;

    /// <summary>
    /// Identifying values are read once here and are exposed read-only afterwards.
    /// </summary>
    public WizardClassRow(ClassesWithOptions cls)
    {
        ClassId      = cls.ClassId;
        ClassCode    = cls.ClassCode;
        ClassName    = cls.ClassName;
        OptionId     = cls.OptionId;
        OptionCode   = cls.OptionCode;
    }

    public long ClassId { get; }
    public string ClassCode { get; }
    public string ClassName { get; }
    public long OptionId { get; }
    public string OptionCode { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetFieldChanged(ref _isSelected, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long? TeacherId
    {
        get => _teacherId;
        set
        {
            if (!SetFieldChanged(ref _teacherId, value)) return;
            // When the teacher id changes, this also notifies HasOwnTeacher and then raises
            // SelectionChanged, as a selection toggle does.
            OnPropertyChanged(nameof(HasOwnTeacher));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? TeacherName
    {
        get => _teacherName;
        // Setting only the name never raises SelectionChanged.
        set => SetField(ref _teacherName, value);
    }

    public long? ExistingRegistrationId
    {
        get => _existingRegistrationId;
        set
        {
            if (!SetFieldChanged(ref _existingRegistrationId, value)) return;
            // Bindings on AlreadyRegistered are told to re-read whenever this id changes.
            OnPropertyChanged(nameof(AlreadyRegistered));
        }
    }

    public bool IsForeignOption
    {
        get => _isForeignOption;
        set => SetField(ref _isForeignOption, value);
    }

    /// <summary>Raised when the user toggles selection or changes the teacher pick.</summary>
    public event EventHandler? SelectionChanged;
}
