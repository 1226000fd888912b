/*
 * Builds the payroll-period management screen: it loads a school's periods into display rows and
 * drives an add/edit form and a confirmed delete, all through the payroll period repository.
 * LoadAsync fetches the current school's periods and rebuilds Periods on the captured UI
 * dispatcher, and every successful save or delete reloads the list and then raises PeriodsChanged.
 * The form shares one set of fields between create and edit, and IsEditMode decides both which
 * save path runs and whether picking a year or month recomputes the dates. Edit and delete accept
 * only rows whose Status is "Draft", and the repository can still refuse a delete when salaries
 * were already paid against the period.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Infrastructure;
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management
{
    /// <summary>Display-ready wrapper over <see cref="PayrollPeriod"/>.</summary>
    public sealed class PayrollPeriodRowVm
    {
        /// <summary>
        /// Copies a period into read-only values for binding, so the row never changes after the
        /// list is built.
        /// </summary>
        public PayrollPeriodRowVm(PayrollPeriod p)
        {
            Id = p.Id; SchoolId = p.SchoolId; PeriodYear = p.PeriodYear; PeriodMonth = p.PeriodMonth;
            PeriodName = p.PeriodName; StartDate = p.StartDate; EndDate = p.EndDate; Status = p.Status;
            // The DateTime constructor throws if PeriodMonth is outside 1–12; the label follows
            // the current culture, for example "March" plus the year.
            Notes = p.Notes; MonthLabel = new DateTime(p.PeriodYear, p.PeriodMonth, 1).ToString("MMMM yyyy");
            // Approved, Paid and Archived each get their own colour, and every other status, Draft
            // included, falls to the default arm.
            StatusBrush = p.Status switch
            {
                "Approved" => MakeBrush(25, 118, 210),
                "Paid"     => MakeBrush(56, 142, 60),
                "Archived" => MakeBrush(158, 158, 158),
                _          => MakeBrush(96, 125, 139),
            };
        }
        public long     Id           { get; }
        public long     SchoolId     { get; }
        public int      PeriodYear   { get; }
        public int      PeriodMonth  { get; }
        public string   PeriodName   { get; }
        public DateTime StartDate    { get; }
        public DateTime EndDate      { get; }
        public string   Status       { get; }
        public string   Notes        { get; }
        public string   MonthLabel   { get; }
        public Brush    StatusBrush  { get; }
        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared and used across threads without
        /// change tracking.
        /// </summary>
        private static SolidColorBrush MakeBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }

/// <summary>
/// Pairs a month number with its culture month name for the month picker.
/// </summary>
public sealed record MonthItem(int N, string L);

    public class PayrollPeriodsManagerViewModel : ViewModelBase
    {
        /// <summary>
        /// These four dependencies are required and rejected when null; the session is optional.
        /// </summary>
        private readonly IPayrollPeriodRepository _periodRepo;
        private readonly IIdGenerator             _ids;
        private readonly ISchoolContext           _schoolContext;
        private readonly ILocalizationService     _localization;
        private readonly IUserSessionService      _session;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        private long?  _editingPeriodId;
        private bool   _isBusy;
        private string? _statusMessage;
        private bool   _isFormVisible;
        private bool   _isEditMode;
// ?? Ctor ??????????????????????????????????????????????????????????????????
        public PayrollPeriodsManagerViewModel(
            IPayrollPeriodRepository periodRepo,
            IIdGenerator             ids,
            ISchoolContext           schoolContext,
            ILocalizationService     localization,
            IUserSessionService?     session = null)
        {
            _periodRepo   = periodRepo   ?? throw new ArgumentNullException(nameof(periodRepo));
            _ids          = ids          ?? throw new ArgumentNullException(nameof(ids));
            _schoolContext= schoolContext?? throw new ArgumentNullException(nameof(schoolContext));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            // The session may be null here; Actor reads it with null-conditionals, so a missing
            // session gives a null user id.
            _session      = session!;
            // The dispatcher of the constructing thread is captured, so the view model must be
            // created on the UI thread for LoadAsync to update Periods there.
            _dispatcher   = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            Periods = new ObservableCollection<PayrollPeriodRowVm>();
            // Offers eight years, from two before the current year to five after it.
            Years   = Enumerable.Range(DateTime.Now.Year - 2, 8).ToList();
            var dtf = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
            Months  = Enumerable.Range(1, 12).Select(m => new MonthItem(m, dtf.GetMonthName(m))).ToList();

            // The backing fields are set directly, so no property logic or date recompute runs
            // during construction.
            _selectedYear  = DateTime.Now.Year;
            _selectedMonth = DateTime.Now.Month;

            ShowAddFormCommand = new RelayCommand(_ => BeginAdd(), _ => !IsFormVisible);
            // Edit and delete receive the row as the command parameter and are enabled only for
            // Draft rows, so a null or non-row parameter disables them.
            ShowEditFormCommand = new AsyncRelayCommand(p => BeginEditAsync(p as PayrollPeriodRowVm),
                _ => (_ as PayrollPeriodRowVm)?.Status == "Draft");
            CancelFormCommand   = new RelayCommand(_ => CancelForm(), _ => IsFormVisible);
            SaveFormCommand     = new AsyncRelayCommand(_ => SaveAsync(), _ => CanSave);
            DeletePeriodCommand = new AsyncRelayCommand(p => DeletePeriodAsync(p as PayrollPeriodRowVm),
                _ => (_ as PayrollPeriodRowVm)?.Status == "Draft");
        }
// ?? Events ????????????????????????????????????????????????????????????????
        public event EventHandler? PeriodsChanged;

        // ?? Collections ???????????????????????????????????????????????????????
        public ObservableCollection<PayrollPeriodRowVm> Periods     { get; }
        public List<int>     Years   { get; }
        public List<MonthItem> Months  { get; }

        // ?? State ?????????????????????????????????????????????????????????????
        public bool IsBusy
        {
            // Covers list loads and deletes; FormIsBusy tracks saves separately.
            get => _isBusy;
            private set => SetField(ref _isBusy, value);
        }

        public string? StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        public bool IsFormVisible
        {
            get => _isFormVisible;
            private set
            {
                // The Add and Cancel commands decide CanExecute from IsFormVisible, so WPF is told
                // to re-query them whenever it flips.
                if (SetFieldChanged(ref _isFormVisible, value))
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            private set
            {
                // IsCreateMode is derived, so its change is raised here by hand.
                if (SetFieldChanged(ref _isEditMode, value))
                    OnPropertyChanged(nameof(IsCreateMode));
            }
        }

        public bool IsCreateMode => !_isEditMode;

        // ?? Form fields ???????????????????????????????????????????????????????
private string _periodName = string.Empty;
        public string PeriodName
        {
            get => _periodName;
            set
            {
                // CanSave depends on the name, so both the binding and the Save command's
                // CanExecute are refreshed as the user types.
                if (SetFieldChanged(ref _periodName, value))
                {
                    OnPropertyChanged(nameof(CanSave));
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private int _selectedYear;
        public int SelectedYear
        {
            get => _selectedYear;
            set
            {
                // In create mode a new year or month recomputes the dates; in edit mode the stored
                // dates are kept.
                if (SetFieldChanged(ref _selectedYear, value) && IsCreateMode)
                    UpdateDates();
            }
        }

        private int _selectedMonth;
        public int SelectedMonth
        {
            get => _selectedMonth;
            set
            {
                if (SetFieldChanged(ref _selectedMonth, value) && IsCreateMode)
                    UpdateDates();
            }
        }

        private DateTime _startDate;
        public DateTime StartDate
        {
            get => _startDate;
            set => SetField(ref _startDate, value);
        }

        private DateTime _endDate;
        public DateTime EndDate
        {
            get => _endDate;
            set => SetField(ref _endDate, value);
        }

        private string? _notes;
        public string? Notes
        {
            get => _notes;
            set => SetField(ref _notes, value);
        }

        private bool _formIsBusy;
        /// <summary>
        /// While a save runs, CanSave is false, so Save is disabled and a second click cannot start
        /// another save.
        /// </summary>
        public bool FormIsBusy
        {
            get => _formIsBusy;
            private set
            {
                if (SetFieldChanged(ref _formIsBusy, value))
                {
                    OnPropertyChanged(nameof(CanSave));
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private string? _formError;
        public string? FormError
        {
            get => _formError;
            private set => SetField(ref _formError, value);
        }

        /// <summary>
        /// Save needs a non-blank name and no save in progress; dates and notes are not checked
        /// here.
        /// </summary>
        public bool CanSave => !FormIsBusy && !string.IsNullOrWhiteSpace(PeriodName);

        // ?? Commands ??????????????????????????????????????????????????????????
        public ICommand ShowAddFormCommand  { get; }
        public ICommand ShowEditFormCommand { get; }
        public ICommand CancelFormCommand   { get; }
        public ICommand SaveFormCommand     { get; }
        public ICommand DeletePeriodCommand { get; }
// ?? Load ?????????????????????????????????????????????????????????????????
        public async Task LoadAsync()
        {
            // On failure the existing rows stay as they were, the message goes to StatusMessage,
            // and IsBusy is always reset in the finally block.
            IsBusy = true;
            try
            {
                var periods = await _periodRepo.GetBySchoolAsync(_schoolContext.CurrentSchoolId);
                // The list is cleared and refilled on the UI thread because the await may resume
                // elsewhere and ObservableCollection changes must reach bound controls on their
                // dispatcher.
                await _dispatcher.InvokeAsync(() =>
                {
                    Periods.Clear();
                    foreach (var p in periods)
                        Periods.Add(new PayrollPeriodRowVm(p));
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to load periods: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Starts a blank create form for the current month.
        /// </summary>
        private void BeginAdd()
        {
            _editingPeriodId = null;
            // Create mode is set first so the year and month setters below recompute dates.
            IsEditMode       = false;
            // The name is cleared so UpdateDates can fill in the month label as the default.
            PeriodName       = string.Empty;
            SelectedYear     = DateTime.Now.Year;
            SelectedMonth    = DateTime.Now.Month;
            Notes            = null;
            FormError        = null;
            // Called explicitly because, when year and month already match the current values,
            // their setters change nothing and skip the recompute.
            UpdateDates();
            IsFormVisible    = true;
        }

        private async Task BeginEditAsync(PayrollPeriodRowVm? row)
        {
// The busy scope is held for the whole method by the using declaration, including the early
// returns.
using var busy = Busy.Begin();
            if (row is null) return;
            // Reloads the period from the repository instead of trusting the row snapshot; if it
            // no longer exists, the form just stays closed.
            var period = await _periodRepo.GetByIdAsync(_schoolContext.CurrentSchoolId, row.Id);
            if (period is null) return;

            _editingPeriodId = period.Id;
            // Edit mode is set before the year and month, so their setters do not overwrite the
            // stored dates assigned next.
            IsEditMode       = true;
            PeriodName       = period.PeriodName;
            SelectedYear     = period.PeriodYear;
            SelectedMonth    = period.PeriodMonth;
            StartDate        = period.StartDate;
            EndDate          = period.EndDate;
            Notes            = period.Notes;
            FormError        = null;
            IsFormVisible    = true;
        }

        /// <summary>
        /// Only hides the form; the field values stay until the next BeginAdd or BeginEditAsync
        /// overwrites them.
        /// </summary>
        private void CancelForm()
        {
            IsFormVisible = false;
            FormError     = null;
        }
/// <summary>
/// Saves the form, updating the period when editing and inserting a new Draft period otherwise.
/// Validation failures and exceptions leave the form open with FormError set.
/// </summary>
private async Task SaveAsync()
        {
            FormError   = null;
            FormIsBusy  = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;

                // Edit updates only name, dates and notes; year, month and status keep their
                // stored values.
                if (IsEditMode && _editingPeriodId.HasValue)
                {
                    var period = await _periodRepo.GetByIdAsync(schoolId, _editingPeriodId.Value);
                    // Returning here still runs the finally block, so FormIsBusy is reset.
                    if (period is null) { FormError = "Period not found."; return; }
                    period.PeriodName = PeriodName.Trim();
                    period.StartDate  = StartDate;
                    period.EndDate    = EndDate;
                    // Blank or whitespace-only notes are stored as null, and other notes are
                    // trimmed.
                    period.Notes      = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
                    await _periodRepo.UpdateAsync(schoolId, period);
                }
                else
                {
                    // Guard: duplicate year+month
                    var existing = await _periodRepo.GetByYearMonthAsync(schoolId, SelectedYear, SelectedMonth);
                    // Only one period per year and month is allowed; the message names the month
                    // using StartDate, which UpdateDates keeps in step with the chosen month in
                    // create mode.
                    if (existing is not null)
                    {
                        FormError = string.Format(_localization.Translate("Payroll_Mgr_DuplicateError",
                            "A payroll period for {0} already exists."),
                            StartDate.ToString("MMMM yyyy"));
                        return;
                    }

                    var period = new PayrollPeriod
                    {
                        SchoolId    = schoolId,
                        PeriodYear  = SelectedYear,
                        PeriodMonth = SelectedMonth,
                        PeriodName  = PeriodName.Trim(),
                        StartDate   = StartDate,
                        EndDate     = EndDate,
                        Status      = "Draft",
                        Notes       = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                    };
                    await _periodRepo.InsertAsync(schoolId, period);
                }

                // Reloads the list before raising PeriodsChanged, so listeners see the updated
                // data.
                IsFormVisible = false;
                await LoadAsync();
                PeriodsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                FormError = $"Save failed: {ex.Message}";
            }
            finally
            {
                FormIsBusy = false;
            }
        }
        /// <summary>
        /// Asks for confirmation, then lets the repository decide whether the delete is allowed.
        /// </summary>
        private async Task DeletePeriodAsync(PayrollPeriodRowVm? row)
        {
            if (row is null) return;

            if (System.Windows.MessageBox.Show(
                    $"Delete '{row.PeriodName}'?\n\nThis removes the period and every entry in it. A month that has already been paid against cannot be deleted.",
                    "Delete Payroll Period",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            IsBusy = true;
            try
            {
                // The result reports one of three outcomes: refused because of payments, nothing
                // found to delete, or deleted.
                var result = await _periodRepo.DeleteAsync(_schoolContext.CurrentSchoolId, row.Id, Actor);

                if (result.RefusedBecausePaid)
                {
                    // Shows how many people were paid and the total; for example, one entry reads
                    // "1 person has" and three read "3 people have".
                    System.Windows.MessageBox.Show(
                        $"'{row.PeriodName}' cannot be deleted: {result.PaidEntries} {(result.PaidEntries == 1 ? "person has" : "people have")} already been paid {result.PaidTotal:N0} XAF against it.\n\n"
                        + "Reverse those salary payments first, which leaves a record of the reversal.",
                        "Already Paid", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Nothing was removed, so the row is stale; the list is reloaded to drop it.
                if (!result.Deleted)
                {
                    StatusMessage = "That period is no longer there.";
                    await LoadAsync();
                    return;
                }

                // If the form was editing the period just removed, it is closed so a save cannot
                // target a missing period.
                if (_editingPeriodId == row.Id) CancelForm();

                await LoadAsync();
                PeriodsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Delete failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Records who acted as the desktop user, or with a null id when there is no session or
        /// user.
        /// </summary>
        private PayrollActor Actor => PayrollActor.Desktop(_session?.CurrentUser?.Id);
private void UpdateDates()
        {
            // Skips impossible year or month values, which would make the DateTime constructor
            // throw.
            if (SelectedYear > 0 && SelectedMonth is >= 1 and <= 12)
            {
                var oldLabel = StartDate.ToString("MMMM yyyy");
                StartDate = new DateTime(SelectedYear, SelectedMonth, 1);
                // The end date is the day before the first of the next month; for February in a
                // leap year that gives the 29th.
                EndDate   = StartDate.AddMonths(1).AddDays(-1);
                // The month label is filled in when the name is blank or still the old month's
                // label, so a name the user typed stays when the month changes.
                if (string.IsNullOrWhiteSpace(PeriodName) || PeriodName == oldLabel)
                    PeriodName = StartDate.ToString("MMMM yyyy");
            }
        }
    }
}
