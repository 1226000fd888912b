/*
 * Manages one school's time slots and schedule settings. LoadAsync reads the settings (created
 * when absent) and all slots for the current school. It maps the workdays bit mask onto seven
 * weekday toggles and refills the grid sorted by order, then start time. Selecting a row copies
 * its model into the edit fields; saving either updates that model or inserts a new slot. Save,
 * Delete and a confirmed wizard run all reload everything. Working days and the default period
 * length are written back through the settings object read by the last load.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Microsoft.Extensions.DependencyInjection;

using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class TimeSlotsManagerViewModel : ViewModelBase
{
    private readonly ISchoolScheduleSettingsRepository _settings;
    private readonly ITimeSlotRepository _slots;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    /// <summary>
    /// Kept between load and save so SaveWorkdaysAsync updates the loaded record. It stays null
    /// until the first LoadAsync finishes.
    /// </summary>
    private SchoolScheduleSettings? _scheduleSettings;

    public ObservableCollection<TimeSlotRowVm> Slots { get; } = new();
    public ObservableCollection<WeekdayVm> Weekdays { get; } = new();

    /// <summary>
    /// The 45 shows only until LoadAsync copies in the stored value.
    /// </summary>
    private int _defaultPeriodMinutes = 45;

    public int DefaultPeriodMinutes
    {
        get => _defaultPeriodMinutes;
        set => SetField(ref _defaultPeriodMinutes, value);
    }

    private TimeSlotRowVm? _selected;

    public TimeSlotRowVm? Selected
    {
        get => _selected;
        set
        {
            // HasSelection is computed, so its change is raised by hand. Only a non-null row
            // refills the edit fields; StartNew clears Selected and then resets those fields
            // itself.
            SetField(ref _selected, value);
            OnPropertyChanged(nameof(HasSelection));
            if (value != null) PopulateEditFields(value.Model);
        }
    }

    /// <summary>True when there's a time slot row selected. Backs Delete's CanExecute.</summary>
    public bool HasSelection => _selected != null;

    private string _editName = string.Empty;

    public string EditName { get => _editName; set => SetField(ref _editName, value); }

    /// <summary>
    /// Start and end are kept as text and passed to the repository as typed, with no parsing here.
    /// </summary>
    private string _editStart = "08:00";

    public string EditStart { get => _editStart; set => SetField(ref _editStart, value); }

    private string _editEnd = "08:45";

    public string EditEnd { get => _editEnd; set => SetField(ref _editEnd, value); }

    private int _editOrder;

    public int EditOrder { get => _editOrder; set => SetField(ref _editOrder, value); }

    private bool _editIsBreak;

    public bool EditIsBreak { get => _editIsBreak; set => SetField(ref _editIsBreak, value); }

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SaveWorkdaysCommand { get; }

    /// <summary>Opens the bell-pattern wizard, which generates periods onto <see cref="Slots"/> from a number-of-periods family design. Reloads the list on completion.</summary>
    public ICommand OpenWizardCommand { get; }

    public ICommand OpenHelpCommand { get; }

    public TimeSlotsManagerViewModel(
        ISchoolScheduleSettingsRepository settings,
        ITimeSlotRepository slots,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        NewCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new AsyncRelayCommand(async _ => await SaveAsync());
        DeleteCommand = new AsyncRelayCommand(async _ => await DeleteAsync(), _ => HasSelection);
        SaveWorkdaysCommand = new AsyncRelayCommand(async _ => await SaveWorkdaysAsync());
        OpenWizardCommand = new AsyncRelayCommand(async _ => await OpenWizardAsync());
        // The help service is resolved from the app-wide container at click time; when none is
        // registered the click does nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.timeslots"));

        InitWeekdays();
    }

    /// <summary>
    /// Fills days 1 to 7 all disabled, so Weekdays is bound and populated before LoadAsync sets
    /// each toggle from the mask.
    /// </summary>
    private void InitWeekdays()
    {
        Weekdays.Clear();
        for (int d = 1; d <= 7; d++)
        {
            Weekdays.Add(new WeekdayVm(d, DayNames.For(d, _localization), false));
        }
    }

    /// <summary>Loads the slot list and working days. Called by <see cref="TimeSlotsManagerWindow"/> after DI construction.</summary>
    public Task InitializeAsync() => LoadAsync();

    private void PopulateEditFields(TimeSlot s)
    {
        EditName = s.Name;
        EditStart = s.StartTime;
        EditEnd = s.EndTime;
        EditOrder = s.SlotOrder;
        EditIsBreak = s.IsBreak;
    }

    private async Task LoadAsync()
    {
        long schoolId = _schoolContext.CurrentSchoolId;

        _scheduleSettings = await _settings.GetOrCreateAsync(schoolId);
        DefaultPeriodMinutes = _scheduleSettings.DefaultPeriodMinutes;

        // Day d maps to bit d−1. For example, mask 31 (binary 11111) enables days 1 to 5, while
        // day 6 tests 1<<5 = 32, gets 0 and stays off.
        foreach (var day in Weekdays)
            day.IsEnabled = (_scheduleSettings.WorkdaysMask & (1 << (day.DayOfWeek - 1))) != 0;

        Slots.Clear();
        // Ties on SlotOrder are broken by comparing the StartTime text, which follows clock order
        // for zero-padded HH:mm values.
        foreach (var s in (await _slots.GetAllAsync(schoolId)).OrderBy(s => s.SlotOrder).ThenBy(s => s.StartTime))
        {
            Slots.Add(new TimeSlotRowVm(s));
        }
        // Runs after the refill so EditOrder proposes the next order from the fresh list.
        StartNew();
    }

    private void StartNew()
    {
        Selected = null;
        EditName = string.Empty;
        EditStart = "08:00";
        EditEnd = "08:45";
        // Proposes count plus one regardless of the existing order values; for example, three rows
        // ordered 1, 2 and 5 give 4.
        EditOrder = Slots.Count + 1;
        EditIsBreak = false;
    }

    private async Task SaveAsync()
    {
        // The busy scope also covers the awaited reload, because LoadAsync finishes before the
        // using scope ends.
        using var busy = Busy.Begin();
        // A blank name aborts without any message.
        if (string.IsNullOrWhiteSpace(EditName))
            return;

        long schoolId = _schoolContext.CurrentSchoolId;
        if (Selected is { } row)
        {
            // The selected row's model is changed in place before the update call; the reload that
            // follows replaces all rows anyway.
            row.Model.Name = EditName;
            row.Model.StartTime = EditStart;
            row.Model.EndTime = EditEnd;
            row.Model.SlotOrder = EditOrder;
            row.Model.IsBreak = EditIsBreak;
            await _slots.UpdateAsync(schoolId, row.Model);
        }
        else
        {
            await _slots.InsertAsync(schoolId, new TimeSlot
            {
                Name = EditName,
                StartTime = EditStart,
                EndTime = EditEnd,
                SlotOrder = EditOrder,
                IsBreak = EditIsBreak
            });
        }
        // Reloading rebuilds every row from the repository and ends in StartNew, so the selection
        // is dropped after each save.
        await LoadAsync();
    }

    private async Task DeleteAsync()
    {
        using var busy = Busy.Begin();
        if (Selected is null)
            return;
        // Deletes by Id within the current school, then reloads, which also clears the selection.
        await _slots.DeleteAsync(_schoolContext.CurrentSchoolId, Selected.Model.Id);
        await LoadAsync();
    }

    private async Task OpenWizardAsync()
    {
        // A fresh window comes from the container on each open. ShowDialog blocks until it closes,
        // and only a true DialogResult triggers the reload.
        var window = App.Services.GetRequiredService<TimeSlotWizardWindow>();
        window.Owner = Application.Current.MainWindow;
        if (window.ShowDialog() == true)
            await LoadAsync();
    }

    private async Task SaveWorkdaysAsync()
    {
        using var busy = Busy.Begin();
        // Before the first load there is no settings record to update, so nothing is written.
        if (_scheduleSettings is null)
            return;

        // The mask is rebuilt from scratch on each save; for example, days 1, 3 and 5 enabled give
        // 1|4|16 = 21.
        int mask = 0;
        foreach (var day in Weekdays)
        {
            if (day.IsEnabled)
                mask |= 1 << (day.DayOfWeek - 1);
        }

        _scheduleSettings.WorkdaysMask = mask;
        // The default period length is saved only here, together with the working days; slot saves
        // leave it untouched.
        _scheduleSettings.DefaultPeriodMinutes = DefaultPeriodMinutes;
        await _settings.UpdateAsync(_schoolContext.CurrentSchoolId, _scheduleSettings);
    }
}

/// <summary>One time-slot row in the manager grid; <c>Range</c> is the formatted <c>StartTime – EndTime</c> span.</summary>
public class TimeSlotRowVm
{
    public TimeSlot Model { get; }

    public TimeSlotRowVm(TimeSlot model) { Model = model; }

    public string Name => Model.Name;
    /// <summary>
    /// Joins the stored start and end text with an en dash, with no reformatting.
    /// </summary>
    public string Range => Model.StartTime + " – " + Model.EndTime;
    public int SlotOrder => Model.SlotOrder;
    public bool IsBreak => Model.IsBreak;
}

/// <summary>
/// One toggle per day. DayOfWeek runs 1 to 7 and selects bit DayOfWeek−1 of the workdays mask.
/// IsEnabled notifies so checkboxes follow LoadAsync.
/// </summary>
public class WeekdayVm : ViewModelBase
{
    private bool _isEnabled;

    public int DayOfWeek { get; }
    public string Name { get; }

    public bool IsEnabled { get => _isEnabled; set => SetField(ref _isEnabled, value); }

    public WeekdayVm(int day, string name, bool enabled) { DayOfWeek = day; Name = name; _isEnabled = enabled; }
}
