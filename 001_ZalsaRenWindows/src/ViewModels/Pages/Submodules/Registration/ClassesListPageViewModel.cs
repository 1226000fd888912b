/*
 * Builds the rows, menu entries and editable items that the class registration screens bind to.
 * ClassRowViewModel copies a ClassWithStatsDto into read-only properties and derives a monogram
 * badge and an accent brush. A private constructor makes a synthetic "All classes" row that is
 * marked by a zero Id. EditableSubject wraps a catalogue Subject with selection state, and
 * registration rules clear that selection. EditableSubjectRegistration keeps separate edit
 * buffers, so inline changes reach the wrapped DTO only when CommitEdit runs.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using System.Windows;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

/// <summary>
/// One actionable item in the reports dropdown. <see cref="Code"/>
/// identifies the report; <see cref="Name"/> is what the menu shows.
/// </summary>
public sealed class ClassReportMenuItem
{
    public ClassReportMenuItem(string code, string name) { Code = code; Name = name; }

    public string Code { get; }
    public string Name { get; }
    /// <summary>
    /// Returning Name lets a control that shows the item without a template display its label.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One bulk action offered for classes: an identifier and the label
/// the picker shows.
/// </summary>
public sealed record ClassBulkCommand(string Id, string DisplayLabel);

#region ClassesListPageViewModel
/// <summary>
/// The row is a fixed snapshot: every property is get-only and set once in a constructor, so it
/// raises no change notifications after construction.
/// </summary>
public sealed class ClassRowViewModel : ViewModelBase
{
    public ClassRowViewModel(ClassWithStatsDto dto)
    {
        // The check runs before any DTO member is read, so a null DTO never leaves a half-filled
        // row.
        ArgumentNullException.ThrowIfNull(dto);
        Id = dto.Id;
        OptionId = dto.OptionId;
        ClassCode = dto.ClassCode;
        ClassName = dto.ClassName;
        OptionName = dto.OptionName;
        SubjectCount = dto.SubjectCount;
        StudentCount = dto.StudentCount;
        TotalCompulsoryFee = dto.TotalCompulsoryFee;
        IsActive = dto.IsActive;
        // The badge is computed once from the DTO's code and name; BuildInitials shows the
        // fallback order.
        InitialsBadge = BuildInitials(dto.ClassCode, dto.ClassName);
        AccentBrush = AccentBrushPalette.Resolve(dto.OptionId);
    }

    /// <summary>
    /// Private sentinel-only ctor — bypasses the DTO constructor by
    /// taking the minimal projection (label & initials). Used by
    /// <see cref="CreateAllClassesSentinel"/> to build the synthetic
    /// "All classes" row.
    /// </summary>
    private ClassRowViewModel(string className, string initials)
    {
        Id = 0;             // sentinel — never collides with a real PK
        ClassName = className;
        ClassCode = string.Empty;
        OptionName = string.Empty;
        InitialsBadge = initials;
        // Gray is used when the resource is missing or is not a Brush. The sentinel's counts, fee,
        // OptionId and IsActive keep their default values.
        AccentBrush = System.Windows.Application.Current.TryFindResource("MaterialDesignBodyLight")
            as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>Construct the synthetic "All classes" sentinel. Callers
    /// MUST localise <paramref name="label"/> first. The caller checks
    /// <see cref="IsAllClassesSentinel"/> before dispatching to a
    /// specific-class action.</summary>
    public static ClassRowViewModel CreateAllClassesSentinel(string label) =>
        new(label, "★");

    /// <summary>True if this row is the synthetic "All classes"
    /// sentinel. Detected by the sentinel ctor having zeroed the Id —
    /// real classes always have a non-zero PK.</summary>
    public bool IsAllClassesSentinel => Id == 0;

    public long Id { get; }
    public long OptionId { get; }
    public string ClassCode { get; }
    public string ClassName { get; }
    public string OptionName { get; }
    public int SubjectCount { get; }
    public int StudentCount { get; }
    public long TotalCompulsoryFee { get; }
    public bool IsActive { get; }

    /// <summary>Monogram used as the badge text. Uses the class code
    /// when it has at most four characters, falls back to the first
    /// letters of the class name, finally to <c>"?"</c>.</summary>
    public string InitialsBadge { get; }

    public System.Windows.Media.Brush AccentBrush { get; }

    /// <summary>Joined display string: code + name.</summary>
    public string ClassDisplay =>
        ZalsaRen.Library.Models.ClassLabel.Format(ClassCode, ClassName);

    /// <summary>True iff <see cref="OptionName"/> carries a non-blank
    /// value.</summary>
    public bool HasOptionName => !string.IsNullOrWhiteSpace(OptionName);

    /// <summary>
    /// Worked cases: code "6A" gives "6A". A longer code such as "SCIENCE1" falls through to the
    /// name, where "Form Two-B" splits into Form, Two and B and gives "FB". A one-word name such as
    /// "Physics" gives "PH". Both values blank gives "?".
    /// </summary>
    private static string BuildInitials(string? classCode, string? className)
    {
        // A code of four characters or fewer is upper-cased whole, including any inner spaces.
        if (!string.IsNullOrWhiteSpace(classCode) && classCode!.Length <= 4)
            return classCode.ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(className))
        {
            // Space, hyphen and underscore all separate words, and runs of separators yield no
            // empty parts.
            var parts = className!.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            // Math.Min keeps a one-letter word, such as "X", from overrunning its length.
            if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
            // Only the first and last words count, so middle words never affect the badge.
            return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
        }
        return "?";
    }
}
#endregion

#region CreateClassViewModel
/// <summary>
/// One entry in the Option selector. <see cref="OptionId"/> is nullable
/// so the list can carry "All" (null) and per-Option entries together.
/// </summary>
public sealed class OptionFilterVm
{
    public OptionFilterVm(long? optionId, string display)
    {
        OptionId = optionId;
        Display = display;
    }

    public long? OptionId { get; }
    public string Display { get; }

    /// <summary>
    /// Returning Display lets the selector show the label without a template; a null OptionId still
    /// shows its text.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// Selectable catalogue subject row.
/// </summary>
public class EditableSubject : ViewModelBase
{
    public EditableSubject(Subject subject)
    {
        Subject = subject ?? throw new ArgumentNullException(nameof(subject));
    }

    /// <summary>
    /// The catalogue Subject row this editable wraps.
    /// </summary>
    public Subject Subject { get; }

    /// <summary>
    /// These pass-throughs read the wrapped Subject on every access and raise no change
    /// notifications of their own.
    /// </summary>
    public long Id => Subject.Id;
    public string SubjectTitle => Subject.SubjectTitle;
    public string SubjectCode => Subject.SubjectCode;
    public int Coefficient => Subject.Coefficient;
    public int? TotalMark => Subject.TotalMark;
    public long? CategoryId => Subject.CategoryId;
    public long OptionId => Subject.OptionId;

    /// <summary>
    /// CategoryName, OptionCode and IsForeignOption do not come from Subject; whoever builds the
    /// row fills them in later, and each setter notifies the view.
    /// </summary>
    private string _categoryName = string.Empty;
    public string CategoryName
    {
        get => _categoryName;
        set => SetField(ref _categoryName, value);
    }

    private string _optionCode = string.Empty;
    public string OptionCode
    {
        get => _optionCode;
        set => SetField(ref _optionCode, value);
    }

    private bool _isForeignOption;
    public bool IsForeignOption
    {
        get => _isForeignOption;
        set => SetField(ref _isForeignOption, value);
    }

    /// <summary>
    /// Only the first character of the title is used, upper-cased with the current culture.
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(SubjectTitle)
        ? "?"
        : SubjectTitle[0].ToString().ToUpper();

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    // Already registered against this class. Setting it forces
    // IsSelected to false.
    private bool _isAlreadyRegistered;
    public bool IsAlreadyRegistered
    {
        get => _isAlreadyRegistered;
        set
        {
            // The value is stored first. Setting true then clears IsSelected, even when the flag
            // was already true. Setting false leaves the selection as it is.
            SetField(ref _isAlreadyRegistered, value);
            if (value) IsSelected = false;
        }
    }
}
#endregion

#region ClassEditorVm
/// <summary>
/// Editable subject registration row. Initialises the editable
/// Coefficient / TotalMark buffers from the underlying DTO and exposes
/// a display ↔ inline edit state.
/// </summary>
public class EditableSubjectRegistration : ViewModelBase
{
    private string? _teachers;
    private int _editedCoefficient;
    private int? _editedTotalMark;
    private bool _isEditing;

    /// <summary>
    /// Seeding the buffers here means the edit fields already hold the committed values before any
    /// BeginEdit.
    /// </summary>
    public EditableSubjectRegistration(SubjectRegistrationDetailDto dto)
    {
        Dto = dto ?? throw new ArgumentNullException(nameof(dto));
        _editedCoefficient = dto.Coefficient;
        _editedTotalMark = dto.TotalMark;
    }

    public SubjectRegistrationDetailDto Dto { get; }
    public long Id => Dto.Id;
    public string SubjectTitle => Dto.SubjectTitle;
    public string? SubjectCode => Dto.SubjectCode;
    public string? CategoryName => Dto.CategoryName;
    public string? ClassName => Dto.ClassName;
    public string OptionCode => Dto.OptionCode;

    /// <summary>
    /// Short teacher line for the row. Null when the row has no teacher
    /// attribution.
    /// </summary>
    public string? Teachers
    {
        get => _teachers;
        set
        {
            // HasTeachers has no backing field, so it is re-announced only when Teachers actually
            // changed.
            if (!SetFieldChanged(ref _teachers, value)) return;
            OnPropertyChanged(nameof(HasTeachers));
        }
    }

    /// <summary>True when <see cref="Teachers"/> is not blank.</summary>
    public bool HasTeachers => !string.IsNullOrWhiteSpace(_teachers);

    /// <summary>Committed Coefficient, read from <see cref="Dto"/>.</summary>
    public int DisplayCoefficient => Dto.Coefficient;

    /// <summary>Committed TotalMark, read from <see cref="Dto"/>.</summary>
    public int? DisplayTotalMark => Dto.TotalMark;

    /// <summary>Coefficient edit buffer; seeded from <see cref="Dto"/>
    /// in <see cref="BeginEdit"/> and written back in
    /// <see cref="CommitEdit"/>.</summary>
    public int EditedCoefficient
    {
        get => _editedCoefficient;
        set => SetField(ref _editedCoefficient, value);
    }

    /// <summary>TotalMark edit buffer.</summary>
    public int? EditedTotalMark
    {
        get => _editedTotalMark;
        set => SetField(ref _editedTotalMark, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetField(ref _isEditing, value);
    }

    /// <summary>
    /// Re-seeding from Dto drops any values left in the buffers by an earlier cancelled edit.
    /// </summary>
    public void BeginEdit()
    {
        EditedCoefficient = Dto.Coefficient;
        EditedTotalMark = Dto.TotalMark;
        IsEditing = true;
    }
    /// <summary>
    /// The buffers are written straight into the wrapped DTO with no range checks. Any holder of
    /// that DTO sees the new values at once.
    /// </summary>
    public void CommitEdit()
    {
        Dto.Coefficient = EditedCoefficient;
        Dto.TotalMark = EditedTotalMark;
        IsEditing = false;
        // The display properties read Dto directly and have no setters, so they must be announced
        // by hand after the write-back.
        OnPropertyChanged(nameof(DisplayCoefficient));
        OnPropertyChanged(nameof(DisplayTotalMark));
    }
    /// <summary>
    /// The buffers keep the abandoned values after a cancel; the next BeginEdit overwrites them.
    /// </summary>
    public void CancelEdit() => IsEditing = false;
}
#endregion
