/*
 * View models that turn academic records into bindable rows for WPF screens. They cover
 * teaching-group palette chips, the class filter, timetable cards, class enrolment rows, exam
 * pickers, mark-entry deadlines with per-teacher extensions, and mark cells. Most are read-only
 * wrappers that derive display text and colours from a DTO or model passed to the constructor. The
 * deadline row and the mark cell hold state: their setters check input and raise change
 * notifications for the derived properties that depend on it. Those raises must stay in step with
 * any new dependent property. Colour brushes are built once, frozen and shared statically by all
 * rows.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Services.Academics;
using System;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Windows.Media;


namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

/// <summary>
/// Wraps one teaching group as a palette chip, paired with its assigned teacher if there is one;
/// display values are read from the group on every access.
/// </summary>
public sealed class PaletteRowVm
{
    public PaletteRowVm(TeachingGroup group, long? teacherId, string teacherName)
    {
        this.Group = group;
        this.TeacherId = teacherId;
        // A null name becomes empty, so the string checks below never meet null.
        this.TeacherName = teacherName ?? string.Empty;
    }
    public TeachingGroup Group { get; }

    public long? TeacherId { get; }

    public string TeacherName { get; }

    public long GroupId => this.Group.Id;

    /// <summary>
    /// Falls back to the group name when the code is null, empty or whitespace, so a chip always
    /// has a label.
    /// </summary>
    public string Code => string.IsNullOrWhiteSpace(this.Group.Code) ? this.Group.Name : this.Group.Code!;

    public string Name => this.Group.Name;

    public string SubjectTitle => this.Group.SubjectTitle ?? string.Empty;

    public bool HasSubjectTitle => !string.IsNullOrWhiteSpace(this.Group.SubjectTitle);

    /// <summary>
    /// Needs both an id and a non-blank name, while HasNoTeacher looks only at the id, so a row
    /// with an id but a blank name reports neither.
    /// </summary>
    public bool HasTeacher => this.TeacherId.HasValue && !string.IsNullOrWhiteSpace(this.TeacherName);

    public bool HasNoTeacher => !this.TeacherId.HasValue;

    // What the chip's tooltip shows: the group name, plus the teacher when one is assigned.
    public string ToolTipText => this.HasTeacher
        ? $"{this.Name}\nTaken by {this.TeacherName}"
        : this.Name;
}

/// <summary>
/// One option in the "Class" dropdown. <see cref="ClassId"/> is null for the
/// "All classes" item so the caller does not have to map the sentinel back.
/// </summary>
public sealed class ClassFilterVm
{
    /// <summary>
    /// Shared sentinel with no class id; its text is looked up when read, so the stored empty
    /// string is never shown.
    /// </summary>
    public static readonly ClassFilterVm All = new(null, string.Empty);

    private readonly string _display;

    public ClassFilterVm(long? classId, string display)
    {
        this.ClassId = classId;
        this._display = display;
    }

    public long? ClassId { get; }

    /// <summary>
    /// Read on each access rather than cached, so the text follows the resource dictionaries loaded
    /// at that moment. It falls back to fixed English text when the key is missing or no
    /// application is running.
    /// </summary>
    public string Display => this.ClassId.HasValue
        ? this._display
        : (Application.Current?.TryFindResource("Common_AllClasses") as string) ?? "All classes";

    /// <summary>
    /// Returning Display lets controls that render an item through ToString, such as a ComboBox
    /// without a template, show the same text.
    /// </summary>
    public override string ToString() => this.Display;
}
/// <summary>
/// Card for one timetable slot; DayOfWeek and TimeSlotId place it in the grid, and the settable
/// properties are filled in by the caller after construction.
/// </summary>
public class TimetableEntryCardVm
{
    public TimetableEntryDetailDto Model { get; }
    public string ScheduledTeacherName { get; set; } = string.Empty;

    public TimetableEntryCardVm(TimetableEntryDetailDto m)
    {
        this.Model = m;
    }

    public long Id => this.Model.Id;
    public int DayOfWeek => this.Model.DayOfWeek;
    public long TimeSlotId => this.Model.TimeSlotId;

    public string SubjectName => this.Model.SubjectName ?? "(no subject)";

    /// <summary>
    /// Shows a placeholder when no teacher is set, whereas ScheduledTeacherFullName gives an empty
    /// string in the same case.
    /// </summary>
    public string TeacherName => this.Model.TeacherName ?? "(no teacher)";
    public string RoomName => this.Model.RoomName ?? string.Empty;

    public string GroupName => this.Model.TeachingGroupName ?? string.Empty;

    // The group's short code, falling back to its name when it has no code.
    public string GroupCode =>
        !string.IsNullOrWhiteSpace(this.Model.TeachingGroupCode)
            ? this.Model.TeachingGroupCode!
            : this.GroupName;

    public string ScheduledTeacherFullName => this.Model.TeacherName ?? string.Empty;
    /// <summary>
    /// Uses a fixed default colour when the entry has none or only whitespace.
    /// </summary>
    public string Color => !string.IsNullOrWhiteSpace(this.Model.Color) ? this.Model.Color! : "#1976D2";

    /// <summary>
    /// Counts as joint only when a joint key exists and more than one class shares it; a key with a
    /// count of 1 shows as a normal card.
    /// </summary>
    public bool IsJoint => this.Model.JointKey.HasValue && this.Model.JointClassCount > 1;
    public int JointClassCount => this.Model.JointClassCount;

    /// <summary>
    /// Not derived from the model and raises no change notification, so it must be set before the
    /// card is bound.
    /// </summary>
    public bool HasConflict { get; set; }
}


public class ClassEnrollmentRowViewModel
{
    /// <summary>
    /// Accent colours chosen by class name; _brushes is built from this array in the same order, so
    /// both must keep the same length and order.
    /// </summary>
    private static readonly string[] _palette =
        ["#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#00BCD4", "#F44336", "#3F51B5", "#009688"];


    /// <summary>
    /// Each brush is frozen once so all rows can share it without per-row allocation; frozen WPF
    /// brushes can also be used from any thread.
    /// </summary>
    private static readonly SolidColorBrush[] _brushes = _palette
        .Select(hex => { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; })
        .ToArray();

    public long ClassId { get; }
    public string ClassCode { get; }
    public string ClassName { get; }
    public long OptionId { get; }
    public string OptionName { get; }
    public string DepartmentName { get; }
    public int SubjectCount { get; }
    public int StudentCount { get; }
    public int EnrollmentCount { get; }
    public int TeacherCount { get; }
    public string AccentColor { get; }
    public Brush AccentBrush { get; }

    public ClassEnrollmentRowViewModel(ClassEnrollmentStatsDto dto)
    {
        this.ClassId = dto.ClassId;
        this.ClassCode = dto.ClassCode;
        this.ClassName = dto.ClassName;
        this.OptionId = dto.OptionId;
        this.OptionName = dto.OptionName;
        this.DepartmentName = dto.DepartmentName;
        this.SubjectCount = dto.SubjectCount;
        this.StudentCount = dto.StudentCount;
        this.EnrollmentCount = dto.EnrollmentCount;
        this.TeacherCount = dto.TeacherCount;
        // The hash of the class name picks a palette slot, so rows with the same name share a
        // colour; with eight colours, a hash of -13 gives index 5.
        var colorIndex = Math.Abs(dto.ClassName.GetHashCode()) % _palette.Length;
        this.AccentColor = _palette[colorIndex];
        this.AccentBrush = _brushes[colorIndex];
    }
}

/// <summary>
/// One checkable exam in a picker; only IsSelected raises change notifications.
/// </summary>
public class ExamSelectorItemViewModel : ViewModelBase
{
    private bool _isSelected;

    public long ExamId { get; init; }
    public string ExamCode { get; init; } = string.Empty;
    public string ExamName { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the init-only members, ExamTotal can be changed after creation, but the change is not
    /// announced to bindings.
    /// </summary>
    public double ExamTotal { get; set; }

    // What the checkbox shows: the exam's code, or its name when it has no code.
    public string Display => !string.IsNullOrWhiteSpace(this.ExamCode) ? this.ExamCode : this.ExamName;

    public bool IsSelected
    {
        get => this._isSelected;
        set => this.SetField(ref this._isSelected, value);
    }
}



/// <summary>
/// Row for one exam's mark-entry deadline: shows the saved deadline and its status, and holds the
/// form state for setting the deadline and adding an extension.
/// </summary>
public sealed class MarkDeadlineRowViewModel : ViewModelBase
{
    private readonly Services.ILocalizationService _localization;
    /// <summary>
    /// Captured once at construction; status text, brush and default dates are all worked out
    /// against this snapshot, so the row must be rebuilt for the status to follow the clock.
    /// </summary>
    private readonly DateTime _now;

    private DateTime? _chosenDate;
    private TimeSpan _chosenTime;
    private string? _chosenNote;

    // What the time box is *showing*, kept apart from ChosenTime on purpose:
    // the raw text survives while it is edited, and only a parsed value ever
    // becomes the time that gets saved.
    private string? _chosenTimeText;
    /// <summary>
    /// Filled by the caller; call RefreshExtensionCounts after changing it, because the count-based
    /// properties do not watch the collection.
    /// </summary>
    public ObservableCollection<MarkDeadlineExtensionRowViewModel> Extensions { get; } = [];
    public MarkDeadlineRowViewModel(
        Services.ILocalizationService localization,
        long examId, string examName, string sessionName,
        DateTime? closesAt, string? note, DateTime now)
    {
        this._localization = localization ?? throw new ArgumentNullException(nameof(localization));
        this.ExamId = examId;
        this.ExamName = examName;
        this.SessionName = sessionName;
        this.ClosesAt = closesAt;
        this.Note = note;
        this._now = now;

        // Seed the editors with whatever is already saved, so a teacher opening
        // a deadline that exists gets its own date back rather than today.
        this._chosenDate = closesAt?.Date ?? now.Date.AddDays(7);
        // With no saved deadline, the form proposes a week from now at 23:59.
        this._chosenTime = closesAt?.TimeOfDay ?? new TimeSpan(23, 59, 0);

        // The extension date starts three days after the main close date
        // (or after today when no deadline is set yet).
        this._extensionDate = (closesAt ?? now).Date.AddDays(3);
    }

    public long ExamId { get; }
    public string ExamName { get; }
    public string SessionName { get; }
    public DateTime? ClosesAt { get; }
    public string? Note { get; }

    public string Heading => string.IsNullOrWhiteSpace(this.SessionName)
        ? this.ExamName
        : $"{this.SessionName}  ·  {this.ExamName}";

    public bool HasNote => !string.IsNullOrWhiteSpace(this.Note);

    public bool HasDeadline => this.ClosesAt.HasValue;

    // ------------------------------------------------------------------
    // Extensions
    // ------------------------------------------------------------------
    public string ExtensionsHeading => string.Format(
        this._localization.Translate("MarkDeadlines_Extensions_Count"), this.Extensions.Count);

    public bool HasExtensions => this.Extensions.Count > 0;

    public bool HasNoExtensions => this.Extensions.Count == 0;

    // ------------------------------------------------------------------
    // Status text + chip colour --- computed here so XAML stays dumb.
    //
    // Not set : grey.
    // Closed  : red.
    // Open    : green, or amber once three days or fewer remain.
    // ------------------------------------------------------------------
    public string StatusText
    {
        get
        {
            // Three cases are checked in order: no deadline, past the close moment, or still open.
            if (this.ClosesAt is not DateTime close)
                return this._localization.Translate("MarkDeadlines_NotSet");

            if (this._now > close)
                return string.Format(this._localization.Translate("MarkDeadlines_Status_Closed"),
                    close.ToString("dd/MM/yyyy HH:mm"));

            // Counts calendar days, not hours: with now at the 10th 09:00 and close on the 12th
            // 08:00 this gives 2. Because now is not past close here, the value is never negative,
            // so the branch below fires only when the close falls later on the same day.
            int daysLeft = (int)(close.Date - this._now.Date).TotalDays;
            if (daysLeft <= 0)
                return this._localization.Translate("MarkDeadlines_Status_ClosesToday");

            return string.Format(this._localization.Translate("MarkDeadlines_Status_Open"),
                close.ToString("dd/MM/yyyy HH:mm"), daysLeft);
        }
    }

    public System.Windows.Media.Brush StatusBrush
    {
        get
        {
            if (this.ClosesAt is not DateTime close)
                return Grey;

            if (this._now > close) return Red;
            // Uses the exact time span rather than calendar days, so in the example above 1.96
            // days remain; the chip turns amber while the text still says 2 days.
            if ((close - this._now).TotalDays <= 3) return Amber;
            return Green;
        }
    }

    /// <summary>
    /// Frozen so each static brush can be shared by every row.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static readonly System.Windows.Media.Brush Green = Frozen(46, 125, 50);
    private static readonly System.Windows.Media.Brush Amber = Frozen(230, 126, 34);
    private static readonly System.Windows.Media.Brush Red = Frozen(198, 40, 40);
    private static readonly System.Windows.Media.Brush Grey = Frozen(120, 120, 120);

    // ------------------------------------------------------------------
    // Form state for the Set / Change window
    // ------------------------------------------------------------------
    public DateTime? ChosenDate
    {
        get => this._chosenDate;
        set => this.SetFieldChanged(ref this._chosenDate, value);
    }

    public TimeSpan ChosenTime
    {
        get => this._chosenTime;
        set => this.SetFieldChanged(ref this._chosenTime, value);
    }

    public string? ChosenNote
    {
        // Until the user types a note, the saved Note is shown; setting null returns to it.
        get => this._chosenNote ?? this.Note;
        set => this.SetFieldChanged(ref this._chosenNote, value);
    }

    // What the text box is actually showing.
    //
    // The text is the single source of truth while it's being edited. It
    // becomes ChosenTime only when it parses into a real time of day, and
    // otherwise survives untouched for the teacher to correct.
    public string ChosenTimeText
    {
        // Until text is typed, this shows ChosenTime as hours and minutes, for example 23:59.
        get => this._chosenTimeText ?? this.ChosenTime.ToString(@"hh\:mm");
        set
        {
            // Nothing else happens when the text has not changed.
            if (!this.SetFieldChanged(ref this._chosenTimeText, value)) return;

            // Only a non-negative value under one day becomes ChosenTime. Input such as 1.02:00,
            // which parses as a day and two hours, is kept as text but not applied.
            if (TimeSpan.TryParse(value, out TimeSpan t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1))
                this.ChosenTime = t;

            // Raised even when parsing fails, because ChosenTime may or may not have changed.
            this.OnPropertyChanged(nameof(this.ChosenMoment));
        }
    }

    // Date + time combined --- what gets stored. Null while no date is chosen.
    public DateTime? ChosenMoment
    {
        get
        {
            if (this.ChosenDate is not DateTime d) return null;
            // Drops any time part of the date before adding the chosen time; for example, the 14th
            // plus 16:30 gives the 14th at 16:30.
            return d.Date + this.ChosenTime;
        }
    }

    // ------------------------------------------------------------------
    // Extension editor
    //
    // The date defaults to three days after the main close date.
    // ------------------------------------------------------------------
    private long? _extensionEmployeeId;
    private long? _extensionClassId;
    private DateTime? _extensionDate;
    private string? _extensionReason;

    /// <summary>
    /// Changing either id announces ExtensionNamesSomebody again, since that property depends on
    /// both ids.
    /// </summary>
    public long? ExtensionEmployeeId
    {
        get => this._extensionEmployeeId;
        set
        {
            if (this.SetFieldChanged(ref this._extensionEmployeeId, value))
                this.OnPropertyChanged(nameof(this.ExtensionNamesSomebody));
        }
    }

    public long? ExtensionClassId
    {
        get => this._extensionClassId;
        set
        {
            if (this.SetFieldChanged(ref this._extensionClassId, value))
                this.OnPropertyChanged(nameof(this.ExtensionNamesSomebody));
        }
    }

    public DateTime? ExtensionDate
    {
        get => this._extensionDate;
        set => this.SetFieldChanged(ref this._extensionDate, value);
    }

    public string? ExtensionReason
    {
        get => this._extensionReason;
        set => this.SetFieldChanged(ref this._extensionReason, value);
    }

    // Both halves of "which teacher, in which class" have to be present.
    public bool ExtensionNamesSomebody =>
        this.ExtensionEmployeeId.HasValue && this.ExtensionClassId.HasValue;

    /// <summary>
    /// Resets the extension form to the state the constructor creates, including the default date
    /// three days after the close date.
    /// </summary>
    public void ClearExtensionEntry()
    {
        this.ExtensionEmployeeId = null;
        this.ExtensionClassId = null;
        this.ExtensionReason = null;
        this.ExtensionDate = (this.ClosesAt ?? this._now).Date.AddDays(3);
    }

    /// <summary>
    /// Announces the three properties derived from Extensions.Count; the collection's own change
    /// events do not reach them.
    /// </summary>
    public void RefreshExtensionCounts()
    {
        this.OnPropertyChanged(nameof(this.ExtensionsHeading));
        this.OnPropertyChanged(nameof(this.HasExtensions));
        this.OnPropertyChanged(nameof(this.HasNoExtensions));
    }
}

/// <summary>
/// Read-only display row for one saved extension, copied from the model at construction.
/// </summary>
public sealed class MarkDeadlineExtensionRowViewModel
{
    public MarkDeadlineExtensionRowViewModel(MarkDeadlineExtension extension, string who, string where)
    {
        this.Id = extension.Id;
        this.ClosesAt = extension.ClosesAt;
        this.Reason = extension.Reason;
        // Joins the teacher and class labels passed by the caller into one line.
        this.Who = who + "  ·  " + where;
    }

    public long Id { get; }
    public DateTime ClosesAt { get; }
    public string? Reason { get; }

    public string Until => this.ClosesAt.ToString("dd/MM/yyyy HH:mm");
    public string Who { get; }

    public bool HasReason => !string.IsNullOrWhiteSpace(this.Reason);
}
/// <summary>
/// Editable mark for one enrolment in one exam. Typing a mark checks it against ExamTotal and
/// updates the grade, while SetMarkSilent loads stored values without marking the cell dirty.
/// </summary>
public class MarkEntryExamCellViewModel : ViewModelBase
{
    private bool _isDirty;
    private bool _isReadOnly;
    private string _validationError = string.Empty;
    private bool _isInvalid;
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetFieldChanged(ref _isReadOnly, value);
    }

    private double? _mark;

    public long EnrollmentId { get; init; }
    public long ExamId { get; init; }
    public string ExamName { get; init; } = string.Empty;
    /// <summary>
    /// Used when the creator sets no total; it bounds validation and divides the mark for the grade
    /// ratio.
    /// </summary>
    public double ExamTotal { get; init; } = MarkCalculator.DefaultTotal;
    public bool IsDirty
    {
        get => _isDirty;
        set => SetField(ref _isDirty, value);
    }

    public bool IsInvalid
    {
        get => _isInvalid;
        private set => SetField(ref _isInvalid, value);
    }

    public string ValidationError
    {
        get => _validationError;
        private set => SetField(ref _validationError, value);
    }
    public double? Mark
    {
        get => _mark;
        set
        {
            // Validate runs before the grade notifications because Ratio reads IsInvalid. Any
            // change through this setter marks the cell dirty, even a change back to the loaded
            // value.
            if (SetFieldChanged(ref _mark, value))
            {
                Validate();
                IsDirty = true;
                OnPropertyChanged(nameof(DisplayMark));
                OnPropertyChanged(nameof(Grade));
                OnPropertyChanged(nameof(GradeColor));
                OnPropertyChanged(nameof(GradeForeground));
            }
        }
    }
    public void SetMarkSilent(double? mark)
    {
        // Writes the backing fields directly so neither validation nor the dirty flag runs, then
        // announces every dependent property by hand.
        _mark = mark;
        _isDirty = false;
        // The invalid flag is cleared without checking the value, so a loaded mark above the total
        // still gets a grade through the clamped ratio.
        _isInvalid = false;
        _validationError = string.Empty;

        OnPropertyChanged(nameof(Mark));
        OnPropertyChanged(nameof(DisplayMark));
        OnPropertyChanged(nameof(Grade));
        OnPropertyChanged(nameof(GradeColor));
        OnPropertyChanged(nameof(GradeForeground));
        OnPropertyChanged(nameof(IsInvalid));
        OnPropertyChanged(nameof(ValidationError));
    }
    private void Validate()
    {
        // An empty cell is valid and has no grade.
        if (_mark == null)
        {
            this.IsInvalid = false;
            this.ValidationError = string.Empty;
            return;
        }

        if (_mark < 0)
        {
            this.IsInvalid = true;
            this.ValidationError = "Mark cannot be less than 0.";
            return;
        }

        if (_mark > this.ExamTotal)
        {
            this.IsInvalid = true;
            // Formats the total without trailing zeros: 20 shows as 20 and 12.5 as 12.5.
            this.ValidationError = $"Mark cannot exceed {this.ExamTotal:0.##}.";
            return;
        }

        this.IsInvalid = false;
        this.ValidationError = string.Empty;
    }
    /// <summary>
    /// An empty mark shows a dash placeholder.
    /// </summary>
    public string DisplayMark => Mark.HasValue ? Mark.Value.ToString("0.##") : "\u2014";
    /// <summary>
    /// Null when there is no mark, the mark is invalid or the total is not positive, which also
    /// avoids dividing by zero; for example, 15 out of 20 gives 0.75.
    /// </summary>
    private double? Ratio => this.ExamTotal > 0 && this.Mark.HasValue && !this.IsInvalid
        ? Math.Clamp(this.Mark.Value / this.ExamTotal, 0.0, 1.0)
        : null;

    /// <summary>
    /// Thresholds are checked from the top: 0.75 fails 0.90 and 0.80 and meets 0.70, so it is a B;
    /// anything below 0.50 is an F.
    /// </summary>
    public string Grade => this.Ratio is double r
        ? r >= 0.90 ? "A+" : r >= 0.80 ? "A" : r >= 0.70 ? "B" : r >= 0.60 ? "C" : r >= 0.50 ? "D" : "F"
        : string.Empty;

    /// <summary>
    /// Background and foreground share the same three bands, split at 0.70 and 0.50, with a neutral
    /// colour when there is no ratio.
    /// </summary>
    public string GradeColor => this.Ratio is double r
        ? r >= 0.70 ? "#1A4CAF50" : r >= 0.50 ? "#1AFF9800" : "#1AF44336"
        : "#1A9E9E9E";

    public string GradeForeground => this.Ratio is double r
        ? r >= 0.70 ? "#2E7D32" : r >= 0.50 ? "#E65100" : "#C62828"
        : "#9E9E9E";
}
