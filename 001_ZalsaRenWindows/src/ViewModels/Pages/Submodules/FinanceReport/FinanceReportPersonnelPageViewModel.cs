/*
 * Builds the staff payroll report page. Each time the page is shown, it loads every payroll period
 * and entry row for the current school, plus a set of exception counts, in one pass, and keeps the
 * rows in memory. From then on, a single filter mode and value combine with a free-text search in
 * ApplyFilters. That method is the one place that rebuilds the filtered list, the summary cards,
 * the pager and the visible page. Repository results are applied on the captured dispatcher
 * because the bound ObservableCollections are changed there. Preview turns the filtered rows into
 * either a salary register or a bank transfer schedule, grouped by period.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Documents.Payroll;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

// Who got paid, how much, and in which period: the read-only payroll
// report, with filtering, paging, summary cards and report previews.
public class FinanceReportPersonnelPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    /// <summary>
    /// Rows per page for PagedEntries and the basis of TotalPages; changing it alters both the page
    /// count and the Skip offset in RefreshPage.
    /// </summary>
    private const int PageSize = 20;

    private readonly ILocalizationService _localization;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    private readonly IReportOverlayService _reportOverlay;
    private readonly IPayrollPeriodRepository _periodRepo;
    private readonly IPayrollEntryRepository _entryRepo;
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// One source per load. LoadAsync cancels the previous one before replacing it, and
    /// OnNavigatedFromAsync cancels the current one.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private bool _isBusy;
    /// <summary>
    /// False when the school has no payroll periods at all. EmptyTitle and EmptyHint use this to
    /// tell that case apart from a load that found periods but no rows.
    /// </summary>
    private bool _hasPeriods;

    // Exception summary counts (school-wide, not just the visible period).
    private int _employeesWithoutPayProfile;
    private int _employeesWithoutBankDetails;
    private int _unpaidEntryCount;
    /// <summary>
    /// Held as a long and shown with N0 grouping in UnpaidMessage; it comes straight from the
    /// exceptions result and is not summed from the loaded rows.
    /// </summary>
    private long _unpaidNetTotal;

    // Filter
    private string _activeFilterMode = "None";
    /// <summary>
    /// Holds one of the strings in _filterModes. The switches in FilterModeLabel,
    /// RefreshActiveFilterValues and ApplyFilters match on these exact spellings, so a new mode
    /// must be added to all of them.
    /// </summary>
    private string? _selectedFilterValue;
    private string _searchText = string.Empty;

    // The full, unfiltered set for the current school, loaded once and
    // filtered in memory afterwards.
    private readonly List<PersonnelPayrollRowViewModel> _allRows = new();

    // All rows matching current filters.
    private readonly List<PersonnelPayrollRowViewModel> _filteredRows = new();

    // Period names in load order (newest first), used to order the period filter values.
    private readonly List<string> _periodOrder = new();

    // Paging
    private int _currentPage = 1;

    // KPI summary cards
    public ObservableCollection<FeeSummaryCardViewModel> SummaryCards { get; } = new();

    // Paged register rows for display (one page at a time).
    public ObservableCollection<PersonnelPayrollRowViewModel> PagedEntries { get; } = new();

    // Distinct values for the currently-selected filter mode.
    public ObservableCollection<string> ActiveFilterValues { get; } = new();

    /// <summary>
    /// The reports this page can preview; <see cref="SelectedReportIndex"/>
    /// indexes into this list.
    /// </summary>
    public ObservableCollection<string> ReportTypes { get; } = new();

    /// <summary>
    /// Every dependency is required and a null throws at once. The commands are wired here, but no
    /// data is loaded until navigation calls OnNavigatedToAsync.
    /// </summary>
    public FinanceReportPersonnelPageViewModel(
        ILocalizationService localization,
        ISchoolContext schoolContext,
        IUserSessionService session,
        IReportOverlayService reportOverlay,
        IPayrollPeriodRepository periodRepo,
        IPayrollEntryRepository entryRepo)
        : base(localization,
            "Submodule_FinanceReport_Personnel_Title",
            "Submodule_FinanceReport_Personnel_Subtitle",
            "AccountGroup",
            "finance-report.personnel")
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
        _periodRepo = periodRepo ?? throw new ArgumentNullException(nameof(periodRepo));
        _entryRepo = entryRepo ?? throw new ArgumentNullException(nameof(entryRepo));
        // Captures the dispatcher of the constructing thread. LoadAsync later marshals all changes
        // to rows and collections onto it after its awaits.
        _dispatcher = Dispatcher.CurrentDispatcher;

        // Replaces the initialised empty collection. The order matters, because
        // SelectedReportIndex 1 selects the bank transfer schedule and any other index selects the
        // register.
        ReportTypes = new ObservableCollection<string>
        {
            localization.Translate("FinPersonnel_Report_Register", "Salary Register"),
            localization.Translate("FinPersonnel_Report_Transfer", "Bank Transfer Schedule")
        };

        // Preview is disabled when no row matches the filters and while the report overlay is
        // showing, which stops a second preview starting while one is still being built.
        PreviewCommand = new AsyncRelayCommand(_ => OnPreviewAsync(), _ => _filteredRows.Count > 0 && !_reportOverlay.IsVisible);
        CycleFilterModeCommand = new RelayCommand(_ => CycleFilterMode());
        // The CanExecute checks keep the page within 1..TotalPages; the CurrentPage setter raises
        // the pager notifications and RefreshPage then swaps in the rows.
        GoToPreviousPageCommand = new RelayCommand(_ => { CurrentPage--; RefreshPage(); }, _ => CanGoPrevious);
        GoToNextPageCommand = new RelayCommand(_ => { CurrentPage++; RefreshPage(); }, _ => CanGoNext);
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());

        // Re-translate the labels when the language changes.
        _localization.LanguageChanged += (_, _) =>
        {
            // Only the computed labels are re-raised here; each getter calls Translate again, so
            // the bound text picks up the new language.
            OnPropertyChanged(nameof(FilterModeLabel));
            OnPropertyChanged(nameof(PagerLabel));
            NotifyExceptions();
        };
    }

    public ICommand PreviewCommand { get; }
    public ICommand CycleFilterModeCommand { get; }
    public ICommand GoToPreviousPageCommand { get; }
    public ICommand GoToNextPageCommand { get; }
    public ICommand ClearFiltersCommand { get; }

    /// <summary>
    /// Set while the page loads its data; drives the loading and empty states.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Raising NotifyDerivedState on every change keeps the empty-state and HasRows
            // bindings in step with the loading flag.
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            NotifyDerivedState();
        }
    }

    // Whether the school has any payroll periods at all – the empty state
    // means different things for "no periods yet" and "periods exist but
    // nothing in the current view matches".
    public bool HasPeriods
    {
        get => _hasPeriods;
        private set
        {
            if (_hasPeriods == value) return;
            _hasPeriods = value;
            OnPropertyChanged(nameof(HasPeriods));
            NotifyDerivedState();
        }
    }

    // Empty state: three distinct causes, each with its own wording.
    public bool ShowEmptyState => !IsBusy && _filteredRows.Count == 0;

    /// <summary>
    /// Constant false; it is still raised in NotifyDerivedState, so the binding never shows an
    /// empty-state action.
    /// </summary>
    public bool ShowEmptyAction => false;

    /// <summary>
    /// Offers "clear filters" only when periods and loaded rows exist but the filters hide all of
    /// them. When the school has no rows at all, clearing would show nothing new.
    /// </summary>
    public bool ShowClearFilters => ShowEmptyState && HasPeriods && _allRows.Count > 0;

    /// <summary>
    /// Checked in order: no periods, then periods but no loaded rows, then rows hidden by filters.
    /// EmptyHint uses the same three branches.
    /// </summary>
    public string EmptyTitle => !HasPeriods
        ? _localization.Translate("FinPersonnel_Empty_NoPeriods_Title", "No payroll periods yet")
        : (_allRows.Count == 0
            ? _localization.Translate("FinPersonnel_Empty_Title", "Nothing to show yet")
            : _localization.Translate("FinPersonnel_Empty_NoMatch_Title", "No matching staff"));

    public string EmptyHint => !HasPeriods
        ? _localization.Translate("FinPersonnel_Empty_NoPeriods_Subtitle", "Create a payroll period to begin.")
        : (_allRows.Count == 0
            ? _localization.Translate("FinPersonnel_Empty_Subtitle", "Nobody has been paid in this period yet.")
            : _localization.Translate("FinPersonnel_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters."));

    /// <summary>
    /// True when loading is done and at least one row matches the filters.
    /// </summary>
    public bool HasRows => !IsBusy && _filteredRows.Count > 0;

    // Exception summary – counted from the whole school, not just the
    // visible period, so these stay true however the period filter is set.
    public int EmployeesWithoutPayProfile
    {
        // Each of these four setters ignores an unchanged value and otherwise calls
        // NotifyExceptions, so the warning flags and message strings are recomputed together.
        get => _employeesWithoutPayProfile;
        private set
        {
            if (_employeesWithoutPayProfile == value) return;
            _employeesWithoutPayProfile = value;
            OnPropertyChanged(nameof(EmployeesWithoutPayProfile));
            NotifyExceptions();
        }
    }

    public int EmployeesWithoutBankDetails
    {
        get => _employeesWithoutBankDetails;
        private set
        {
            if (_employeesWithoutBankDetails == value) return;
            _employeesWithoutBankDetails = value;
            OnPropertyChanged(nameof(EmployeesWithoutBankDetails));
            NotifyExceptions();
        }
    }

    public int UnpaidEntryCount
    {
        get => _unpaidEntryCount;
        private set
        {
            if (_unpaidEntryCount == value) return;
            _unpaidEntryCount = value;
            OnPropertyChanged(nameof(UnpaidEntryCount));
            NotifyExceptions();
        }
    }

    public long UnpaidNetTotal
    {
        get => _unpaidNetTotal;
        private set
        {
            if (_unpaidNetTotal == value) return;
            _unpaidNetTotal = value;
            OnPropertyChanged(nameof(UnpaidNetTotal));
            NotifyExceptions();
        }
    }

    /// <summary>
    /// A count above zero turns a warning on. HasAnyException is true when at least one of the
    /// three applies.
    /// </summary>
    public bool HasNoProfileWarning => EmployeesWithoutPayProfile > 0;
    public bool HasNoBankWarning => EmployeesWithoutBankDetails > 0;
    public bool HasUnpaidWarning => UnpaidEntryCount > 0;
    public bool HasAnyException => HasNoProfileWarning || HasNoBankWarning || HasUnpaidWarning;

    public string NoProfileMessage => string.Format(
        _localization.Translate("FinPersonnel_Exc_NoProfile", "{0} active employee(s) have no pay profile — payroll generation skips them."),
        EmployeesWithoutPayProfile);

    public string NoBankMessage => string.Format(
        _localization.Translate("FinPersonnel_Exc_NoBank", "{0} employee(s) have no bank account on file — they cannot be paid by transfer."),
        EmployeesWithoutBankDetails);

    /// <summary>
    /// The total is formatted with N0 in the current culture before it goes into the translated
    /// template, so the template receives a string for {1}, not a number.
    /// </summary>
    public string UnpaidMessage => string.Format(
        _localization.Translate("FinPersonnel_Exc_Unpaid", "{0} entr(y/ies) worth {1} FCFA are not marked as paid."),
        UnpaidEntryCount,
        $"{UnpaidNetTotal:N0}");

    public string ActiveFilterMode
    {
        get => _activeFilterMode;
        private set
        {
            if (_activeFilterMode == value) return;
            _activeFilterMode = value;
            OnPropertyChanged(nameof(ActiveFilterMode));
            OnPropertyChanged(nameof(FilterModeLabel));
            OnPropertyChanged(nameof(IsFilterActive));
            RefreshActiveFilterValues();
        }
    }

    /// <summary>
    /// Any mode string not listed, including "None", falls back to the plain "Filter" label.
    /// </summary>
    public string FilterModeLabel => _activeFilterMode switch
    {
        "Period" => _localization.Translate("FinPersonnel_FilterMode_Period", "By Period"),
        "Department" => _localization.Translate("FinPersonnel_FilterMode_Department", "By Department"),
        "Grade" => _localization.Translate("FinPersonnel_FilterMode_Grade", "By Grade"),
        "Status" => _localization.Translate("FinPersonnel_FilterMode_Status", "By Status"),
        _ => _localization.Translate("FinPersonnel_FilterMode_None", "Filter")
    };

    /// <summary>
    /// True for any mode other than "None", even before a value is picked. Only a selected value
    /// narrows the rows in ApplyFilters.
    /// </summary>
    public bool IsFilterActive => _activeFilterMode != "None";

    public string? SelectedFilterValue
    {
        get => _selectedFilterValue;
        set
        {
            // Every real change re-runs ApplyFilters, which also resets the pager to page 1.
            if (_selectedFilterValue == value) return;
            _selectedFilterValue = value;
            OnPropertyChanged(nameof(SelectedFilterValue));
            ApplyFilters();
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged(nameof(SearchText));
            ApplyFilters();
        }
    }

    /// <summary>Index into <see cref="ReportTypes"/> – 0 = Salary Register,
    /// 1 = Bank Transfer Schedule.</summary>
    private int _selectedReportIndex;
    public int SelectedReportIndex
    {
        get => _selectedReportIndex;
        set
        {
            if (_selectedReportIndex == value) return;
            _selectedReportIndex = value;
            OnPropertyChanged(nameof(SelectedReportIndex));
        }
    }

    /// <summary>
    /// The cycle order for CycleFilterMode: None, Period, Department, Grade, Status, then back to
    /// None.
    /// </summary>
    private static readonly string[] _filterModes = { "None", "Period", "Department", "Grade", "Status" };

    private void CycleFilterMode()
    {
        // If the current mode is not in the array, IndexOf gives −1 and (−1 + 1) % 5 lands on
        // "None". From "Status" (index 4), (4 + 1) % 5 = 0 also wraps to "None".
        var currentIndex = Array.IndexOf(_filterModes, _activeFilterMode);
        ActiveFilterMode = _filterModes[(currentIndex + 1) % _filterModes.Length];
        // Setting the mode first refills ActiveFilterValues; clearing the value afterwards re-runs
        // ApplyFilters only if a value was selected, because the setter ignores null-to-null.
        SelectedFilterValue = null;
    }

    private void RefreshActiveFilterValues()
    {
        ActiveFilterValues.Clear();

        // Values are taken from all loaded rows, not the filtered ones, so every option stays
        // reachable whatever the search text is. A period name missing from _periodOrder gets
        // index −1 and sorts first.
        IEnumerable<string> values = _activeFilterMode switch
        {
            // Keep the period order from the load (newest first) rather
            // than sorting the names alphabetically.
            "Period" => _allRows.Select(r => r.PeriodName).Distinct().OrderBy(p => _periodOrder.IndexOf(p)),
            "Department" => _allRows.Select(r => r.DepartmentName).Distinct().OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase),
            "Grade" => _allRows.Select(r => r.GradeName).Distinct().OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase),
            "Status" => _allRows.Select(r => r.Status).Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase),
            _ => Enumerable.Empty<string>()
        };

        foreach (var value in values)
        {
            ActiveFilterValues.Add(value);
        }
    }

    /// <summary>
    /// The period label for the summary card: the selected period, the only
    /// period among the filtered rows, or "All periods".
    /// </summary>
    private string RangeLabel
    {
        get
        {
            // An explicit period choice wins. Otherwise the label is inferred from the rows still
            // visible after filtering.
            if (_activeFilterMode == "Period" && !string.IsNullOrEmpty(_selectedFilterValue)) return _selectedFilterValue;
            // For example, filtering by a department whose rows all fall in one period gives that
            // period's name, while rows from two periods give "All periods".
            var periods = _filteredRows.Select(r => r.PeriodName).Distinct().ToList();
            return periods.Count == 1 ? periods[0] : _localization.Translate("FinPersonnel_Range_AllPeriods", "All periods");
        }
    }

    // Paging
    public int CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (_currentPage == value) return;
            _currentPage = value;
            OnPropertyChanged(nameof(CurrentPage));
            NotifyPager();
        }
    }

    public int TotalPages
    {
        get
        {
            // For example, 45 rows give 45 / 20 = 2.25, rounded up to 3 pages. With 0 rows the
            // result is 0, and Max raises it to 1 so the pager reads "Page 1 of 1".
            var pages = (int)Math.Ceiling(_filteredRows.Count / (double)PageSize);
            return Math.Max(1, pages);
        }
    }

    /// <summary>
    /// CanGoNext is false on the last page and whenever there is a single page; these two guards
    /// are the CanExecute of the paging commands.
    /// </summary>
    public bool CanGoPrevious => CurrentPage > 1;
    public bool CanGoNext => CurrentPage < TotalPages;
    public string PagerLabel => string.Format(_localization.Translate("FinPersonnel_Pager_Label", "Page {0} of {1}"), CurrentPage, TotalPages);
    public int EntryCount => _filteredRows.Count;

    /// <summary>
    /// Reloads on every navigation to the page, so the report reflects whatever payroll data exists
    /// at that moment.
    /// </summary>
    public async Task OnNavigatedToAsync(object? parameter)
    {
        await LoadAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        // The cancelled load stops at its next ThrowIfCancellationRequested check and ends quietly
        // in LoadAsync's cancellation handler.
        _loadCts?.Cancel();
        return Task.CompletedTask;
    }

    private async Task LoadAsync()
    {
        // A second call while an uncancelled load is running returns at once without starting
        // another. The repository calls run without a token, so cancellation is only seen between
        // awaits.
        if (IsBusy && _loadCts is { IsCancellationRequested: false }) return;

        if (!_schoolContext.IsInitialized)
        {
            return;
        }

        // Cancels any earlier source before creating a new one, so an older load that reaches a
        // check point stops instead of overwriting newer data.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Periods are sorted newest first by year, then month. That order later fills
            // _periodOrder and drives the Period filter list.
            var allPeriods = await _periodRepo.GetBySchoolAsync(schoolId);
            var periods = allPeriods
                .OrderByDescending(p => p.PeriodYear)
                .ThenByDescending(p => p.PeriodMonth)
                .ToList();
            ct.ThrowIfCancellationRequested();

            // With no periods, the rows and period order are cleared and ApplyFilters runs so the
            // empty state shows the "no periods" wording. The exception counts are left as they
            // were.
            if (periods.Count == 0)
            {
                await _dispatcher.InvokeAsync(() =>
                {
                    HasPeriods = false;
                    _periodOrder.Clear();
                    _allRows.Clear();
                    ApplyFilters();
                });
                return;
            }

            // Span every period the school has.
            var minKey = periods.Min(p => p.PeriodYear * 100 + p.PeriodMonth);
            // Year * 100 + month puts the month in the last two digits, so numeric order matches
            // calendar order. The smallest and largest keys therefore cover every period the
            // school has.
            var maxKey = periods.Max(p => p.PeriodYear * 100 + p.PeriodMonth);

            // Both queries start before either is awaited, so they run at the same time over the
            // same key range.
            var rowsTask = _entryRepo.GetPersonnelRowsAsync(schoolId, minKey, maxKey);
            var exceptionsTask = _entryRepo.GetExceptionsAsync(schoolId, minKey, maxKey);

            // WhenAll rethrows a failure from either query, and the general catch below handles
            // it. The .Result reads that follow only run after both tasks have completed.
            await Task.WhenAll(rowsTask, exceptionsTask);
            ct.ThrowIfCancellationRequested();

            var rows = rowsTask.Result.Select(r => new PersonnelPayrollRowViewModel(r)).ToList();
            var exceptions = exceptionsTask.Result;

            // Everything that touches bound state runs in this one dispatcher call, so the binding
            // never sees new rows with old exception counts or filter values.
            await _dispatcher.InvokeAsync(() =>
            {
                HasPeriods = true;
                _periodOrder.Clear();
                _periodOrder.AddRange(periods.Select(p => p.PeriodName));

                _allRows.Clear();
                _allRows.AddRange(rows);

                EmployeesWithoutPayProfile = exceptions.EmployeesWithoutPayProfile;
                EmployeesWithoutBankDetails = exceptions.EmployeesWithoutBankDetails;
                UnpaidEntryCount = exceptions.UnpaidEntryCount;
                UnpaidNetTotal = exceptions.UnpaidNetTotal;

                RefreshActiveFilterValues();
                // Drop a filter value that no longer exists rather than showing
                // an empty set for an option that is still technically selected.
                if (_selectedFilterValue != null && !ActiveFilterValues.Contains(_selectedFilterValue))
                {
                    // Writes the field directly and raises the change once by hand; going through
                    // the setter would run ApplyFilters here and again just below.
                    _selectedFilterValue = null;
                    OnPropertyChanged(nameof(SelectedFilterValue));
                }

                ApplyFilters();
            });
        }
        catch (OperationCanceledException)
        {
            // Navigation away.
        }
        catch (Exception ex)
        {
            // A failed load only writes to debug output; the page keeps the rows it already had
            // and the finally block clears IsBusy.
            System.Diagnostics.Debug.WriteLine($"FinanceReportPersonnelPageViewModel.LoadAsync failed: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early return when there are no periods and after
            // cancellation, so the loading state always ends; only the latest load clears it.
            if (_loadCts?.Token == ct) IsBusy = false;
        }
    }

    private void ApplyFilters()
    {
        // The filter value and the search both narrow the same query, so a row must pass both.
        IEnumerable<PersonnelPayrollRowViewModel> query = _allRows;

        if (!string.IsNullOrEmpty(_selectedFilterValue))
        {
            // Filter values are compared with exact, case-sensitive equality; this matches because
            // the offered values come from the same row properties.
            query = _activeFilterMode switch
            {
                "Period" => query.Where(r => r.PeriodName == _selectedFilterValue),
                "Department" => query.Where(r => r.DepartmentName == _selectedFilterValue),
                "Grade" => query.Where(r => r.GradeName == _selectedFilterValue),
                "Status" => query.Where(r => r.Status == _selectedFilterValue),
                _ => query
            };
        }

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // A search of only whitespace is skipped entirely; otherwise the trimmed term is
            // matched case-insensitively in the current culture.
            var term = _searchText.Trim();
            // The term is matched against employee name, department, grade or bank account number.
            // A null account number counts as no match instead of failing.
            query = query.Where(r =>
                r.EmployeeName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || r.DepartmentName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || r.GradeName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (r.BankAccountNumber?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false));
        }

        // The lazy query is only enumerated here, which copies the matching rows into
        // _filteredRows.
        _filteredRows.Clear();
        _filteredRows.AddRange(query);
        // Any filter or search change returns to page 1. The field is set directly and the
        // notification is raised by hand, because NotifyPager runs a few lines below anyway.
        _currentPage = 1;
        OnPropertyChanged(nameof(CurrentPage));

        // The summaries, empty-state flags and pager all read _filteredRows, so they must be
        // refreshed after it is rebuilt, as here.
        RebuildSummaries();
        NotifyDerivedState();
        NotifyPager();
        RefreshPage();
        // Asks WPF to re-query CanExecute, so the preview and paging buttons reflect the new row
        // count without waiting for user input.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RefreshPage()
    {
        // For example, page 3 skips (3 − 1) × 20 = 40 rows and takes up to 20, so with 45 rows it
        // shows rows 41 to 45.
        var pageRows = _filteredRows
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize);

        PagedEntries.Clear();
        foreach (var row in pageRows)
        {
            PagedEntries.Add(row);
        }
    }

    private void RebuildSummaries()
    {
        SummaryCards.Clear();

        // Every total comes from the filtered rows, so the cards follow the current filter and
        // search, unlike the school-wide exception counts.
        var grossEarnings = _filteredRows.Sum(r => r.GrossEarnings);
        var totalDeductions = _filteredRows.Sum(r => r.TotalDeductions);
        var netSalary = _filteredRows.Sum(r => r.NetSalary);
        // Counts distinct employees, so one person with entries in three periods adds 3 to the
        // entry count but only 1 to the headcount.
        var headcount = _filteredRows.Select(r => r.EmployeeId).Distinct().Count();
        var outstanding = _filteredRows.Sum(r => r.Outstanding);

        // The zero checks here and below avoid dividing by zero when nothing matches; in that case
        // the average and both rates are 0.
        var avgNet = headcount > 0 ? netSalary / headcount : 0L;
        // For example, gross 500,000 with deductions 75,000 gives 0.15, which the Deductions card
        // shows as "15% of gross" after rounding.
        var deductionRate = grossEarnings > 0 ? totalDeductions / (double)grossEarnings : 0d;
        var outstandingRate = netSalary > 0 ? outstanding / (double)netSalary : 0d;

        SummaryCards.Add(new FeeSummaryCardViewModel(
            _localization.Translate("FinPersonnel_Card_NetCost", "Net Payroll Cost"),
            netSalary, 0, 1, 1d,
            string.Format(
                _localization.Translate("FinPersonnel_Card_NetCost_Sub", "{0} entries · {1}"),
                _filteredRows.Count,
                RangeLabel)));

        SummaryCards.Add(new FeeSummaryCardViewModel(
            _localization.Translate("FinPersonnel_Card_Gross", "Gross Earnings"),
            grossEarnings, 0, 4, 1d,
            _localization.Translate("FinPersonnel_Card_Gross_Sub", "before deductions")));

        SummaryCards.Add(new FeeSummaryCardViewModel(
            _localization.Translate("FinPersonnel_Card_Deductions", "Deductions"),
            totalDeductions, 0, 2, deductionRate,
            string.Format(
                _localization.Translate("FinPersonnel_Card_Deductions_Sub", "{0}% of gross"),
                (int)Math.Round(deductionRate * 100)),
            displayText: null));

        SummaryCards.Add(new FeeSummaryCardViewModel(
            _localization.Translate("FinPersonnel_Card_Headcount", "Staff Paid"),
            headcount, 0, 0, 1d,
            string.Format(
                _localization.Translate("FinPersonnel_Card_Headcount_Sub", "avg {0} FCFA"),
                $"{avgNet:N0}"),
            displayText: headcount.ToString("N0")));

        SummaryCards.Add(new FeeSummaryCardViewModel(
            _localization.Translate("FinPersonnel_Card_Outstanding", "Outstanding"),
            outstanding, 0, 5, outstandingRate,
            string.Format(
                _localization.Translate("FinPersonnel_Card_Outstanding_Sub", "{0} not yet paid"),
                _filteredRows.Count(r => !r.IsPaid)),
            displayText: null));
    }

    /// <summary>
    /// Resets only the search text, through its setter, which re-runs ApplyFilters; the filter mode
    /// and filter value are left unchanged.
    /// </summary>
    private void ClearFilters()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// Every property listed here is computed from IsBusy, HasPeriods or the row lists, so this
    /// must run whenever any of those changes.
    /// </summary>
    private void NotifyDerivedState()
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowEmptyAction));
        OnPropertyChanged(nameof(ShowClearFilters));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(HasRows));
    }

    /// <summary>
    /// Raised by each exception setter and on language change, because the messages are both counts
    /// and translated text.
    /// </summary>
    private void NotifyExceptions()
    {
        OnPropertyChanged(nameof(HasNoProfileWarning));
        OnPropertyChanged(nameof(HasNoBankWarning));
        OnPropertyChanged(nameof(HasUnpaidWarning));
        OnPropertyChanged(nameof(HasAnyException));
        OnPropertyChanged(nameof(NoProfileMessage));
        OnPropertyChanged(nameof(NoBankMessage));
        OnPropertyChanged(nameof(UnpaidMessage));
    }

    /// <summary>
    /// TotalPages, EntryCount and the label depend on _filteredRows as well as CurrentPage, so
    /// ApplyFilters calls this too.
    /// </summary>
    private void NotifyPager()
    {
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(PagerLabel));
        OnPropertyChanged(nameof(EntryCount));
    }

    private async Task OnPreviewAsync()
    {
        // Repeats the CanExecute check, so the method does nothing when called with an empty
        // result set.
        if (_filteredRows.Count == 0) return;

        // Showing the overlay makes IsVisible true, and the re-query right after disables the
        // Preview button for the duration of the build.
        _reportOverlay.Show(_localization.Translate("FinPersonnel_Building", "Building report…"));
        CommandManager.InvalidateRequerySuggested();

        // SelectedReportIndex 1 builds the bank transfer schedule; any other value, including
        // out-of-range ones, falls back to the salary register.
        try
        {
            // Preview whichever report is currently selected.
            if (SelectedReportIndex == 1)
                await PreviewBankTransferAsync();
            else
                await PreviewRegisterAsync();
        }
        catch (Exception ex)
        {
            // A failed build hides the overlay and reports the exception message in a warning box
            // instead of letting it escape the command.
            _reportOverlay.Hide();
            System.Windows.MessageBox.Show(ex.Message,
                _localization.Translate("FinPersonnel_Preview_Failed", "Preview Failed"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            // Always hides the overlay and re-queries commands, so Preview becomes available again
            // whether the build succeeded or failed.
            _reportOverlay.Hide();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task PreviewRegisterAsync()
    {
        // Sorting by year and month before GroupBy makes the groups come out oldest period first,
        // since GroupBy keeps the order in which keys first appear. Inside each period, rows go by
        // department, then employee name.
        var groups = _filteredRows
            .OrderBy(x => x.PeriodYear).ThenBy(x => x.PeriodMonth)
            .GroupBy(r => r.PeriodName)
            .Select(g => new PayrollPeriodGroup
            {
                PeriodName = g.Key,
                Rows = g
                    .OrderBy(r => r.DepartmentName, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.EmployeeName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(r => new PayrollRegisterLine
                    {
                        EmployeeName = r.EmployeeName,
                        DepartmentName = r.DepartmentName,
                        Grade = r.GradeName,
                        BaseSalary = r.BaseSalary,
                        GrossEarnings = r.GrossEarnings,
                        TotalDeductions = r.TotalDeductions,
                        NetSalary = r.NetSalary,
                        Status = r.Status,
                        IsPaid = r.IsPaid,
                    })
                    .ToList(),
            })
            .ToList();

        // The filter summary from FilterEcho goes into the register preview so the printout shows
        // which subset it covers.
        await PayrollListReports.PreviewRegisterAsync(App.Services, groups, FilterEcho());
    }

    /// <summary>
    /// Bank transfer schedule grouped by period. Entries without a bank
    /// account are left out; their count is passed on to the report.
    /// </summary>
    private async Task PreviewBankTransferAsync()
    {
        // Only rows with a bank account can appear on a transfer schedule. The others are counted,
        // not listed.
        var withBank = _filteredRows.Where(r => r.HasBankAccount).ToList();
        // This counts entries, not people, so one employee without an account in two periods adds
        // 2.
        var missingCount = _filteredRows.Count - withBank.Count;

        // When every filtered entry lacks an account, an information box explains why no report
        // opens, and the method returns before anything is built.
        if (withBank.Count == 0)
        {
            System.Windows.MessageBox.Show(
                _localization.Translate("FinPersonnel_Transfer_NoneMsg", "None of the selected entries has a bank account on file, so there is nothing to transfer."),
                _localization.Translate("FinPersonnel_Transfer_NoneTitle", "No Bank Details"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The same oldest-first period grouping as the register, but rows inside each period are
        // sorted by employee name only. A missing bank name or account number becomes an empty
        // string.
        var periods = withBank
            .OrderBy(x => x.PeriodYear).ThenBy(x => x.PeriodMonth)
            .GroupBy(r => r.PeriodName)
            .Select(g => new BankTransferPeriod
            {
                PeriodName = g.Key,
                Rows = g
                    .OrderBy(r => r.EmployeeName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(r => new BankTransferLine
                    {
                        EmployeeName = r.EmployeeName,
                        DepartmentName = r.DepartmentName,
                        BankName = r.BankName ?? string.Empty,
                        BankAccountNumber = r.BankAccountNumber ?? string.Empty,
                        NetSalary = r.NetSalary,
                    })
                    .ToList(),
            })
            .ToList();

        await PayrollListReports.PreviewBankTransferAsync(App.Services, periods, missingCount);
    }

    /// <summary>
    /// Falls back to "All periods" whenever no filter value is chosen, even if a non-Period mode is
    /// active. Otherwise it echoes the mode label and value, for example "By Department: Science".
    /// </summary>
    private string FilterEcho()
    {
        if (!IsFilterActive || string.IsNullOrEmpty(_selectedFilterValue))
            return _localization.Translate("FinPersonnel_Range_AllPeriods", "All periods");
        return $"{FilterModeLabel}: {_selectedFilterValue}";
    }
}
