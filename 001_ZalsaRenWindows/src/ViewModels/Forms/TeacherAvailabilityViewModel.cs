/*
 * Loads the current school's teachers, its non-break periods and its workdays, then builds a grid
 * of cells for the chosen teacher. Each cell object is shared by one day row and one period
 * column. Choosing a teacher rebuilds the grid. Every toggle command goes through one save
 * routine: it flips the cells first, writes each change, and flips them all back if a write
 * throws. A handler on each cell keeps the row, the column and the free-period summary current.
 * InitializeAsync must run first, or there are no columns or workdays to build from.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One teacher's grid of teaching periods × workdays, used to mark when
/// they can be timetabled. A teacher is free in every cell unless a
/// record says otherwise.
///
/// Rows are this school's workdays, columns its teaching periods; break
/// periods are not part of a teacher's week. For a school with no
/// availability records at all the grid reads as free throughout.
/// </summary>
public class TeacherAvailabilityViewModel : ViewModelBase
{
    private readonly IEmployeeRepository _employees;
    private readonly ITimeSlotRepository _slots;
    private readonly ITeacherAvailabilityService _service;
    private readonly ISchoolScheduleSettingsRepository _scheduleSettings;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    /// <summary>
    /// Filled by LoadAsync from the settings' workday mask; while it is empty, LoadGridAsync builds
    /// no rows.
    /// </summary>
    private IReadOnlyList<int> _workdays = [];
    private EmployeeWithUserDto? _selectedTeacher;
    private string _statusMessage = string.Empty;
    private bool _isBusy;
    private int _gridVersion;

    public ObservableCollection<EmployeeWithUserDto> Teachers { get; } = [];
    public ObservableCollection<SlotColumnVm> SlotColumns { get; } = [];
    public ObservableCollection<DayRowVm> DayRows { get; } = [];

    public EmployeeWithUserDto? SelectedTeacher
    {
        get => _selectedTeacher;
        // The reload is started but not awaited, so the setter returns before the new grid exists.
        set { SetField(ref _selectedTeacher, value); _ = LoadGridAsync(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            SetField(ref _isBusy, value);
            // Makes WPF re-ask every command's CanExecute, so the busy-gated commands disable
            // while a save runs and enable again after it.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Needs a built grid as well as a selection, so a teacher in a school with no periods or no
    /// workdays still gives false.
    /// </summary>
    public bool HasTeacher => SelectedTeacher is not null && DayRows.Count > 0;

    public ICommand ToggleCommand { get; }
    public ICommand ToggleDayCommand { get; }
    public ICommand TogglePeriodCommand { get; }
    public ICommand SetAllAvailableCommand { get; }
    public ICommand OpenHelpCommand { get; }

    public TeacherAvailabilityViewModel(
        IEmployeeRepository employees,
        ITimeSlotRepository slots,
        ITeacherAvailabilityService service,
        ISchoolScheduleSettingsRepository scheduleSettings,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        _employees = employees ?? throw new ArgumentNullException(nameof(employees));
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _scheduleSettings = scheduleSettings ?? throw new ArgumentNullException(nameof(scheduleSettings));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        // This command has no CanExecute, unlike the three toggles below, so it stays enabled
        // while IsBusy is true.
        ToggleCommand = new AsyncRelayCommand(obj => ToggleAsync(obj as AvailabilityCellVm));
        ToggleDayCommand = new AsyncRelayCommand(obj => ToggleDayAsync(obj as DayRowVm), _ => !IsBusy);
        TogglePeriodCommand = new AsyncRelayCommand(obj => TogglePeriodAsync(obj as SlotColumnVm), _ => !IsBusy);
        SetAllAvailableCommand = new AsyncRelayCommand(_ => SetAllAvailableAsync(), _ => !IsBusy && HasTeacher);
        // The help service is looked up in the app container on each use; if none is registered
        // the lookup gives null and nothing opens.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.teacher-availability"));
    }

    public Task InitializeAsync() => LoadAsync();

    /// <summary>
    /// Steps run in order: teachers, then settings and workdays, then columns, then status.
    /// LoadGridAsync comes last because it reads SlotColumns and _workdays.
    /// </summary>
    private async Task LoadAsync()
    {
        var schoolId = _schoolContext.CurrentSchoolId;
        var academicYearId = _schoolContext.CurrentAcademicYearId;

        Teachers.Clear();
        // Sorted by last name only; teachers with the same last name keep the repository's order.
        foreach (var t in (await _employees.GetEmployeesWithUserAsync(schoolId, academicYearId))
                     .OrderBy(e => e.LastName))
            Teachers.Add(t);

        var settings = await _scheduleSettings.GetOrCreateAsync(schoolId);
        _workdays = DayNames.ExpandWorkdays(settings.WorkdaysMask);

        SlotColumns.Clear();
        foreach (var slot in (await _slots.GetAllAsync(schoolId))
                 .Where(s => !s.IsBreak).OrderBy(s => s.SlotOrder).ToList())
            SlotColumns.Add(new SlotColumnVm(slot, _localization));

        // Picks the first missing piece of setup, checking periods before workdays; with both
        // missing, only the periods message shows. Once a grid is built, RefreshSummary replaces
        // the prompt.
        StatusMessage = SlotColumns.Count == 0
            ? _localization.Translate("TeacherAvail_Status_NoPeriods",
                "No teaching periods are set up. Open the Periods window and add at least one.")
            : _workdays.Count == 0
                ? _localization.Translate("TeacherAvail_Status_NoWorkdays",
                    "No workdays are set up. Open the Periods window and choose at least one.")
                : _localization.Translate("TeacherAvail_Status_ChooseTeacher",
                    "Choose a teacher to edit when they can be given lessons.");

        await LoadGridAsync();
    }

    private async Task LoadGridAsync()
    {
        // Columns outlive a teacher change while rows are rebuilt, so their Cells must be emptied
        // too; otherwise the previous teacher's cells would stay in the column figures.
        var version = ++_gridVersion;
        DayRows.Clear();
        foreach (var column in SlotColumns)
            column.Cells.Clear();

        // With nothing to draw, RefreshSummary returns early because DayRows is empty, so the
        // setup or prompt message from LoadAsync stays.
        if (SelectedTeacher is null || SlotColumns.Count == 0 || _workdays.Count == 0)
        {
            OnPropertyChanged(nameof(HasTeacher));
            RefreshSummary();
            return;
        }

        var schoolId = _schoolContext.CurrentSchoolId;
        // Keyed by (day, slot), so ToDictionary throws if the service returns two records for the
        // same pair.
        var records = (await _service.GetForTeacherAsync(schoolId, SelectedTeacher.EmployeeId))
            .ToDictionary(a => (a.DayOfWeek, a.TimeSlotId));
        if (version != _gridVersion) return;

        foreach (var day in _workdays)
        {
            var dayRow = new DayRowVm(day, DayNames.For(day, _localization), _localization);

            foreach (var column in SlotColumns)
            {
                // A missing record counts as free; only a record with IsAvailable false marks a
                // cell off. For example, with no record for day 2 and slot 7, available is true.
                var available = !records.TryGetValue((day, column.SlotId), out var rec) || rec.IsAvailable;

                var cell = new AvailabilityCellVm(_localization)
                {
                    DayOfWeek = day,
                    TimeSlotId = column.SlotId,
                    SlotName = column.Name,
                    SlotRange = column.TimeRange,
                    DayName = dayRow.DayName,
                    IsAvailable = available
                };

                // The handler is attached after IsAvailable is set in the initializer, so building
                // the grid triggers no refreshes. It captures this cell's own row and column.
                cell.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(AvailabilityCellVm.IsAvailable)) return;
                    // Keep the row and column figures in step with single-cell edits.
                    dayRow.Refresh();
                    column.Refresh();
                    RefreshSummary();
                };

                dayRow.Periods.Add(cell);
                column.Cells.Add(cell);
            }

            dayRow.Refresh();
            DayRows.Add(dayRow);
        }

        // Columns are refreshed only after every day has been added, because a column is complete
        // only then.
        foreach (var column in SlotColumns)
            column.Refresh();

        // HasTeacher depends on DayRows.Count, which raises no change of its own.
        OnPropertyChanged(nameof(HasTeacher));
        RefreshSummary();
    }

    // Saving rolls back the cells it changed if the write fails, so the
    // grid never shows an availability that was not stored.

    private Task ToggleAsync(AvailabilityCellVm? cell)
    {
        return cell is null || SelectedTeacher is null
            ? Task.CompletedTask
            : SaveAsync([cell], !cell.IsAvailable);
    }

    private Task ToggleDayAsync(DayRowVm? day)
    {
        if (day is null || SelectedTeacher is null) return Task.CompletedTask;
        // If any period that day is free, all go off; they all come on only when every period is
        // already off. For example, with 3 of 5 free, all 5 are set off.
        return SaveAsync(day.Periods, SetTo: !day.AnyAvailable);
    }

    private Task TogglePeriodAsync(SlotColumnVm? column)
    {
        if (column is null || SelectedTeacher is null) return Task.CompletedTask;
        // Same rule as a day, applied to one period across every workday.
        return SaveAsync(column.Cells, SetTo: !column.AnyAvailable);
    }

    private Task SetAllAvailableAsync()
    {
        return SelectedTeacher is null
            ? Task.CompletedTask
            : SaveAsync(DayRows.SelectMany(d => d.Periods).ToList(), SetTo: true);
    }

    /// <summary>
    /// Flipping cells before writing makes the grid respond at once, and each flip refreshes its
    /// row, column and summary through the cell handler. Writes run one at a time. On failure every
    /// changed cell flips back, including cells whose write had already succeeded.
    /// </summary>
    private async Task SaveAsync(IReadOnlyList<AvailabilityCellVm> cells, bool SetTo)
    {
        if (SelectedTeacher is null) return;

        // Only cells whose value differs are written. If none differ, the method sets no busy
        // state and changes no status.
        var changed = cells.Where(c => c.IsAvailable != SetTo).ToList();
        if (changed.Count == 0) return;

        foreach (var c in changed) c.IsAvailable = SetTo;
        IsBusy = true;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var teacherId = SelectedTeacher.EmployeeId;
            foreach (var c in changed)
                await _service.SetAsync(schoolId, teacherId, c.DayOfWeek, c.TimeSlotId, SetTo);
        }
        catch (Exception ex)
        {
            // Each revert fires the cell handler, which rewrites the summary; the error text is
            // set afterwards so that it is the message left showing.
            foreach (var c in changed) c.IsAvailable = !SetTo;
            StatusMessage = string.Format(
                _localization.Translate("TeacherAvail_Status_SaveFailed", "Could not save: {0}"),
                ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        RefreshSummary();
    }

    /// <summary>
    /// Counts every cell in the rows. For example, 5 days × 6 periods gives 30 cells; with 4 off
    /// the message reads "Available for 26 of 30 periods. 4 marked off."
    /// </summary>
    private void RefreshSummary()
    {
        // Returns without touching StatusMessage, so any setup message stays in place.
        if (SelectedTeacher is null || DayRows.Count == 0)
        {
            OnPropertyChanged(nameof(HasTeacher));
            return;
        }

        var cells = DayRows.SelectMany(d => d.Periods).ToList();
        var free = cells.Count(c => c.IsAvailable);
        var away = cells.Count - free;

        StatusMessage = away == 0
            ? string.Format(
                _localization.Translate("TeacherAvail_Status_AllFree", "Available for all {0} periods of the week."),
                cells.Count)
            : string.Format(
                _localization.Translate("TeacherAvail_Status_SomeOff", "Available for {0} of {1} periods. {2} marked off."),
                free,
                cells.Count,
                away);
    }
}

/// <summary>One teaching period, spanning every workday of the week.</summary>
public class SlotColumnVm : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public SlotColumnVm(TimeSlot slot, ILocalizationService localization)
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        SlotId = slot.Id;
        Name = slot.Name;
        // The start and end times are joined by an en dash, each in its own default string form.
        TimeRange = $"{slot.StartTime}–{slot.EndTime}";
    }

    public long SlotId { get; }
    public string Name { get; }
    public string TimeRange { get; }
    /// <summary>
    /// Holds the same cell objects as the matching DayRowVm.Periods; TeacherAvailabilityViewModel
    /// fills and clears it.
    /// </summary>
    public List<AvailabilityCellVm> Cells { get; } = [];

    public bool AnyAvailable => Cells.Any(c => c.IsAvailable);

    public string ToggleHint => AnyAvailable
        ? string.Format(_localization.Translate("TeacherAvail_Hint_PeriodOff", "Mark {0} unavailable on every day"), Name)
        : string.Format(_localization.Translate("TeacherAvail_Hint_PeriodOn", "Make {0} available on every day"), Name);

    /// <summary>
    /// The computed properties raise nothing by themselves, so the owner calls this after any cell
    /// in the column changes.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(AnyAvailable));
        OnPropertyChanged(nameof(ToggleHint));
    }
}

/// <summary>
/// One day-and-period cell, shared by a day row and a period column. Its plain properties are set
/// once, when the grid is built.
/// </summary>
public class AvailabilityCellVm : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private bool _isAvailable;

    public int DayOfWeek { get; set; }
    public long TimeSlotId { get; set; }
    public string SlotName { get; set; } = string.Empty;
    public string SlotRange { get; set; } = string.Empty;
    public string DayName { get; set; } = string.Empty;

    public AvailabilityCellVm(ILocalizationService localization)
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
    }

    public bool IsAvailable
    {
        get => _isAvailable;
        // Description is built from IsAvailable, so its change is raised on every set as well.
        set { SetField(ref _isAvailable, value); OnPropertyChanged(nameof(Description)); }
    }

    // Screen readers need what a colour conveys on its own.
    public string Description => string.Format(
        _localization.Translate("TeacherAvail_Cell_Description", "{0}, {1} ({2}) — {3}"),
        DayName,
        SlotName,
        SlotRange,
        IsAvailable
            ? _localization.Translate("TeacherAvail_Cell_Available", "available")
            : _localization.Translate("TeacherAvail_Cell_NotAvailable", "not available"));
}

/// <summary>
/// One row of the grid: a workday and the teacher's periods on it. Keeps
/// the day a teacher can see at a glance and gives the "turn the whole
/// day off" control somewhere to live.
/// </summary>
public class DayRowVm : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public DayRowVm(int dayOfWeek, string dayName, ILocalizationService localization)
    {
        DayOfWeek = dayOfWeek;
        DayName = dayName;
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
    }

    public int DayOfWeek { get; }
    public string DayName { get; }
    public List<AvailabilityCellVm> Periods { get; } = [];

    public bool AnyAvailable => Periods.Any(c => c.IsAvailable);

    /// <summary>
    /// For example, 4 free periods in a 6-period day read "4 of 6".
    /// </summary>
    public string Summary => string.Format(
        _localization.Translate("TeacherAvail_Day_Summary", "{0} of {1}"),
        Periods.Count(c => c.IsAvailable),
        Periods.Count);

    public string ToggleHint => AnyAvailable
        ? string.Format(_localization.Translate("TeacherAvail_Hint_DayOff", "Mark the whole of {0} unavailable"), DayName)
        : string.Format(_localization.Translate("TeacherAvail_Hint_DayOn", "Make the whole of {0} available"), DayName);

    /// <summary>
    /// Called after any of the row's cells changes, because these computed properties raise nothing
    /// by themselves.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(AnyAvailable));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ToggleHint));
    }
}
