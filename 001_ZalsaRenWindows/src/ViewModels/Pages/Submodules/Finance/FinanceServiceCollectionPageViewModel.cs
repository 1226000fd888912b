/*
 * Lists service fee payments for the current school and academic year, builds per-service total
 * cards from them, and narrows the list by search text and an optional service, class or month
 * filter before slicing it into pages. LoadAsync fills _allRows and SummaryCards.
 * ApplyFilterAndPage then rebuilds _filteredRows and the page count, and RefreshPagedSlice copies
 * one page into PagedRows for the view. Payment dialogs, receipt printing, student registration
 * and the student details window are all opened from here. Any save in a payment dialog reloads
 * the whole list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Reports;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

public class FinanceServiceCollectionPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    /// <summary>
    /// Fixed rows per page; with 45 matching rows this gives pages of 20, 20 and 5.
    /// </summary>
    private const int DefaultPageSize = 20;

    private readonly ICollectionRepository _collectionRepo;
    private readonly IServiceRegistrationRepository _serviceRegRepo;
    private readonly IServiceEnrollmentRepository _enrollmentRepo;
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly IServiceRepository _serviceRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IClassTransferService _classTransfer;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly IIdGenerator _idGenerator;
    private readonly IStudentCodeGenerator _codeGenerator;
    private readonly IImageProcessor _imageProcessor;
    private readonly IParentRepository _parentRepo;
    private readonly IUserRepository _userRepo;
    private readonly ISubjectRegistrationRepository _subjectRegRepo;
    private readonly IExamRegistrationRepository _examRegRepo;
    private readonly ICourseEnrollmentRepository _courseEnrollmentRepo;
    private readonly ISubjectTeacherRepository _teacherRepo;
    private readonly ISubjectRepository _subjectRepo;
    private readonly ServiceReceiptReportViewModel _receiptReport;
    /// <summary>
    /// Replaced on each load and cancelled when the page is left, so a finished repository call is
    /// discarded instead of written into the lists.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private bool _isBusy;
    private string _statusMessage;
    private bool _isPrinting;
    private string? _selectedFilterValue;
    private ServiceCollectionRowViewModel? _selectedRow;
    private int _rowCount;
    /// <summary>
    /// Every row from the last load; search and filter never remove anything from it, they only
    /// copy matches into _filteredRows.
    /// </summary>
    private readonly List<ServiceCollectionRowViewModel> _allRows = [];
    /// <summary>
    /// Rows matching the current search and filter, in load order; PagedRows is always a slice of
    /// this list.
    /// </summary>
    private readonly List<ServiceCollectionRowViewModel> _filteredRows = [];
    private string _searchText = string.Empty;
    private string _activeFilterMode = "None";
    /// <summary>
    /// Order in which CycleFilterMode steps through the modes, wrapping from "Date" back to "None".
    /// </summary>
    private static readonly string[] _filterModes = ["None", "Service", "Class", "Date"];
    private int _currentPage = 1;
    private int _totalPages = 1;

    public FinanceServiceCollectionPageViewModel(
        ILocalizationService localization,
        IClassTransferService classTransfer,
        ICollectionRepository collectionRepo,
        IServiceRegistrationRepository serviceRegRepo,
        IServiceEnrollmentRepository enrollmentRepo,
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        IAccountRepository accountRepo,
        IServiceRepository serviceRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        IStudentCodeGenerator codeGenerator,
        IImageProcessor imageProcessor,
        IParentRepository parentRepo,
        IUserRepository userRepo,
        ISubjectRegistrationRepository subjectRegRepo,
        IExamRegistrationRepository examRegRepo,
        ICourseEnrollmentRepository courseEnrollmentRepo,
        ISubjectTeacherRepository teacherRepo,
        ISubjectRepository subjectRepo,
        ServiceReceiptReportViewModel receiptReport)
        : base(localization, "Submodule_Finance_ServiceCollection_Title", "Submodule_Finance_ServiceCollection_Subtitle", "HandshakeOutline", "finance.services")
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _classTransfer = classTransfer ?? throw new ArgumentNullException(nameof(classTransfer));
        _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
        _serviceRegRepo = serviceRegRepo ?? throw new ArgumentNullException(nameof(serviceRegRepo));
        _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _serviceRepo = serviceRepo ?? throw new ArgumentNullException(nameof(serviceRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _codeGenerator = codeGenerator ?? throw new ArgumentNullException(nameof(codeGenerator));
        _imageProcessor = imageProcessor ?? throw new ArgumentNullException(nameof(imageProcessor));
        _parentRepo = parentRepo ?? throw new ArgumentNullException(nameof(parentRepo));
        _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
        _examRegRepo = examRegRepo ?? throw new ArgumentNullException(nameof(examRegRepo));
        _courseEnrollmentRepo = courseEnrollmentRepo ?? throw new ArgumentNullException(nameof(courseEnrollmentRepo));
        _teacherRepo = teacherRepo ?? throw new ArgumentNullException(nameof(teacherRepo));
        _subjectRepo = subjectRepo ?? throw new ArgumentNullException(nameof(subjectRepo));
        _receiptReport = receiptReport ?? throw new ArgumentNullException(nameof(receiptReport));
        // Captured on the constructing thread, which is where the bound collections live;
        // LoadAsync pushes its list updates through it.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        SummaryCards = [];
        PagedRows = [];
        ActiveFilterValues = [];
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        CollectServiceCommand = new RelayCommand(_ => OnCollectService());
        // The parameter is cast, so it must be a row or null; a null row reaches the handler's own
        // null check and is ignored.
        ViewDetailsCommand = new RelayCommand(row => OnViewDetails((ServiceCollectionRowViewModel)row!));
        EditCollectionCommand = new RelayCommand(row => OnEditCollection((ServiceCollectionRowViewModel)row!));
        // Uses "as", so a missing or wrong parameter becomes null and printing returns without
        // doing anything.
        PrintReceiptCommand = new AsyncRelayCommand(row => OnPrintReceiptAsync(row as ServiceCollectionRowViewModel));
        // The CanExecute predicates read CanGoNext and CanGoPrevious, which the CurrentPage and
        // TotalPages setters re-raise.
        GoToNextPageCommand = new RelayCommand(_ => GoToPage(CurrentPage + 1), _ => CanGoNext);
        GoToPreviousPageCommand = new RelayCommand(_ => GoToPage(CurrentPage - 1), _ => CanGoPrevious);
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        CycleFilterModeCommand = new RelayCommand(_ => CycleFilterMode());
        // Set before the property so SetField compares against an empty string rather than null.
        _statusMessage = string.Empty;
        StatusMessage = _localization.Translate("ServiceCollection_Status_Ready", "Ready.");
        // Labels are computed from translations, so they are re-raised on a language switch. The
        // ready text is reset only when idle, so a loading message stays in place.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PagerLabel));
            OnPropertyChanged(nameof(FilterModeLabel));
            if (!IsBusy)
                StatusMessage = _localization.Translate("ServiceCollection_Status_Ready", "Ready.");
        };
    }

    public ObservableCollection<FeeSummaryCardViewModel> SummaryCards { get; }

    public bool IsBusy
    {
        get => _isBusy;
        // ShowEmptyState reads _isBusy, so every change of busy state also re-raises the
        // empty-state properties.
        private set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged(nameof(IsBusy)); RaiseEmptyState(); }
    }

    /// <summary>
    /// The empty panel shows only after loading ends with no matching rows. The add action appears
    /// when nothing was loaded at all, and the clear-filters action when rows exist but none match.
    /// </summary>
    public bool ShowEmptyState => !_isBusy && _filteredRows.Count == 0;
    public bool ShowEmptyAction => ShowEmptyState && _allRows.Count == 0;
    public bool ShowClearFilters => ShowEmptyState && _allRows.Count > 0;

    /// <summary>
    /// Title and hint tell apart an empty year from a search or filter that excludes every loaded
    /// row.
    /// </summary>
    public string EmptyTitle =>
        _allRows.Count == 0
            ? _localization.Translate("ServiceCollection_Empty_Title", "Nothing recorded yet")
            : _localization.Translate("ServiceCollection_Empty_NoMatch_Title", "Nothing matches the current search or filter");

    public string EmptyHint =>
        _allRows.Count == 0
            ? _localization.Translate("ServiceCollection_Empty_Subtitle", "")
            : _localization.Translate("ServiceCollection_Empty_NoMatch_Subtitle", "Try a different search term, or clear the filter.");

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

    public bool IsPrinting
    {
        get => _isPrinting;
        private set => SetField(ref _isPrinting, value);
    }

    // ── Search ─────────────────────────────────────────────────────────────
    public string SearchText
    {
        get => _searchText;
        // Typing returns to page 1 so the first matches are shown, then the list is filtered again
        // right away.
        set { if (_searchText == value) return; _searchText = value; OnPropertyChanged(nameof(SearchText)); CurrentPage = 1; ApplyFilterAndPage(); }
    }

    // ── Filter ─────────────────────────────────────────────────────────────
    public ObservableCollection<string> ActiveFilterValues { get; }

    public string ActiveFilterMode
    {
        get => _activeFilterMode;
        // Labels and filter values are refreshed even when the mode is unchanged.
        // RefreshActiveFilterValues builds the choices from _allRows, not from the search result.
        private set { SetField(ref _activeFilterMode, value); OnPropertyChanged(nameof(FilterModeLabel)); OnPropertyChanged(nameof(IsFilterActive)); RefreshActiveFilterValues(); }
    }

    /// <summary>
    /// The label for "None" is a fixed string and is not translated.
    /// </summary>
    public string FilterModeLabel => _activeFilterMode switch
    {
        "Service" => _localization.Translate("ServiceCollection_Filter_Service", "By Service"),
        "Class" => _localization.Translate("ServiceCollection_Filter_Class", "By Class"),
        "Date" => _localization.Translate("ServiceCollection_Filter_Date", "By Month"),
        _ => "Filter",
    };

    public bool IsFilterActive => _activeFilterMode != "None";

    public string? SelectedFilterValue
    {
        get => _selectedFilterValue;
        // Picking a value resets to page 1 and filters again; null or empty means no value filter.
        set { if (_selectedFilterValue == value) return; _selectedFilterValue = value; OnPropertyChanged(nameof(SelectedFilterValue)); CurrentPage = 1; ApplyFilterAndPage(); }
    }

    public ServiceCollectionRowViewModel? SelectedRow
    {
        get => _selectedRow;
        set => SetField(ref _selectedRow, value);
    }

    // ── Pagination ─────────────────────────────────────────────────────────
    public ObservableCollection<ServiceCollectionRowViewModel> PagedRows { get; }

    public int PageSize => DefaultPageSize;

    public int CurrentPage
    {
        get => _currentPage;
        // Only raises notifications; PagedRows is rebuilt by RefreshPagedSlice, which GoToPage and
        // ApplyFilterAndPage call after changing the page.
        private set { if (_currentPage == value) return; _currentPage = value; OnPropertyChanged(nameof(CurrentPage)); OnPropertyChanged(nameof(CanGoNext)); OnPropertyChanged(nameof(CanGoPrevious)); OnPropertyChanged(nameof(PagerLabel)); }
    }

    public int TotalPages
    {
        get => _totalPages;
        // Paging properties are raised even when SetField finds the value unchanged.
        private set { SetField(ref _totalPages, value); OnPropertyChanged(nameof(CanGoNext)); OnPropertyChanged(nameof(CanGoPrevious)); OnPropertyChanged(nameof(PagerLabel)); }
    }

    public bool CanGoNext => CurrentPage < TotalPages;
    public bool CanGoPrevious => CurrentPage > 1;

    /// <summary>
    /// CurrentPage and TotalPages fill the translated format, for example "Page 2 of 3".
    /// </summary>
    public string PagerLabel => string.Format(
        _localization.Translate("ServiceCollection_Pager_Format", "Page {0} of {1}"),
        CurrentPage, TotalPages);

    public int RowCount
    {
        get => _rowCount;
        private set => SetField(ref _rowCount, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand CollectServiceCommand { get; }
    public ICommand ViewDetailsCommand { get; }
    public ICommand EditCollectionCommand { get; }
    public ICommand PrintReceiptCommand { get; }
    public ICommand GoToNextPageCommand { get; }
    public ICommand GoToPreviousPageCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand CycleFilterModeCommand { get; }
    // ── Navigation ─────────────────────────────────────────────────────────
    public async Task OnNavigatedToAsync(object? parameter)
    {
        // Every visit reloads from the repository; nothing from an earlier visit is kept.
        await LoadAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        // Only cancels the token; a load already in progress still runs its finally block and
        // clears IsBusy.
        _loadCts?.Cancel();
        return Task.CompletedTask;
    }

    // ── Data ───────────────────────────────────────────────────────────────
    private async Task LoadAsync()
    {
        // A request that arrives while an uncancelled load is running is dropped, including
        // reloads fired by dialog saves.
        if (IsBusy && _loadCts is { IsCancellationRequested: false }) return;
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        IsBusy = true;
        StatusMessage = _localization.Translate("ServiceCollection_Status_Loading", "Loading service transactions…");

        try
        {
            // Without an initialised school context there is no school or year to query, so the
            // lists are emptied and the message explains why.
            if (!_schoolContext.IsInitialized)
            {
                StatusMessage = _localization.Translate("ServiceCollection_Status_NoAcademicYear", "No current academic year is configured.");
                ResetCollections();
                return;
            }

            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            // The token is not passed to the repository, so cancellation is only seen after this
            // call returns.
            var dtos = await _collectionRepo.GetServiceCollectionsBySchoolAsync(schoolId, yearId);
            ct.ThrowIfCancellationRequested();

            // Blank names show as "—" and a missing receipt number becomes 0, which
            // OnPrintReceiptAsync treats as not printable.
            var rows = dtos.Select(d => new ServiceCollectionRowViewModel(
                id: d.Id,
                receiptNumber: d.ReceiptNumber ?? 0,
                studentId: d.StudentId,
                classId: d.ClassId,
                serviceRegistrationId: d.ServiceRegistrationId,
                studentName: string.IsNullOrWhiteSpace(d.StudentName) ? "—" : d.StudentName,
                className: string.IsNullOrWhiteSpace(d.ClassName) ? "—" : d.ClassName,
                serviceName: string.IsNullOrWhiteSpace(d.ServiceName) ? "—" : d.ServiceName,
                amountReceived: d.AmountReceived,
                transactionDate: d.TransactionDate,
                transactionDetails: d.TransactionDetails)).ToList();

            // One card per service name, sorted by total, largest first. The index is taken before
            // sorting: services A (300) and B (500) give B first with index 1, then A with index
            // 0.
            var summaries = rows
                .GroupBy(r => r.ServiceName)
                .Select((g, i) => new FeeSummaryCardViewModel(g.Key, g.Sum(r => r.AmountReceived), g.Count(), i, 0, string.Empty))
                .OrderByDescending(s => s.TotalAmount)
                .ToList();

            // All list and collection changes run on the captured dispatcher, in this order: rows
            // first, then cards, filter choices and the current page.
            await _dispatcher.InvokeAsync(() =>
            {
                _allRows.Clear();
                _allRows.AddRange(rows);
                SummaryCards.Clear();
                foreach (var s in summaries) SummaryCards.Add(s);
                RefreshActiveFilterValues();
                ApplyFilterAndPage();
                StatusMessage = _localization.Translate("ServiceCollection_Status_Ready", "Ready.");
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusMessage = $"Error loading service collections: {ex.Message}"; }
        finally { if (_loadCts?.Token == ct) IsBusy = false; }
    }

    // ── Filter helpers ─────────────────────────────────────────────────────
    private void CycleFilterMode()
    {
        // An unknown mode gives index -1, which wraps to "None". From "Date" (index 3), (3 + 1) %
        // 4 = 0 also gives "None".
        var idx = Array.IndexOf(_filterModes, _activeFilterMode);
        ActiveFilterMode = _filterModes[(idx + 1) % _filterModes.Length];
        // Clearing the value through its setter filters again if a value had been selected. The
        // new mode's choices are already listed by the ActiveFilterMode setter.
        SelectedFilterValue = null;
    }

    private void RefreshActiveFilterValues()
    {
        ActiveFilterValues.Clear();
        // Service and class names are listed in ascending order and months in descending order,
        // each once, taken from all loaded rows.
        var source = _activeFilterMode switch
        {
            "Service" => _allRows.Select(r => r.ServiceNameKey).Distinct().OrderBy(x => x),
            "Class" => _allRows.Select(r => r.ClassNameKey).Distinct().OrderBy(x => x),
            "Date" => _allRows.Select(r => r.MonthKey).Distinct().OrderByDescending(x => x),
            _ => Enumerable.Empty<string>(),
        };
        foreach (var v in source) ActiveFilterValues.Add(v);
    }

    private void ClearFilters()
    {
        // Backing fields are written directly so the setters don't each filter again.
        // Notifications are raised by hand and the list is filtered once at the end.
        _searchText = string.Empty;
        _activeFilterMode = "None";
        _selectedFilterValue = null;
        ActiveFilterValues.Clear();
        OnPropertyChanged(nameof(SearchText)); OnPropertyChanged(nameof(ActiveFilterMode)); OnPropertyChanged(nameof(IsFilterActive)); OnPropertyChanged(nameof(SelectedFilterValue));
        OnPropertyChanged(nameof(FilterModeLabel));
        CurrentPage = 1;
        ApplyFilterAndPage();
    }

    private void ApplyFilterAndPage()
    {
        _filteredRows.Clear();
        IEnumerable<ServiceCollectionRowViewModel> result = _allRows;
        // The search term is trimmed and matched ignoring case against student, service and class
        // names, and against the receipt number's digits.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var q = _searchText.Trim();
            result = result.Where(r =>
                r.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.ServiceName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.ClassName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.ReceiptNumber.ToString().Contains(q));
        }
        if (!string.IsNullOrEmpty(_selectedFilterValue))
        {
            // The selected value is compared to the key that matches the current mode; in mode
            // "None" a leftover value filters nothing.
            result = _activeFilterMode switch
            {
                "Service" => result.Where(r => r.ServiceNameKey == _selectedFilterValue),
                "Class" => result.Where(r => r.ClassNameKey == _selectedFilterValue),
                "Date" => result.Where(r => r.MonthKey == _selectedFilterValue),
                _ => result,
            };
        }
        _filteredRows.AddRange(result);
        RowCount = _filteredRows.Count;
        RaiseEmptyState();
        // Rounds up and never goes below 1: 45 rows give 45 / 20 = 2.25, so 3 pages; 0 rows still
        // give 1 page.
        var pages = Math.Max(1, (int)Math.Ceiling((double)_filteredRows.Count / PageSize));
        TotalPages = pages;
        // Brings the current page back into range when filtering shrinks the list, for example
        // from page 3 to page 1 when only 12 rows match.
        if (CurrentPage > pages) CurrentPage = pages;
        if (CurrentPage < 1) CurrentPage = 1;
        RefreshPagedSlice();
    }

    private void RefreshPagedSlice()
    {
        PagedRows.Clear();
        // Page 3 skips (3 − 1) × 20 = 40 rows and shows up to the next 20.
        var skip = (CurrentPage - 1) * PageSize;
        foreach (var row in _filteredRows.Skip(skip).Take(PageSize)) PagedRows.Add(row);
        OnPropertyChanged(nameof(PagerLabel));
    }

    /// <summary>
    /// No range check here; the page commands only run when CanGoNext or CanGoPrevious allows the
    /// step.
    /// </summary>
    private void GoToPage(int page) { CurrentPage = page; RefreshPagedSlice(); }

    private void ResetCollections()
    {
        // The filtered list is cleared along with the rest, so the empty state shows "nothing
        // recorded" rather than a stale page.
        _allRows.Clear(); _filteredRows.Clear();
        SummaryCards.Clear(); PagedRows.Clear(); RaiseEmptyState();
    }

    private void OnCollectService()
    {
        var vm = BuildCollectServiceViewModel();
        var win = new CollectServiceWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };

        // A save triggers a full reload in the background; the dialog does not wait for it.
        vm.Saved += (_, _) => _ = LoadAsync();

        // The registration window is owned by the payment dialog, so it opens on top of that
        // dialog.
        vm.AddStudentRequested += (_, _) => OpenStudentRegistrationForm(win);

        // After the student details window closes, the dialog's service lines are refreshed before
        // the page reloads.
        vm.EnrollServicesRequested += (_, student) => _ = OpenStudentDetailsOnServicesTabAsync(student, win, vm.RefreshServiceLinesAsync);

        // Blocks until the dialog closes; the handlers above stay attached only to this dialog's
        // view model.
        win.ShowDialog();
    }

    private void OnViewDetails(ServiceCollectionRowViewModel row)
    {
        if (row == null) return;
        // Opens the same dialog as editing, loaded with the chosen payment's id.
        var vm = BuildCollectServiceViewModel(editCollectionId: row.Id);
        var win = new CollectServiceWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
        vm.Saved += (_, _) => _ = LoadAsync();
        win.ShowDialog();
    }

    private void OnEditCollection(ServiceCollectionRowViewModel row)
    {
        if (row == null) return;
        var vm = BuildCollectServiceViewModel(editCollectionId: row.Id);
        var win = new CollectServiceWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
        vm.Saved += (_, _) => _ = LoadAsync();
        win.ShowDialog();
    }

    private async Task OnPrintReceiptAsync(ServiceCollectionRowViewModel? row)
    {
        // Rows without a receipt number (0 or less) are ignored. IsPrinting is set for the whole
        // print call and cleared even when it fails.
        if (row == null || row.ReceiptNumber <= 0) return;
        IsPrinting = true;
        StatusMessage = _localization.Translate("Receipt_Building", "Building receipt…");
        try
        {
            // The receipt is identified by number, not by payment id.
            await _receiptReport.PrintAsync(row.ReceiptNumber);
            StatusMessage = _localization.Translate("ServiceCollection_Status_Ready", "Ready.");
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsPrinting = false; }
    }

    // ── Dialog helpers ────────────────────────────────────────────────────

    private CollectServiceViewModel BuildCollectServiceViewModel(long? editCollectionId = null) =>
        new(_collectionRepo, _serviceRegRepo, _enrollmentRepo, _studentRepo,
            _classRepo, _accountRepo, _serviceRepo,
            _schoolContext, _localization, _receiptReport, editCollectionId);

    private void OpenStudentRegistrationForm(System.Windows.Window owner)
    {
        // The new-student form and the old-student flow share the repositories and the class
        // transfer service, and are joined in one registration view model.
        var studentForm = new StudentFormViewModel(
            _studentRepo, _classRepo, _schoolContext,
            _idGenerator, _codeGenerator, _imageProcessor,
            _localization, _classTransfer);
        // RegisterOldStudentsViewModel gets fewer dependencies than the new-student form: no id,
        // code or image services.
        var oldFlow = new RegisterOldStudentsViewModel(_studentRepo, _classRepo, _schoolContext, _localization, _classTransfer);
        var vm = new StudentRegistrationViewModel(studentForm, oldFlow);
        new StudentRegistrationWindow(vm) { Owner = owner }.ShowDialog();
    }

    private async Task OpenStudentDetailsOnServicesTabAsync(
        CollectServiceViewModel.StudentPickerItem student,
        System.Windows.Window owner,
        Func<Task>? onClosed = null)
    {
        // Loads the student with class data for the current school and year; null stops here with
        // a warning box.
        var dto = await _studentRepo.GetStudentWithClassByIdAsync(
            _schoolContext.CurrentSchoolId, student.Id, _schoolContext.CurrentAcademicYearId);

        if (dto == null)
        {
            MessageBox.Show(_localization.Translate(
                "CollectService_Error_LoadStudentDetails", "Could not load student details"),
                string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var vm = new StudentDetailsViewModel(
            dto, _parentRepo, _userRepo, _schoolContext, _localization,
            _subjectRegRepo, _examRegRepo, _courseEnrollmentRepo, _teacherRepo, _subjectRepo,
            _serviceRegRepo, _enrollmentRepo, _serviceRepo,
            App.Services.GetRequiredService<Services.IUserSessionService>());

        var win = new StudentDetailsWindow(vm) { Owner = owner };
        // The tab is chosen before ShowDialog so the window opens on the student's services.
        win.NavigateToServicesTab();
        win.ShowDialog();

        // After detail window closes, refresh services in collect window and then the page
        if (onClosed != null) await onClosed();
        // If a load is already running this returns at once because of the IsBusy guard.
        await LoadAsync();
    }
}
