/*
 * Backs the dialog that creates or edits one monthly payroll period. In create mode, picking a
 * year or month recomputes the start and end dates and, while the name is blank, names the period
 * after the month. In edit mode the stored values go straight into the fields, so nothing is
 * recomputed. SaveAsync either updates the period given to the constructor or, after asking the
 * repository whether that year and month already exist, inserts a new Draft period; it then raises
 * PeriodSaved. Duplicates and failures are reported through ErrorMessage instead of being thrown.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

public record MonthOption(int N, string L);

/// <summary>
/// ViewModel for creating a new PayrollPeriod.
/// User picks a year, month, and the app auto-fills start/end dates.
/// </summary>
public class CreatePayrollPeriodViewModel : ViewModelBase
{
    private readonly IPayrollPeriodRepository _periodRepo;
    private readonly ISchoolContext _schoolContext;
    /// <summary>
    /// Null in create mode. When set, it decides IsEditMode, and it is the same instance that
    /// SaveAsync changes and passes to UpdateAsync and PeriodSaved.
    /// </summary>
    private readonly PayrollPeriod? _existingPeriod;

    private string _periodName = string.Empty;
    private int _selectedYear;
    private int _selectedMonth;
    private DateTime _startDate;
    private DateTime _endDate;
    private string? _notes;

    private bool _isBusy;
    private string? _errorMessage;

    /// <summary>Fires after the period is saved successfully.</summary>
    public event EventHandler<PayrollPeriod>? PeriodSaved;

    public CreatePayrollPeriodViewModel(
        IPayrollPeriodRepository periodRepo,
        ISchoolContext schoolContext,
        PayrollPeriod? existingPeriod = null)
    {
        _periodRepo = periodRepo ?? throw new ArgumentNullException(nameof(periodRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _existingPeriod = existingPeriod;

        // Populate year options: current year - 2 through current year + 3
        Years = Enumerable.Range(DateTime.Now.Year - 2, 6).ToList();

        Months = new List<MonthOption>
        {
            new(1, "January"), new(2, "February"), new(3, "March"),
            new(4, "April"),   new(5, "May"),      new(6, "June"),
            new(7, "July"),    new(8, "August"),   new(9, "September"),
            new(10, "October"),new(11, "November"),new(12, "December")
        };

        // The backing fields are written directly rather than through the setters, so the year and
        // month setters never run UpdateDates and the stored start and end dates are kept.
        if (existingPeriod is not null)
        {
            _periodName = existingPeriod.PeriodName;
            _selectedYear = existingPeriod.PeriodYear;
            _selectedMonth = existingPeriod.PeriodMonth;
            _startDate = existingPeriod.StartDate;
            _endDate = existingPeriod.EndDate;
            _notes = existingPeriod.Notes;
        }
        else
        {
            // The order matters. Setting the year first runs UpdateDates while the month is still
            // 0, which its guard rejects. Setting the month then fills the dates and the default
            // name, and the explicit call below recomputes the same values.
            SelectedYear = DateTime.Now.Year;
            SelectedMonth = DateTime.Now.Month;
            UpdateDates();
        }

        // The can-execute predicate reads CanSave, so Save enables once PeriodName is non-blank;
        // that is why PeriodName's setter asks WPF to re-query commands.
        SaveCommand = new AsyncRelayCommand(
            _ => SaveAsync(),
            _ => CanSave);

        OpenHelpCommand = new RelayCommand(_ =>
        {
            // App.Services is already a Microsoft-style IServiceProvider, so
            // reach for the help service directly.
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)
                ?.OpenTo("forms.payroll-period");
        });
    }

    public bool IsEditMode => _existingPeriod is not null;
    public bool IsCreateMode => _existingPeriod is null;
    public string DialogTitle => IsEditMode ? "Edit Payroll Period" : "New Payroll Period";
    public string ConfirmButtonLabel => IsEditMode ? "Save Changes" : "Create Period";

    // ── Properties ─────────────────────────────────────────────────────────

    public string PeriodName
    {
        get => _periodName;
        set { if (SetFieldChanged(ref _periodName, value)) { OnPropertyChanged(nameof(CanSave)); CommandManager.InvalidateRequerySuggested(); } }
    }

    public int SelectedYear
    {
        get => _selectedYear;
        // Dates follow the year and month only in create mode; in edit mode, changing them leaves
        // StartDate and EndDate untouched.
        set { SetField(ref _selectedYear, value); if (IsCreateMode) UpdateDates(); }
    }

    public int SelectedMonth
    {
        get => _selectedMonth;
        set { SetField(ref _selectedMonth, value); if (IsCreateMode) UpdateDates(); }
    }

    public DateTime StartDate
    {
        get => _startDate;
        set => SetField(ref _startDate, value);
    }

    public DateTime EndDate
    {
        get => _endDate;
        set => SetField(ref _endDate, value);
    }

    public string? Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public List<int> Years { get; }
    public List<MonthOption> Months { get; }

    public bool CanSave => !IsBusy && !string.IsNullOrWhiteSpace(PeriodName);

    // ── Commands ────────────────────────────────────────────────────────────

    public ICommand OpenHelpCommand { get; }
    public ICommand SaveCommand { get; }

    // ── Logic ───────────────────────────────────────────────────────────────

    private void UpdateDates()
    {
        // Rejects the zero year or month the fields hold before both are set, and months past 12,
        // which the DateTime constructor would throw on.
        if (SelectedYear <= 0 || SelectedMonth <= 0 || SelectedMonth > 12) return;

        StartDate = new DateTime(SelectedYear, SelectedMonth, 1);
        // The last day of the month: February of a non-leap year starts on the 1st and ends on the
        // 1st of March minus one day, the 28th; in a leap year the same steps give the 29th.
        EndDate = StartDate.AddMonths(1).AddDays(-1);

        // Only a blank name is filled, so after the first auto-fill a later month change keeps the
        // earlier name, as it keeps anything the user typed.
        if (string.IsNullOrWhiteSpace(PeriodName))
            PeriodName = $"{StartDate:MMMM yyyy}";
    }

    private async Task SaveAsync()
    {
        ErrorMessage = null;
        // IsBusy makes CanSave false during the save; the finally block clears it on every exit,
        // including the duplicate early return.
        IsBusy = true;

        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            if (IsEditMode)
            {
                // Update existing period
                var period = _existingPeriod!;
                period.PeriodName = PeriodName.Trim();
                period.StartDate = StartDate;
                period.EndDate = EndDate;
                // Blank notes are stored as null rather than as an empty string; insert applies
                // the same rule.
                period.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();

                await _periodRepo.UpdateAsync(schoolId, period);
                PeriodSaved?.Invoke(this, period);
            }
            else
            {
                // Duplicate check
                var existing = await _periodRepo.GetByYearMonthAsync(schoolId, SelectedYear, SelectedMonth);
                // An existing period for the selected year and month stops the insert; only
                // ErrorMessage is set and PeriodSaved is not raised.
                if (existing is not null)
                {
                    ErrorMessage = $"A payroll period for {StartDate:MMMM yyyy} already exists.";
                    return;
                }

                var period = new PayrollPeriod
                {
                    SchoolId = schoolId,
                    PeriodYear = SelectedYear,
                    PeriodMonth = SelectedMonth,
                    PeriodName = PeriodName.Trim(),
                    StartDate = StartDate,
                    EndDate = EndDate,
                    Status = "Draft",
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()
                };

                await _periodRepo.InsertAsync(schoolId, period);
                PeriodSaved?.Invoke(this, period);
            }
        }
        catch (Exception ex)
        {
            // PeriodSaved is raised only after the repository call returns without throwing; any
            // exception becomes a prefixed message instead.
            ErrorMessage = IsEditMode ? $"Failed to update period: {ex.Message}" : $"Failed to create period: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
