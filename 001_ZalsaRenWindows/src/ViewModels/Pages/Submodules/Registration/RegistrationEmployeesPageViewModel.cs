/*
 * Runs the staff registration page. A load fetches every employee row and the headcount and gender
 * totals for the current school and academic year. After that, searching, filtering, sorting and
 * paging all happen in memory on the UI thread. The full list feeds a filtered, name-sorted list,
 * and only the current page's slice is copied into the bound collection. Search text, filter mode
 * and dropdown value each reset to page one and rerun the filter-and-page pass, while the modal
 * forms trigger a reload when they report a change.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.EmployeeImport;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;
using ZalsaRen.Windows.Reporting.Hosting;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

/// <summary>
/// View-model for the Registration → Employees management page. Shows a paginated,
/// searchable list of employees plus aggregate headcount / gender stats backed by
/// <c>IEmployeeRepository</c>.
/// </summary>
public class RegistrationEmployeesPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    /// <summary>
    /// Fixed number of rows per page; PageSize exposes it, and both the page count and the slice
    /// offset use it.
    /// </summary>
    private const int DefaultPageSize = 20;

    private readonly IEmployeeRepository _employeeRepo;
    private readonly IDepartmentRepository _deptRepo;
    private readonly IUserRepository _userRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IIdGenerator _idGenerator;
    private readonly IImageProcessor _imageProcessor;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Captured in the constructor from the constructing thread; LoadAsync uses it to apply results
    /// and rebuild the lists back on that thread after awaiting the repository.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly ISubjectTeacherRepository _subjectTeacherRepo;
    private readonly IReportOverlayService _reportOverlay;
    private readonly IUserSessionService _session;

    /// <summary>
    /// Replaced on each load; cancelling it when leaving the page makes a running load throw at its
    /// cancellation check and discard its results.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private int _totalEmployees;
    private int _totalMale;
    private int _totalFemale;
    private bool _isBusy;
    private string _statusMessage;
    /// <summary>
    /// Null or empty means the active mode filters nothing; ApplyFilterAndPage only narrows rows
    /// when this has a value.
    /// </summary>
    private string _selectedFilterValue;

    /// <summary>All loaded employees — never filtered or sliced.</summary>
    private readonly List<EmployeeRowViewModel> _allEmployees = new();

    /// <summary>Filtered subset, not yet paginated — used by the pager.</summary>
    private readonly List<EmployeeRowViewModel> _filteredEmployees = new();

    /// <summary>Current search-box value; empty means "show all".</summary>
    private string _searchText = string.Empty;

    /// <summary>Department names loaded during the latest load — used by the dropdown.</summary>
    private readonly List<string> _departmentValues = new();

    /// <summary>Filter values shown in the dropdown for the active filter mode.</summary>
    public ObservableCollection<string> ActiveFilterValues { get; } = new();

    private EmployeeRowViewModel? _selectedEmployee;
    private int _employeeCount;

    /// <summary>
    /// Always one of the strings in _filterModes. Other code compares against these literals, so a
    /// new mode has to be added to the array, FilterModeLabel, ApplyFilterAndPage and
    /// RefreshActiveFilterValues together.
    /// </summary>
    private string _activeFilterMode = "None";

    /// <summary>1-based index of the page currently displayed.</summary>
    private int _currentPage = 1;

    /// <summary>Total pages derived from <see cref="_filteredEmployees"/> and <see cref="PageSize"/>.</summary>
    private int _totalPages = 1;

    public RegistrationEmployeesPageViewModel(
        ILocalizationService localization,
        IEmployeeRepository employeeRepo,
        IDepartmentRepository deptRepo,
        IUserRepository userRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        IImageProcessor imageProcessor,
        ISubjectTeacherRepository subjectTeacherRepo,
        IReportOverlayService reportOverlay,
        IUserSessionService session)
        : base(localization, "Submodule_Registration_Employees_Title",
               "Submodule_Registration_Employees_Subtitle",
               "AccountTie",
               "registration.employees")
    {
        // Each dependency is required; a null one throws here instead of failing later inside a
        // command.
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
        _deptRepo = deptRepo ?? throw new ArgumentNullException(nameof(deptRepo));
        _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _imageProcessor = imageProcessor ?? throw new ArgumentNullException(nameof(imageProcessor));
        _subjectTeacherRepo = subjectTeacherRepo ?? throw new ArgumentNullException(nameof(subjectTeacherRepo));
        _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = Dispatcher.CurrentDispatcher;

        PagedEmployees = new ObservableCollection<EmployeeRowViewModel>();

        // Refresh goes through LoadAsync, so a click while a load is running is ignored by its
        // IsBusy check.
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        RegisterNewCommand = new RelayCommand(_ => OpenEmployeeForm());
        ImportEmployeesCommand = new RelayCommand(_ => OpenImportEmployeesForm());
        SetUpTeacherCommand = new RelayCommand(_ => OpenTeacherSetupWizard());
        // Edit receives the row itself as its parameter. Details uses an as-cast instead, so any
        // parameter that is not a row becomes a null id and does nothing.
        EditEmployeeCommand = new RelayCommand(row => OpenEmployeeForm((EmployeeRowViewModel)row));
        ViewEmployeeDetailsCommand = new RelayCommand(param => ViewEmployeeDetails((param as EmployeeRowViewModel)?.EmployeeId));
        // Paging commands are enabled only inside the page bounds; GoToPage repeats the check for
        // calls that bypass CanExecute.
        GoToNextPageCommand = new RelayCommand(_ => GoToPage(CurrentPage + 1), _ => CanGoNext);
        GoToPreviousPageCommand = new RelayCommand(_ => GoToPage(CurrentPage - 1), _ => CanGoPrevious);
        CycleFilterModeCommand = new RelayCommand(_ => CycleFilterMode());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // Both report previews are disabled while a load is running.
        PreviewStaffListCommand = new AsyncRelayCommand(_ => RunStaffListReportAsync(), _ => !IsBusy);
        PreviewStaffDetailsCommand = new AsyncRelayCommand(_ => RunStaffDetailsReportAsync(), _ => !IsBusy);

        StatusMessage = _localization.Translate("Employees_Status_Ready", "Ready.");

        // On a language switch the pager text is re-raised so it picks up the new format. The
        // status is reset to the ready text only when no load is running, so a loading message is
        // not replaced mid-load.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PagerLabel));
            if (!IsBusy)
                StatusMessage = _localization.Translate("Employees_Status_Ready", "Ready.");
        };
    }

    // ---------------------------------------------------------------------
    // Bindable counters / state
    // ---------------------------------------------------------------------

    /// <summary>Total number of employees returned by the latest load (all pages).</summary>
    public int TotalEmployees
    {
        get => _totalEmployees;
        private set => SetField(ref _totalEmployees, value);
    }

    public int TotalMale
    {
        get => _totalMale;
        // LoadAsync sets TotalEmployees before TotalMale and TotalFemale, so when this raises
        // MaleRatio the divisor is already current; for example, 12 male of 30 gives 0.4.
        private set
        {
            SetField(ref _totalMale, value);
            OnPropertyChanged(nameof(MaleRatio));
        }
    }

    public int TotalFemale
    {
        get => _totalFemale;
        // Raises FemaleRatio for the same reason. The totals come from the stats query while the
        // divisor is the loaded row count, so the two ratios need not sum to 1.
        private set
        {
            SetField(ref _totalFemale, value);
            OnPropertyChanged(nameof(FemaleRatio));
        }
    }

    /// <summary>0..1 share of the loaded employees that are male; 0 when the list is empty.</summary>
    public double MaleRatio => TotalEmployees <= 0 ? 0d : (double)TotalMale / TotalEmployees;

    /// <summary>0..1 share of the loaded employees that are female; 0 when the list is empty.</summary>
    public double FemaleRatio => TotalEmployees <= 0 ? 0d : (double)TotalFemale / TotalEmployees;

    public bool IsBusy
    {
        get => _isBusy;
        // Changing the busy flag re-raises the empty-state flags, so the empty panel hides while
        // loading and reappears afterwards if nothing matched.
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
            RaiseEmptyState();
        }
    }

    /// <summary>
    /// When not busy and nothing passes the filters, the empty panel shows. The register action
    /// appears only if no employees were loaded at all, and clear-filters only if some were loaded
    /// but all are filtered out, so the two never show together.
    /// </summary>
    public bool ShowEmptyState => !_isBusy && _filteredEmployees.Count == 0;
    public bool ShowEmptyAction => ShowEmptyState && _allEmployees.Count == 0;
    public bool ShowClearFilters => ShowEmptyState && _allEmployees.Count > 0;

    /// <summary>
    /// Title and hint switch on the same full-list check as the action flags, so the message always
    /// matches the button shown.
    /// </summary>
    public string EmptyTitle => _allEmployees.Count == 0
        ? _localization.Translate("Employees_Empty_Title", "No employees registered yet")
        : _localization.Translate("Employees_Empty_NoMatch_Title", "No matching employees");

    public string EmptyHint => _allEmployees.Count == 0
        ? _localization.Translate("Employees_Empty_Subtitle", "Use the action buttons above to register staff.")
        : _localization.Translate("Employees_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.");

    /// <summary>
    /// Called whenever the busy flag or the filtered list changes, since all five values derive
    /// from those and have no setters of their own.
    /// </summary>
    private void RaiseEmptyState()
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowEmptyAction));
        OnPropertyChanged(nameof(ShowClearFilters));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    // ---------------------------------------------------------------------
    // Search & Filter
    // ---------------------------------------------------------------------

    /// <summary>Text typed into the search box — filters by name, email or username.</summary>
    public string SearchText
    {
        get => _searchText;
        // Each change jumps back to page one before refiltering, so a narrower search never leaves
        // the view on a page beyond the new results.
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged();
            CurrentPage = 1;
            ApplyFilterAndPage();
        }
    }

    /// <summary>Active filter mode — cycles None → Department → Gender → None when the filter button is clicked.</summary>
    public string ActiveFilterMode
    {
        get => _activeFilterMode;
        // The dropdown list is rebuilt on every set, even when the mode is unchanged. The chosen
        // dropdown value is left as it is here; CycleFilterMode clears it afterwards.
        private set
        {
            SetField(ref _activeFilterMode, value);
            OnPropertyChanged(nameof(FilterModeLabel));
            OnPropertyChanged(nameof(IsFilterActive));
            RefreshActiveFilterValues();
        }
    }

    /// <summary>
    /// Only Department and Gender have translated labels; None falls back to the fixed text Filter.
    /// </summary>
    public string FilterModeLabel => _activeFilterMode switch
    {
        "Department" => _localization.Translate("Employees_Filter_Department", "By Department"),
        "Gender" => _localization.Translate("Employees_Filter_Gender", "By Gender"),
        _ => "Filter"
    };

    public bool IsFilterActive => _activeFilterMode != "None";

    /// <summary>
    /// Array order defines the cycle; CycleFilterMode steps through it by index.
    /// </summary>
    private static readonly string[] _filterModes = { "None", "Department", "Gender" };

    /// <summary>The dropdown value for the active filter mode.</summary>
    public string SelectedFilterValue
    {
        get => _selectedFilterValue;
        // Works like SearchText: an equal value is ignored, and any other value resets to page one
        // and refilters.
        set
        {
            if (_selectedFilterValue == value) return;
            _selectedFilterValue = value;
            OnPropertyChanged();
            CurrentPage = 1;
            ApplyFilterAndPage();
        }
    }

    /// <summary>Currently selected employee row.</summary>
    public EmployeeRowViewModel? SelectedEmployee
    {
        get => _selectedEmployee;
        set => SetField(ref _selectedEmployee, value);
    }

    // ---------------------------------------------------------------------
    // Pagination
    // ---------------------------------------------------------------------

    /// <summary>Items shown per page.</summary>
    public ObservableCollection<EmployeeRowViewModel> PagedEmployees { get; }

    public int PageSize => DefaultPageSize;

    public int CurrentPage
    {
        get => _currentPage;
        // Private, so paging goes through GoToPage or the filter pass, and both re-slice
        // PagedEmployees after changing it.
        private set
        {
            if (_currentPage == value) return;
            _currentPage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(PagerLabel));
        }
    }

    public int TotalPages
    {
        get => _totalPages;
        // The pager flags are raised after every set because they depend on this value as well as
        // CurrentPage.
        private set
        {
            SetField(ref _totalPages, value);
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(PagerLabel));
        }
    }

    public bool CanGoNext => CurrentPage < TotalPages;
    public bool CanGoPrevious => CurrentPage > 1;

    /// <summary>
    /// With the fallback format, page 2 of 3 reads Page 2 of 3; a translated format has to keep
    /// both placeholders.
    /// </summary>
    public string PagerLabel => string.Format(
        _localization.Translate("Employees_Pager_Format", "Page {0} of {1}"),
        CurrentPage, TotalPages);

    /// <summary>Filtered (pre-pagination) count — equals the employee count shown in the pager.</summary>
    public int EmployeeCount
    {
        get => _employeeCount;
        private set => SetField(ref _employeeCount, value);
    }

    // ---------------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------------

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand RegisterNewCommand { get; }
    public System.Windows.Input.ICommand ImportEmployeesCommand { get; }
    public System.Windows.Input.ICommand SetUpTeacherCommand { get; }
    public System.Windows.Input.ICommand EditEmployeeCommand { get; }
    public System.Windows.Input.ICommand ViewEmployeeDetailsCommand { get; }
    public System.Windows.Input.ICommand GoToNextPageCommand { get; }
    public System.Windows.Input.ICommand GoToPreviousPageCommand { get; }
    public System.Windows.Input.ICommand CycleFilterModeCommand { get; }
    public System.Windows.Input.ICommand ClearFiltersCommand { get; }

    /// <summary>
    /// Built by hand from this page's repositories plus services resolved from the container. A
    /// missing registration throws inside the try and ends up as a status message.
    /// </summary>
    private void OpenTeacherSetupWizard()
    {
        try
        {
            var vm = new TeacherSetupWizardViewModel(
                _employeeRepo,
                _subjectTeacherRepo,
                Resolve<ITeacherAvailabilityService>(),
                Resolve<ITimeSlotRepository>(),
                Resolve<ISchoolScheduleSettingsRepository>(),
                _schoolContext,
                _localization);

            var win = new ZalsaRen.Windows.Views.Forms.TeacherSetupWizardWindow(vm)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            // Wizard data is loaded once the window has loaded, not before ShowDialog.
            win.Loaded += async (_, _) => await vm.InitializeAsync();

            // The wizard may raise TeacherSetUp several times; the flag collapses them into one
            // reload after the modal dialog closes.
            bool wrote = false;
            vm.TeacherSetUp += (_, _) => wrote = true;
            win.ShowDialog();

            if (wrote) _ = LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = string.Format(_localization.Translate("TeacherWizard_Error_Open",
                "Could not open the teacher setup wizard: {0}"), ex.Message);
        }
    }

    /// <summary>
    /// Looks the type up in the application container and turns a missing registration into an
    /// InvalidOperationException naming the type.
    /// </summary>
    private static T Resolve<T>() where T : class =>
        (App.Services.GetService(typeof(T)) as T)
        ?? throw new InvalidOperationException($"{typeof(T).Name} is not registered.");

    // INavigable
    public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();
    /// <summary>
    /// Leaving only cancels the current load; loaded rows and filters stay in memory until the next
    /// navigation reloads them.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        _loadCts?.Cancel();
        return Task.CompletedTask;
    }

    // ---------------------------------------------------------------------
    // Load
    // ---------------------------------------------------------------------

    /// <summary>
    /// Queries the employees and the summary stats concurrently, then applies both
    /// results to the bindable state in a single Dispatcher batch.
    /// </summary>
    private async Task LoadAsync()
    {
        // A load already in progress and not cancelled wins. This call returns without queuing
        // another, so a reload requested mid-load does not run.
        if (IsBusy && _loadCts is { IsCancellationRequested: false }) return;

        // The previous source is cancelled before being replaced, so any load still holding its
        // token treats itself as stale.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var loadCts = _loadCts;
        var ct = _loadCts.Token;

        IsBusy = true;
        StatusMessage = _localization.Translate("Employees_Status_Loading", "Loading employees...");

        try
        {
            // Without a school and year there is nothing to query. The page is emptied and keeps
            // the no-year message, and finally still clears the busy flag.
            if (!_schoolContext.IsInitialized)
            {
                StatusMessage = _localization.Translate("Employees_Status_NoAcademicYear",
                    "No current academic year is configured.");
                ResetCollections();
                return;
            }

            EmployeeRowViewModel.EnsurePhotoFolderExists();

            // Run employee list and summary stats concurrently.
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            // Both queries start before either is awaited, so they run concurrently. WhenAll
            // faults if either one fails, and that exception reaches the general catch.
            Task<IEnumerable<EmployeeWithUserDto>> employeesTask =
                _employeeRepo.GetEmployeesWithUserAsync(schoolId, yearId);

            Task<EmployeeSummaryStatsDto> statsTask =
                _employeeRepo.GetEmployeeSummaryStatsAsync(schoolId, yearId);

            await Task.WhenAll(employeesTask, statsTask);
            // The token is not passed to the repository and is checked only here, so navigating
            // away lets the queries finish but discards their results.
            ct.ThrowIfCancellationRequested();

            var employees = employeesTask.Result.ToList();
            var stats = statsTask.Result;

            // Dispatch once with everything at once: no UI flicker between property updates.
            await _dispatcher.InvokeAsync(() =>
            {
                // Everything in this dispatcher call runs as one batch on the UI thread. Rows are
                // replaced, totals set and dropdown lists rebuilt, then the list is filtered and
                // paged, so the bound collections and counters change together.
                _allEmployees.Clear();
                foreach (var u in employees)
                    _allEmployees.Add(new EmployeeRowViewModel(u));

                TotalEmployees = _allEmployees.Count;
                TotalMale = stats.Male;
                TotalFemale = stats.Female;

                // Department values are rebuilt from the new rows before filtering, so an open
                // Department dropdown lists the current departments.
                RebuildFilterLists(); // populate dropdown lists from loaded data
                ApplyFilterAndPage();
                StatusMessage = _localization.Translate("Employees_Status_Ready", "Ready.");
            });
        }
        catch (OperationCanceledException)
        {
            // User navigated away — no status update needed.
        }
        catch (Exception ex)
        {
            // The exception message goes to the status line; IsBusy is still reset in finally, so
            // the page can be refreshed again.
            StatusMessage = $"Failed to load employees: {ex.Message}";
        }
        finally
        {
            if (ReferenceEquals(_loadCts, loadCts))
                IsBusy = false;
        }
    }

    // ---------------------------------------------------------------------
    // Filtering & pagination — always on the UI thread
    // ---------------------------------------------------------------------

    private void ClearFilters()
    {
        // Backing fields are written directly so the setters' own refilters don't run. Each
        // changed property is raised by hand, and a single filter pass runs at the end.
        _searchText = string.Empty;
        _activeFilterMode = "None";
        _selectedFilterValue = null;
        // With the mode back to None the dropdown has no values.
        ActiveFilterValues.Clear();
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(ActiveFilterMode));
        OnPropertyChanged(nameof(FilterModeLabel));
        OnPropertyChanged(nameof(IsFilterActive));
        OnPropertyChanged(nameof(SelectedFilterValue));
        CurrentPage = 1;
        ApplyFilterAndPage();
    }

    /// <summary>Filters <see cref="_allEmployees"/> by search-box + filter-mode, then re-paginates.</summary>
    private void ApplyFilterAndPage()
    {
        // Rebuilt from the full list each time; the Where clauses below are lazy and only run when
        // the sorted result is added.
        _filteredEmployees.Clear();
        IEnumerable<EmployeeRowViewModel> filtered = _allEmployees;

        // Step 1 — text search
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // Whitespace-only text counts as no search. Otherwise the trimmed text has to appear,
            // ignoring case, in the full name, email or username, and a missing email or username
            // simply doesn't match.
            var q = _searchText.Trim();
            filtered = filtered.Where(r =>
                r.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (r.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.Username?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Step 2 — apply active filter only when a value is selected from the dropdown
        if (!string.IsNullOrEmpty(_selectedFilterValue))
        {
            // A selected value only applies under its matching mode; under None the switch does
            // nothing.
            switch (_activeFilterMode)
            {
                case "Department":
                    // Exact, case-sensitive match, since the dropdown values are taken from these
                    // same department names.
                    filtered = filtered.Where(r => r.DepartmentName == _selectedFilterValue);
                    break;
                case "Gender":
                    // Case-insensitive because the dropdown offers lowercase male and female.
                    filtered = filtered.Where(r => r.Gender.Equals(_selectedFilterValue, StringComparison.OrdinalIgnoreCase));
                    break;
            }
        }

        // Sorting by full name under the current culture, ignoring case, fixes the order that
        // pages are cut from.
        _filteredEmployees.AddRange(filtered.OrderBy(r => r.FullName, StringComparer.CurrentCultureIgnoreCase));
        EmployeeCount = _filteredEmployees.Count;
        RaiseEmptyState();

        // An empty result still counts as one page. For example, 45 matches at 20 per page give
        // ceiling(2.25) = 3 pages, and 0 matches give 1.
        var pages = Math.Max(1, (int)Math.Ceiling(_filteredEmployees.Count / (double)PageSize));
        TotalPages = pages;

        // Clamps after the page count shrinks: sitting on page 3 when a filter leaves 15 matches
        // moves to page 1.
        if (CurrentPage > pages) CurrentPage = pages;
        if (CurrentPage < 1) CurrentPage = 1;

        RefreshPagedSlice();
    }

    private void RefreshPagedSlice()
    {
        PagedEmployees.Clear();
        // On page 3 of 45 rows this skips 40 and takes the remaining 5. PagedEmployees is cleared
        // and refilled rather than replaced, so bindings keep the same collection instance.
        var skip = (CurrentPage - 1) * PageSize;
        foreach (var row in _filteredEmployees.Skip(skip).Take(PageSize))
            PagedEmployees.Add(row);
        OnPropertyChanged(nameof(PagerLabel));
    }

    private void GoToPage(int page)
    {
        // Out-of-range requests are ignored. Only the slice changes here, since the filtered list
        // is already current.
        if (page < 1 || page > TotalPages) return;
        CurrentPage = page;
        RefreshPagedSlice();
    }

    /// <summary>Extracts distinct department names from the full roster.</summary>
    private void RebuildFilterLists()
    {
        _departmentValues.Clear();
        // Departments come only from loaded staff, deduplicated and sorted. Staff with no
        // department add no entry, so they can't be selected through this filter.
        foreach (var d in _allEmployees.Where(e => e.DepartmentName is not null).Select(e => e.DepartmentName!).Distinct().OrderBy(x => x))
            _departmentValues.Add(d);

        RefreshActiveFilterValues();
    }

    /// <summary>Repopulates the dropdown list to match the active filter mode.</summary>
    private void RefreshActiveFilterValues()
    {
        // None leaves the list empty, and Gender always offers the two fixed values whatever data
        // is loaded.
        ActiveFilterValues.Clear();
        switch (_activeFilterMode)
        {
            case "Department":
                foreach (var d in _departmentValues) ActiveFilterValues.Add(d);
                break;
            case "Gender":
                ActiveFilterValues.Add("male");
                ActiveFilterValues.Add("female");
                break;
        }
    }

    /// <summary>Cycles the filter mode: None → Department → Gender → None.</summary>
    private void CycleFilterMode()
    {
        // An unknown mode gives index -1, which becomes 0 and returns to None; from Gender at
        // index 2 the modulo wraps to None at 0.
        var currentIndex = Array.IndexOf(_filterModes, _activeFilterMode);
        ActiveFilterMode = _filterModes[(currentIndex + 1) % _filterModes.Length];
        // The old dropdown value belongs to the previous mode, so it is cleared after the mode
        // change and before refiltering.
        _selectedFilterValue = null;
        OnPropertyChanged(nameof(SelectedFilterValue));
        CurrentPage = 1;
        ApplyFilterAndPage();
    }

    /// <summary>
    /// Used when there is no academic year: counts go to zero, the pager shows one empty page, and
    /// the filter state returns to None.
    /// </summary>
    private void ResetCollections()
    {
        _allEmployees.Clear();
        _filteredEmployees.Clear();
        PagedEmployees.Clear();
        // Chained assignment sets TotalFemale, then TotalMale, then TotalEmployees; the ratios
        // come out zero either way because their numerators are zero.
        TotalEmployees = TotalMale = TotalFemale = 0;
        EmployeeCount = 0;
        TotalPages = 1;
        CurrentPage = 1;
        RaiseEmptyState();
        _activeFilterMode = "None";
        _selectedFilterValue = null;
        ActiveFilterValues.Clear();
        OnPropertyChanged(nameof(ActiveFilterMode));
        OnPropertyChanged(nameof(FilterModeLabel));
        OnPropertyChanged(nameof(IsFilterActive));
        OnPropertyChanged(nameof(SelectedFilterValue));
    }

    public System.Windows.Input.ICommand PreviewStaffListCommand { get; }
    public System.Windows.Input.ICommand PreviewStaffDetailsCommand { get; }

    private async Task RunStaffListReportAsync()
    {
        // Without a school context the command returns silently, with no overlay or message.
        if (!_schoolContext.IsInitialized) return;

        _reportOverlay.Show(_localization.Translate("StaffReport_Building_List", "Building Staff List…"));
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            // Queries the repository again instead of using the loaded rows, so the report ignores
            // the page's search and filters.
            var employees = await _employeeRepo.GetEmployeesWithUserAsync(schoolId, yearId);

            // Staff without a department get a high sort key so they follow the named departments.
            // GroupBy keeps first-seen order, so groups come out in this sorted order with names
            // sorted inside each group.
            var sorted = employees
                .OrderBy(e => e.DepartmentName ?? "ZZZ")
                .ThenBy(e => e.FullName)
                .ToList();

            var unassigned = _localization.Translate("Staff_NoDepartment", "Unassigned");
            // A missing department is labelled with the translated unassigned text, a null gender
            // becomes empty, and the employment type id is mapped to a display name.
            var groups = sorted
                .GroupBy(e => e.DepartmentName ?? unassigned)
                .Select(g => new ZalsaRen.Windows.Reporting.Documents.Lists.StaffDepartmentGroup
                {
                    DepartmentName = g.Key,
                    Staff = g.Select(e => new ZalsaRen.Windows.Reporting.Documents.Lists.StaffLine
                    {
                        FullName = e.FullName,
                        Gender = e.Gender ?? string.Empty,
                        Grade = DescribeGrade(e),
                        EmploymentType = MapEmploymentType(e.EmploymentTypeId),
                        DateRecruited = ZalsaRen.Windows.Reporting.Hosting.ClassListReports.ParseDate(e.DateOfRecruitment),
                    }).ToList()
                })
                .ToList();

            // Report building and preview take their services from the application container.
            await StaffListReports.PreviewAsync(App.Services, groups);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Report error: {ex.Message}";
        }
        finally
        {
            // The overlay is hidden whether the preview succeeded or failed.
            _reportOverlay.Hide();
        }
    }

    private async Task RunStaffDetailsReportAsync()
    {
        if (!_schoolContext.IsInitialized) return;

        _reportOverlay.Show(_localization.Translate("StaffReport_Building_Details", "Building Staff Details…"));
        try
        {
            // The details report loads its own data; this page only supplies the row view-model's
            // photo path resolver.
            await StaffDetailsReports.PreviewAllAsync(App.Services, EmployeeRowViewModel.ResolvePhotoPath);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Report error: {ex.Message}";
        }
        finally
        {
            _reportOverlay.Hide();
        }
    }

    /// <summary>
    /// Grade text comes from the shared GradeLabel helper, given the id, code and name.
    /// </summary>
    private static string DescribeGrade(EmployeeWithUserDto e)
        => Infrastructure.GradeLabel.Describe(e.GradeId, e.GradeCode, e.GradeName);

    /// <summary>Maps the employment-type id back to its display name.</summary>
    private static string MapEmploymentType(long? typeId) => typeId switch
    {
        1 => "Full-Time",
        2 => "Part-Time",
        3 => "Contract",
        4 => "Intern",
        _ => string.Empty,
    };

    /// <summary>
    /// Opens the EmployeeDetailsWindow for the employee with the matching id.
    /// </summary>
    private void ViewEmployeeDetails(long? employeeId)
    {
        // Looks the id up in the full loaded list, not the current page, and does nothing if the
        // id is null or not loaded.
        if (employeeId is null) return;
        var row = _allEmployees.FirstOrDefault(e => e.EmployeeId == employeeId.Value);
        if (row is null) return;

        // Build a fresh DTO from the row.
        var dto = new EmployeeWithUserDto
        {
            EmployeeId = row.EmployeeId,
            UserId = row.UserId,
            UserSchoolId = row.UserSchoolId,
            FirstName = row.FirstName,
            LastName = row.LastName,
            Gender = row.Gender,
            Email = row.Email,
            Telephone = null!,
            Username = row.Username,
            ImageUrl = row.ImageUrl,
            DepartmentId = row.DepartmentId,
            DepartmentName = row.DepartmentName,
            EmploymentTypeId = row.EmploymentTypeId,
            DateOfRecruitment = row.DateOfRecruitment,
        };

        // Payroll repositories are resolved with GetRequiredService, which throws when one is not
        // registered.
        var vm = new EmployeeDetailsViewModel(
            dto,
            _subjectTeacherRepo,
            _schoolContext,
            _localization,
            App.Services.GetRequiredService<IEmployeePayProfileRepository>(),
            App.Services.GetRequiredService<IPayrollGradeRepository>(),
            App.Services.GetRequiredService<IPayrollEntryRepository>(),
            _session,
            App.Services.GetRequiredService<IPayrollHistoryRepository>());

        // Shown modally; nothing is reloaded when the window closes.
        var win = new EmployeeDetailsWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
        win.ShowDialog();
    }

    /// <summary>Opens the employee form hosted inside the shared modal window.</summary>
    private void OpenEmployeeForm(EmployeeRowViewModel? row = null)
    {
        // A null row opens the form for a new employee; otherwise the row's values are copied into
        // a DTO for editing.
        EmployeeWithUserDto? dtoToEdit = null;
        if (row is not null)
        {
            dtoToEdit = new EmployeeWithUserDto
            {
                EmployeeId = row.EmployeeId,
                UserId = row.UserId,
                UserSchoolId = row.UserSchoolId,
                FirstName = row.FirstName,
                LastName = row.LastName,
                Gender = row.Gender,
                Email = row.Email,
                Username = row.Username,
                ImageUrl = row.ImageUrl,
                DepartmentId = row.DepartmentId,
                DepartmentName = row.DepartmentName,
                GradeId = row.GradeId,
                EmploymentTypeId = row.EmploymentTypeId,
                DateOfRecruitment = row.DateOfRecruitment
            };
        }

        // The synchronization service is optional: GetService returns null when it is not
        // registered, and that null is passed on.
        var vm = new EmployeeFormViewModel(
            _employeeRepo,
            _userRepo,
            _deptRepo,
            _schoolContext,
            _idGenerator,
            _imageProcessor,
            _localization,
            (ISynchronizationService?)App.Services.GetService(typeof(ISynchronizationService)),
            dtoToEdit);
        // These handlers reload once per save or delete, possibly while the modal form is still
        // open. A reload requested during a running load is dropped by LoadAsync.
        vm.EmployeeSaved += (_, _) => _ = LoadAsync();
        vm.EmployeeDeleted += (_, _) => _ = LoadAsync();

        var window = new EmployeeFormWindow(vm)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        window.ShowDialog();
    }


    // ---------------------------------------------------------------------
    // Import Employees
    // ---------------------------------------------------------------------

    /// <summary>
    /// Opens the Import Employees workflow and refreshes the list when at least
    /// one employee was imported.
    /// </summary>
    private void OpenImportEmployeesForm()
    {
        try
        {
            // Both services are required; a missing one throws and is reported in the status line
            // by the catch below.
            var importService = App.Services.GetService(typeof(IEmployeeImportService)) as IEmployeeImportService
                                ?? throw new InvalidOperationException("IEmployeeImportService is not registered.");
            var themePersistence = App.Services.GetService(typeof(IThemePersistenceService)) as IThemePersistenceService
                                   ?? throw new InvalidOperationException("IThemePersistenceService is not registered.");

            var vm = new ImportEmployeesViewModel(
                importService,
                _schoolContext,
                _localization,
                themePersistence);

            // As with the teacher wizard, imports only set a flag. One reload runs after the
            // dialog closes, and none if nothing was imported.
            bool importedAnything = false;
            vm.EmployeesImported += (_, _) => importedAnything = true;

            var window = new ImportEmployeesWindow(vm)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            window.ShowDialog();

            if (importedAnything)
                _ = LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = string.Format(
                _localization.Translate("EmployeeImport_Error_OpenFailed", "Could not open Import Employees: {0}"),
                ex.Message);
        }
    }
}
