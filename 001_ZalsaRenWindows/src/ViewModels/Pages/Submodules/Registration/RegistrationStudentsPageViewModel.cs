/*
 * Loads the current academic year's registered students, summary counts and per-class counts at
 * the same time through the student repository, then keeps three views of the data: every loaded
 * row, a searched, filtered and name-sorted subset, and one page of that subset bound to the grid.
 * Search text, a cycled filter mode with its chosen value, and the pager all go through
 * ApplyFilterAndPage and RefreshPagedSlice, which also keep the pager and empty-state flags in
 * step. Registration, enrolment, import, edit and details dialogs are built here from the page's
 * repositories or from services resolved out of App.Services, shown modally, and trigger a reload
 * when they report a change. Navigating to the page always reloads, and navigating away cancels
 * the token of the load in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Library.Services.StudentImport;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

/// <summary>
/// Implements INavigable so the navigation service drives loading through OnNavigatedToAsync and
/// cancellation through OnNavigatedFromAsync.
/// </summary>
public class RegistrationStudentsPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    // ──────────────────────────────────────────────── Constants

    private const int DefaultPageSize = 20;

    // ──────────────────────────────────────────────── Dependencies

    private readonly IStudentRepository           _studentRepo;
    private readonly ISchoolContext               _schoolContext;
    private readonly ILocalizationService         _localization;
    /// <summary>
    /// From here down, the dependencies are only passed on to the dialogs this page opens; the
    /// page's own queries go through _studentRepo and _schoolContext.
    /// </summary>
    private readonly IClassTransferService        _classTransfer;
    private readonly IClassRepository             _classRepo;
    private readonly IIdGenerator                 _idGenerator;
    private readonly IStudentCodeGenerator        _codeGenerator;
    private readonly IImageProcessor              _imageProcessor;
    private readonly IParentRepository            _parentRepo;
    private readonly IUserRepository              _userRepo;
    private readonly ISubjectRegistrationRepository  _subjectRegRepo;
    private readonly IExamRegistrationRepository     _examRegRepo;
    private readonly ICourseEnrollmentRepository      _enrollmentRepo;
    private readonly ISubjectTeacherRepository        _teacherRepo;
    private readonly ISubjectRepository               _subjectRepo;
    private readonly IServiceRegistrationRepository   _serviceRegRepo;
    private readonly IServiceEnrollmentRepository     _serviceEnrollmentRepo;
    private readonly IServiceRepository               _serviceRepo;
    /// <summary>
    /// Captured from the constructing thread; LoadAsync sends every collection and property update
    /// through it, so the view model has to be created on the UI thread.
    /// </summary>
    private readonly Dispatcher                       _dispatcher;

    /// <summary>
    /// Replaced on each load. The token is only checked after all three repository queries have
    /// finished, so cancelling discards their results instead of interrupting the queries.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    // ──────────────────────────────────────────────── Stats Backing Fields

    private int _totalStudents;
    /// <summary>
    /// Set only in LoadAsync and ResetCollections; TotalStudents comes from the loaded row count
    /// while these four come from the separate summary-stats query, so the code does not force them
    /// to add up.
    /// </summary>
    private int _totalBoys;
    private int _totalGirls;
    private int _totalNew;
    private int _totalOld;

    /// <summary>Total number of students in the current academic year.</summary>
    public int TotalStudents
    {
        get => _totalStudents;
        // Raises no ratio notifications itself; the ratios refresh through the Boys/Girls/New/Old
        // setters, which LoadAsync runs after this one. With 40 students and 18 boys, BoysRatio is
        // 18 / 40 = 0.45.
        private set => SetField(ref _totalStudents, value);
    }

    /// <summary>Number of male students.</summary>
    public int TotalBoys
    {
        get => _totalBoys;
        private set
        {
            SetField(ref _totalBoys, value);
            // BoysRatio is computed with no backing field, so it has to be raised by hand whenever
            // its numerator changes.
            OnPropertyChanged(nameof(BoysRatio));
        }
    }

    /// <summary>Number of female students.</summary>
    public int TotalGirls
    {
        get => _totalGirls;
        private set
        {
            SetField(ref _totalGirls, value);
            OnPropertyChanged(nameof(GirlsRatio));
        }
    }

    /// <summary>Number of new students.</summary>
    public int TotalNew
    {
        get => _totalNew;
        private set
        {
            SetField(ref _totalNew, value);
            OnPropertyChanged(nameof(NewStudentsRatio));
        }
    }

    /// <summary>Number of returning/old students.</summary>
    public int TotalOld
    {
        get => _totalOld;
        private set
        {
            SetField(ref _totalOld, value);
            OnPropertyChanged(nameof(OldStudentsRatio));
        }
    }

    /// <summary>Boys as a fraction of total students (0.0–1.0).</summary>
    public double BoysRatio        => TotalStudents > 0 ? (double)TotalBoys       / TotalStudents : 0;
    /// <summary>Girls as a fraction of total students (0.0–1.0).</summary>
    public double GirlsRatio       => TotalStudents > 0 ? (double)TotalGirls      / TotalStudents : 0;
    /// <summary>New students as a fraction of total (0.0–1.0).</summary>
    public double NewStudentsRatio => TotalStudents > 0 ? (double)TotalNew        / TotalStudents : 0;
    /// <summary>Returning students as a fraction of total (0.0–1.0).</summary>
    public double OldStudentsRatio => TotalStudents > 0 ? (double)TotalOld        / TotalStudents : 0;

    // ──────────────────────────────────────────────── State Properties

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Also refreshes the empty-state flags, because ShowEmptyState reads _isBusy; this keeps
        // the empty overlay hidden while a load is running.
        private set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged(nameof(IsBusy)); RaiseEmptyState(); }
    }

    /// <summary>True when the list is empty and the page is idle. Binds to the empty-state overlay.</summary>
    public bool ShowEmptyState => !_isBusy && _filteredStudents.Count == 0;

    /// <summary>True when the database truly has no students (so "Register" CTA shows). False when search/filter yields nothing.</summary>
    public bool ShowEmptyAction => ShowEmptyState && _allStudents.Count == 0;

    /// <summary>True when the search/filter yielded nothing (so "Clear filters" CTA shows).</summary>
    public bool ShowClearFilters => ShowEmptyState && _allStudents.Count > 0;

    /// <summary>Empty-state headline, varied by whether search/filter is what's empty.</summary>
    public string EmptyTitle =>
        _allStudents.Count == 0
            ? _localization.Translate("Students_Empty_Title", "No students registered yet")
            : _localization.Translate("Students_Empty_NoMatch_Title", "No matching students");

    /// <summary>Empty-state supporting hint, varied by whether search/filter is what's empty.</summary>
    public string EmptyHint =>
        _allStudents.Count == 0
            ? _localization.Translate("Students_Empty_Subtitle", "Use the action buttons above to register new or returning students.")
            : _localization.Translate("Students_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.");

    /// <summary>
    /// The five empty-state properties read _isBusy, _filteredStudents and _allStudents, none of
    /// which raise change notifications, so this must run after any of them changes.
    /// </summary>
    private void RaiseEmptyState()
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowEmptyAction));
        OnPropertyChanged(nameof(ShowClearFilters));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
    }

    /// <summary>
    /// Shows load progress, load and dialog errors, and the ready text; the language handler resets
    /// it only while the page is idle.
    /// </summary>
    private string _statusMessage;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    // ──────────────────────────────────────────────── Search / Filter / Page

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        // A new search always jumps back to page 1 before the filter runs again, so a shorter
        // result set never leaves the pager past its end; the equality guard skips rebuilds when a
        // binding writes the same text.
        set { if (_searchText == value) return; _searchText = value; OnPropertyChanged(nameof(SearchText)); CurrentPage = 1; ApplyFilterAndPage(); }
    }

    /// <summary>
    /// Always one of the strings in _filterModes; "None" means no value filter is applied, even if
    /// a value is still selected.
    /// </summary>
    private string _activeFilterMode = "None";
    public string ActiveFilterMode
    {
        get => _activeFilterMode;
        // Refills the value list for the new mode but does not clear SelectedFilterValue;
        // CycleFilterMode clears it right after setting this.
        private set { SetField(ref _activeFilterMode, value); OnPropertyChanged(nameof(FilterModeLabel)); OnPropertyChanged(nameof(IsFilterActive)); RefreshActiveFilterValues(); }
    }

    /// <summary>
    /// Button caption for the current mode; both "None" and any unknown mode fall through to
    /// "Filter".
    /// </summary>
    public string FilterModeLabel => _activeFilterMode switch
    {
        "Class"  => "By Class",
        "Option" => "By Option",
        "Gender" => "By Gender",
        _        => "Filter",
    };

    public bool IsFilterActive => _activeFilterMode != "None";

    private string? _selectedFilterValue;
    public string? SelectedFilterValue
    {
        get => _selectedFilterValue;
        // A null or empty value turns the value filter off in ApplyFilterAndPage, so clearing the
        // picker shows all rows again.
        set { if (_selectedFilterValue == value) return; _selectedFilterValue = value; OnPropertyChanged(nameof(SelectedFilterValue)); CurrentPage = 1; ApplyFilterAndPage(); }
    }

    /// <summary>
    /// Distinct class and option names taken from the last load; they feed ActiveFilterValues when
    /// their mode is active.
    /// </summary>
    private readonly List<string> _classValues = [];
    private readonly List<string> _optionValues = [];
    /// <summary>
    /// Order of the cycle; CycleFilterMode wraps around, so after "Gender" it goes back to "None".
    /// </summary>
    private static readonly string[] _filterModes = ["None", "Class", "Option", "Gender"];

    /// <summary>
    /// Writes backing fields directly instead of using the setters, so the filter is applied only
    /// once at the end instead of once per setter; the notifications are then raised by hand.
    /// </summary>
    private void ClearFilters()
    {
        _searchText = string.Empty;
        _activeFilterMode = "None";
        _selectedFilterValue = null;
        ActiveFilterValues.Clear();
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(ActiveFilterMode));
        OnPropertyChanged(nameof(FilterModeLabel));
        OnPropertyChanged(nameof(IsFilterActive));
        OnPropertyChanged(nameof(SelectedFilterValue));
        CurrentPage = 1;
        ApplyFilterAndPage();
    }

    // ──────────────────────────────────────────────── Selection

    private StudentRowViewModel? _selectedStudent;
    public StudentRowViewModel? SelectedStudent
    {
        get => _selectedStudent;
        // Bound to the grid's current row; nothing in this page reads it, because the row commands
        // receive their row as a parameter.
        set => SetField(ref _selectedStudent, value);
    }

    // ──────────────────────────────────────────────── Collections + Pager

    public ObservableCollection<StudentRowViewModel> PagedStudents { get; }
    /// <summary>
    /// Choices for the value picker in the current filter mode; rebuilt by
    /// RefreshActiveFilterValues and emptied when filters are cleared or reset.
    /// </summary>
    public ObservableCollection<string>             ActiveFilterValues { get; } = [];

    public int PageSize => DefaultPageSize;

    private int _currentPage = 1;
    /// <summary>
    /// Changed only by GoToPage, by the reset to 1 on filter changes and by the clamp in
    /// ApplyFilterAndPage. Setting it does not refill PagedStudents, so callers must follow it with
    /// RefreshPagedSlice or ApplyFilterAndPage.
    /// </summary>
    public int CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (_currentPage == value) return;
            _currentPage = value;
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(PagerLabel));
        }
    }

    private int _totalPages = 1;
    public int TotalPages
    {
        get => _totalPages;
        private set
        {
            // Set only in ApplyFilterAndPage and ResetCollections, always to at least 1.
            SetField(ref _totalPages, value);
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(PagerLabel));
        }
    }

    /// <summary>
    /// Also used as the CanExecute predicates of the next and previous page commands.
    /// </summary>
    public bool CanGoNext     => CurrentPage < TotalPages;
    public bool CanGoPrevious => CurrentPage > 1;

    /// <summary>
    /// Built from a translated template on every read, so the language handler only needs to raise
    /// a change for it.
    /// </summary>
    public string PagerLabel => string.Format(
        _localization.Translate("Students_Pager_Format", "Page {0} of {1}"),
        CurrentPage,
        TotalPages);

    private int _studentCount;
    /// <summary>
    /// Count after search and filter, unlike TotalStudents, which counts every loaded row.
    /// </summary>
    public int StudentCount
    {
        get => _studentCount;
        private set => SetField(ref _studentCount, value);
    }

    // ──────────────────────────────────────────────── Chart

    private ISeries[] _chartSeries = [];

    /// <summary>
    /// The chart arrays are always replaced whole, never changed in place, so the SetField
    /// notification is what makes the chart redraw.
    /// </summary>
    public ISeries[] ChartSeries
    {
        get => _chartSeries;
        private set => SetField(ref _chartSeries, value);
    }

    private Axis[] _chartXAxes = [];
    public Axis[] ChartXAxes
    {
        get => _chartXAxes;
        private set => SetField(ref _chartXAxes, value);
    }

    private Axis[] _chartYAxes = [];
    public Axis[] ChartYAxes
    {
        get => _chartYAxes;
        private set => SetField(ref _chartYAxes, value);
    }

    /// <summary>
    /// Only LoadAsync and ResetCollections change _allStudents; _filteredStudents is rebuilt from
    /// it on every ApplyFilterAndPage, and PagedStudents holds one page of _filteredStudents.
    /// </summary>
    private readonly List<StudentRowViewModel> _allStudents      = [];
    private readonly List<StudentRowViewModel> _filteredStudents  = [];

    // ──────────────────────────────────────────────── Commands

    public ICommand RefreshCommand       { get; }
    /// <summary>
    /// Only RefreshCommand is asynchronous; the dialog commands block inside ShowDialog and start
    /// reloads in the background.
    /// </summary>
    public ICommand RegisterNewCommand       { get; }
    public ICommand EnrolStudentCommand      { get; }
    public ICommand ImportStudentsCommand    { get; }
    public ICommand EditStudentCommand       { get; }
    public ICommand ViewDetailsCommand       { get; }
    public ICommand GoToNextPageCommand      { get; }
    public ICommand GoToPreviousPageCommand  { get; }
    public ICommand CycleFilterModeCommand   { get; }
    public ICommand ClearFiltersCommand      { get; }

    // ──────────────────────────────────────────────── New-Form Helpers

    private void OpenStudentEnrolmentWizard()
    {
        // Any failure while resolving services, building the wizard or navigating afterwards ends
        // in StatusMessage instead of propagating to the command.
        try
        {
            var studentRepo  = _studentRepo;
            // These two repositories are not injected into the page, so they are resolved here;
            // Resolve throws if one is missing, and the catch below reports it.
            var paymentRepo  = Resolve<ISchoolFeeRepository>();
            var feeRepo      = Resolve<IFeeRepository>();
            var context      = _schoolContext;
            var vm           = new StudentEnrolmentWizardViewModel(
                studentRepo, _codeGenerator, _idGenerator, _classRepo,
                _subjectRegRepo, _examRegRepo, _enrollmentRepo,
                paymentRepo, feeRepo,
                context, _localization);

            var wizard = new StudentEnrolmentWizardWindow(vm)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            // Initialization waits for the window's Loaded event, so the wizard is already on
            // screen while its data loads.
            wizard.Loaded += async (_, _) => await vm.InitializeAsync();

            // The wizard's events set these locals while the modal dialog runs; they are only read
            // after ShowDialog returns.
            bool registered = false;
            vm.StudentEnrolled += (_, _) => registered = true;

            // Capture the collect-fees request raised by the wizard.
            StudentEnrolmentWizardViewModel.CollectFrom? collectFrom = null;
            // If the event fires more than once, only the last requested student is kept.
            vm.CollectFeesRequested += (_, who) => collectFrom = who;

            // Blocks until the wizard closes.
            wizard.ShowDialog();

            // Fire-and-forget reload; LoadAsync catches its own exceptions, so discarding the task
            // loses no error.
            if (registered)
                _ = LoadAsync();

            // After the wizard closes, navigate to the fee collection page
            // for the requested student (passed via StudentCode).
            if (collectFrom is not null)
            {
                // Navigation starts only after the dialog has closed; the student code is passed
                // as the target page's parameter.
                var nav = Resolve<INavigationService>();
                nav.NavigateTo("FinanceFeeCollection", collectFrom.StudentCode);
            }
        }
        catch (Exception ex)
        {
            // Uses the translated template with the exception text as argument {0}.
            StatusMessage = string.Format(_localization.Translate("StudentWizard_Error_Open", "Could not open the enrolment wizard: {0}"), ex.Message);
        }
    }

    /// <summary>
    /// Resolves a service from the application DI container. The wizard
    /// needs repositories (school fee / fee) that the page's constructor
    /// does not receive.
    /// </summary>
    private static T Resolve<T>() where T : class
        => App.Services.GetService(typeof(T)) as T
            ?? throw new InvalidOperationException(typeof(T).Name + " is not registered.");

    // ──────────────────────────────────────────────── Constructor

    public RegistrationStudentsPageViewModel(
        ILocalizationService localization,
        IClassTransferService classTransfer,
        IStudentRepository studentRepo,
        ISchoolContext schoolContext,
        IClassRepository classRepo,
        IIdGenerator idGenerator,
        IStudentCodeGenerator codeGenerator,
        IImageProcessor imageProcessor,
        IParentRepository parentRepo,
        IUserRepository userRepo,
        ISubjectRegistrationRepository subjectRegRepo,
        IExamRegistrationRepository examRegRepo,
        ICourseEnrollmentRepository enrollmentRepo,
        ISubjectTeacherRepository teacherRepo,
        ISubjectRepository subjectRepo,
        IServiceRegistrationRepository serviceRegRepo,
        IServiceEnrollmentRepository serviceEnrollmentRepo,
        IServiceRepository serviceRepo)
        : base(localization,
               "Submodule_Registration_Students_Title",
               "Submodule_Registration_Students_Subtitle",
               "AccountSchool",
               "registration.students")
    {
        // Every dependency is required; a missing one fails construction at once instead of
        // surfacing later inside a dialog.
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(classTransfer);
        ArgumentNullException.ThrowIfNull(studentRepo);
        ArgumentNullException.ThrowIfNull(schoolContext);
        ArgumentNullException.ThrowIfNull(classRepo);
        ArgumentNullException.ThrowIfNull(idGenerator);
        ArgumentNullException.ThrowIfNull(codeGenerator);
        ArgumentNullException.ThrowIfNull(imageProcessor);
        ArgumentNullException.ThrowIfNull(parentRepo);
        ArgumentNullException.ThrowIfNull(userRepo);
        ArgumentNullException.ThrowIfNull(subjectRegRepo);
        ArgumentNullException.ThrowIfNull(examRegRepo);
        ArgumentNullException.ThrowIfNull(enrollmentRepo);
        ArgumentNullException.ThrowIfNull(teacherRepo);
        ArgumentNullException.ThrowIfNull(subjectRepo);
        ArgumentNullException.ThrowIfNull(serviceRegRepo);
        ArgumentNullException.ThrowIfNull(serviceEnrollmentRepo);
        ArgumentNullException.ThrowIfNull(serviceRepo);

        _localization    = localization;
        _classTransfer   = classTransfer;
        _studentRepo     = studentRepo;
        _schoolContext   = schoolContext;
        _classRepo       = classRepo;
        _idGenerator     = idGenerator;
        _codeGenerator   = codeGenerator;
        _imageProcessor  = imageProcessor;
        _parentRepo      = parentRepo;
        _userRepo        = userRepo;
        _subjectRegRepo  = subjectRegRepo;
        _examRegRepo     = examRegRepo;
        _enrollmentRepo  = enrollmentRepo;
        _teacherRepo     = teacherRepo;
        _subjectRepo     = subjectRepo;
        _serviceRegRepo  = serviceRegRepo;
        _serviceEnrollmentRepo = serviceEnrollmentRepo;
        _serviceRepo     = serviceRepo;
        // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread, which is why
        // the constructor thread matters.
        _dispatcher      = Dispatcher.CurrentDispatcher;

        PagedStudents = new ObservableCollection<StudentRowViewModel>();

        // Edit and details take the grid row as the command parameter; a null parameter reaches
        // OpenStudentForm as null, which opens an empty form for a new student.
        RefreshCommand        = new AsyncRelayCommand(_ => LoadAsync());
        RegisterNewCommand        = new RelayCommand(_ => OpenStudentRegistrationForm());
        EnrolStudentCommand       = new RelayCommand(_ => OpenStudentEnrolmentWizard());
        ImportStudentsCommand     = new RelayCommand(_ => OpenImportStudentsForm());
        EditStudentCommand        = new RelayCommand(row => OpenStudentForm((StudentRowViewModel)row));
        ViewDetailsCommand        = new RelayCommand(row => OpenStudentDetails((StudentRowViewModel)row));
        // The CanExecute predicates match the range check in GoToPage, so the buttons disable at
        // the first and last page.
        GoToNextPageCommand       = new RelayCommand(_ => GoToPage(CurrentPage + 1), _ => CanGoNext);
        GoToPreviousPageCommand   = new RelayCommand(_ => GoToPage(CurrentPage - 1), _ => CanGoPrevious);
        CycleFilterModeCommand    = new RelayCommand(_ => CycleFilterMode());
        ClearFiltersCommand       = new RelayCommand(_ => ClearFilters());

        StatusMessage = _localization.Translate("Students_Status_Ready", "Ready.");

        // On a language change, refreshes the text that is translated on read; chart labels and
        // filter captions are left as they are.
        _localization.LanguageChanged += (_, _) =>
        {
            // Pager label depends on Translate(), so notify it when language flips.
            OnPropertyChanged(nameof(PagerLabel));
            RaiseEmptyState();

            if (!IsBusy)
                StatusMessage = _localization.Translate("Students_Status_Ready", "Ready.");
        };
    }

    // ──────────────────────────────────────────────── INavigable

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // Ignores the parameter and reloads on every visit, so changes made elsewhere show up on
        // return.
        await LoadAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        // Only cancels; IsBusy is reset by the finally block of the running load.
        _loadCts?.Cancel();
        return Task.CompletedTask;
    }

    // ──────────────────────────────────────────────── Data Loading

    private async Task LoadAsync()
    {
        // A load requested while another uncancelled one is running is dropped, not queued, which
        // also absorbs repeated reload events from the dialogs.
        if (IsBusy && _loadCts is { IsCancellationRequested: false }) return;

        // Cancels any older token still held, then gives this run a fresh one.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        IsBusy        = true;
        StatusMessage = _localization.Translate("Students_Status_Loading", "Loading students...");

        try
        {
            // Without a current academic year there is nothing to query, so the page is emptied
            // and the return still runs the finally block that clears IsBusy.
            if (!_schoolContext.IsInitialized)
            {
                StatusMessage = _localization.Translate("Students_Status_NoAcademicYear", "No current academic year is configured.");
                ResetCollections();
                return;
            }

            // Called before any StudentRowViewModel is constructed below.
            StudentRowViewModel.EnsurePhotoFolderExists();

            var schoolId       = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;

            // All three queries start before any await, so they run concurrently and the wait is
            // as long as the slowest one.
            var studentsTask = _studentRepo.GetRegisteredStudentsWithClassAsync(schoolId, academicYearId);
            var statsTask    = _studentRepo.GetStudentSummaryStatsAsync(schoolId, academicYearId);
            var chartTask    = _studentRepo.GetStudentCountsPerClassAsync(schoolId, academicYearId);

            await Task.WhenAll(studentsTask, statsTask, chartTask);
            // Results are thrown away if the page was left while the queries ran; this throw lands
            // in the quiet catch below.
            ct.ThrowIfCancellationRequested();

            // Reading Result cannot block here because Task.WhenAll has already completed.
            var students = studentsTask.Result.ToList();
            var stats    = statsTask.Result;
            var chartData = chartTask.Result.ToList();

            // ObservableCollection touches must run on the UI thread.
            await _dispatcher.InvokeAsync(() =>
            {
                // The full list is replaced in one dispatcher call, so bindings never see a
                // half-filled mix of old and new rows.
                _allStudents.Clear();
                foreach (var dto in students) _allStudents.Add(new StudentRowViewModel(dto));

                // TotalStudents is set first, so the ratio notifications raised by the next four
                // setters already divide by the new total.
                TotalStudents = _allStudents.Count;
                TotalBoys     = stats.Boys;
                TotalGirls    = stats.Girls;
                TotalNew      = stats.NewStudents;
                TotalOld      = stats.OldStudents;

                // Order matters: filter choices are rebuilt from the new rows before filtering,
                // and a still-selected value from before the load keeps filtering the new rows.
                RebuildFilterLists();
                BuildChart(chartData);
                ApplyFilterAndPage();

                StatusMessage = _localization.Translate("Students_Status_Ready", "Ready.");
            });
        }
        catch (OperationCanceledException) { /* navigated away — quiet exit */ }
        catch (Exception ex)
        {
            // A failure in the queries leaves the previous rows, stats and chart on screen.
            StatusMessage = "Failed to load students: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation, error and the early return alike; only the latest
            // load clears the flag, so the page never stays busy.
            if (_loadCts?.Token == ct) IsBusy = false;
        }
    }

    // ──────────────────────────────────────────────── Filter & Pagination

    private void ApplyFilterAndPage()
    {
        // Rebuilds the whole result: search, then the value filter, then a sort by name, then page
        // count, clamping and the visible slice.
        _filteredStudents.Clear();

        IEnumerable<StudentRowViewModel> filtered = _allStudents;

        // The search is trimmed and matched as a case-insensitive substring of name, code or
        // class; "  ann " becomes "ann" and matches "Joanna".
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var q = _searchText.Trim();
            filtered = filtered.Where(r =>
                r.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)    ||
                r.StudentCode.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.ClassName.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        // Class and Option compare exactly; Gender ignores case, so "male" matches "Male" but not
        // "female", because Equals compares the whole string.
        if (!string.IsNullOrEmpty(_selectedFilterValue))
            filtered = _activeFilterMode switch
            {
                "Class"  => filtered.Where(r => r.ClassName == _selectedFilterValue),
                "Option" => filtered.Where(r => r.OptionName == _selectedFilterValue),
                "Gender" => filtered.Where(r => r.Gender.Equals(_selectedFilterValue, StringComparison.OrdinalIgnoreCase)),
                _        => filtered,
            };

        // The sort uses the current culture and ignores case.
        _filteredStudents.AddRange(filtered.OrderBy(r => r.FullName, StringComparer.CurrentCultureIgnoreCase));

        StudentCount = _filteredStudents.Count;
        RaiseEmptyState();

        // Page count rounds up with a floor of 1: 45 rows with PageSize 20 gives Ceiling(2.25) =
        // 3, and 0 rows gives 1, so the pager never reads "Page 1 of 0".
        var total = Math.Max(1, (int)Math.Ceiling((double)_filteredStudents.Count / PageSize));
        TotalPages = total;

        // Clamps the page after the result shrinks; being on page 3 when only 25 rows remain moves
        // to page 2.
        if (CurrentPage > total)  CurrentPage = total;
        if (CurrentPage < 1)      CurrentPage = 1;

        RefreshPagedSlice();
    }

    /// <summary>
    /// Replaces the visible page from _filteredStudents. Page 3 with PageSize 20 starts at index 40
    /// and takes up to 20 rows, so with 45 rows it shows 40 to 44.
    /// </summary>
    private void RefreshPagedSlice()
    {
        PagedStudents.Clear();
        var start = (CurrentPage - 1) * PageSize;
        foreach (var row in _filteredStudents.Skip(start).Take(PageSize))
            PagedStudents.Add(row);

        // Raised here as well so the label updates even when neither CurrentPage nor TotalPages
        // changed value.
        OnPropertyChanged(nameof(PagerLabel));
    }

    private void GoToPage(int page)
    {
        // Out-of-range requests are ignored, so a stale button press cannot move past the last
        // page.
        if (page < 1 || page > TotalPages) return;
        CurrentPage = page;
        RefreshPagedSlice();
    }

    /// <summary>
    /// Sorted with the default string order; RefreshActiveFilterValues then shows the new lists if
    /// Class or Option mode is active.
    /// </summary>
    private void RebuildFilterLists()
    {
        _classValues.Clear();
        foreach (var v in _allStudents.Select(s => s.ClassName).Distinct().OrderBy(x => x))
            _classValues.Add(v);

        _optionValues.Clear();
        foreach (var v in _allStudents.Select(s => s.OptionName).Distinct().OrderBy(x => x))
            _optionValues.Add(v);

        RefreshActiveFilterValues();
    }

    /// <summary>
    /// Gender offers two fixed lower-case values, which ApplyFilterAndPage matches without regard
    /// to case; "None" leaves the list empty.
    /// </summary>
    private void RefreshActiveFilterValues()
    {
        ActiveFilterValues.Clear();
        switch (_activeFilterMode)
        {
            case "Class":
                foreach (var v in _classValues)  ActiveFilterValues.Add(v); break;
            case "Option":
                foreach (var v in _optionValues) ActiveFilterValues.Add(v); break;
            case "Gender":
                ActiveFilterValues.Add("male");
                ActiveFilterValues.Add("female");
                break;
        }
    }

    /// <summary>
    /// Advances one step with wraparound: "None" at index 0 goes to "Class", and "Gender" at 3
    /// gives (3 + 1) % 4 = 0, back to "None". An unrecognized mode gives IndexOf -1 and also lands
    /// on "None".
    /// </summary>
    private void CycleFilterMode()
    {
        var idx = Array.IndexOf(_filterModes, _activeFilterMode);
        ActiveFilterMode    = _filterModes[(idx + 1) % _filterModes.Length];
        // Set through the field after the mode change, so the old value is dropped without a
        // separate filter pass; the notification and one pass follow.
        _selectedFilterValue = null;

        OnPropertyChanged(nameof(SelectedFilterValue));
        CurrentPage = 1;
        ApplyFilterAndPage();
    }

    // ──────────────────────────────────────────────── Chart Builder

    private void BuildChart(List<ClassStudentCountDto> data)
    {
        // With no classes, all three arrays are emptied so no stale chart stays visible.
        if (data.Count == 0)
        {
            ChartSeries = [];
            ChartXAxes  = [];
            ChartYAxes  = [];
            return;
        }

        // counts and labels are built from the same list in the same order, so each bar lines up
        // with its class code.
        var counts = data.Select(d => (double)d.StudentCount).ToArray();
        var labels = data.Select(d => d.ClassCode).ToArray();

        ChartSeries =
        [
            new ColumnSeries<double>
            {
                // The series name is translated once, when the chart is built.
                Name           = _localization.Translate("Students_Chart_SeriesLabel", "Students"),
                Values         = counts,
                Fill           = new SolidColorPaint(SKColor.Parse("#2196F3")),
                Stroke         = null,
                MaxBarWidth    = 40,
                DataLabelsPaint    = new SolidColorPaint(SKColors.White),
                DataLabelsSize     = 11,
                DataLabelsPosition = DataLabelsPosition.Right,
            }
        ];

        ChartXAxes =
        [
            new Axis
            {
                // Class codes are the bar labels, tilted so longer codes do not overlap.
                Labels            = labels,
                LabelsRotation    = -30,
                TextSize          = 11,
                LabelsPaint       = new SolidColorPaint(SKColor.Parse("#666666")),
                SeparatorsPaint   = new SolidColorPaint(SKColors.Transparent),
            }
        ];

        ChartYAxes =
        [
            new Axis
            {
                // The axis starts at zero with whole-number steps, matching the integer student
                // counts.
                MinLimit        = 0,
                MinStep         = 1,
                TextSize        = 11,
                LabelsPaint     = new SolidColorPaint(SKColor.Parse("#666666")),
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#1A000000")),
            }
        ];
    }

    // ──────────────────────────────────────────────── Helpers

    private void ResetCollections()
    {
        // Brings the page back to its initial empty state: no rows, zero stats, one page, no
        // filter and no chart.
        _allStudents.Clear();
        _filteredStudents.Clear();
        PagedStudents.Clear();

        // The chained assignment runs each setter with 0, so each ratio notification fires, and
        // each ratio returns 0 because the total is 0.
        TotalStudents = TotalBoys = TotalGirls = TotalNew = TotalOld = 0;
        StudentCount  = 0;
        TotalPages    = 1;
        CurrentPage   = 1;

        // Filter state is reset through its fields, with notifications raised by hand, so that no
        // filter pass runs on the emptied lists.
        RaiseEmptyState();
        _activeFilterMode    = "None";
        _selectedFilterValue = null;
        ActiveFilterValues.Clear();
        OnPropertyChanged(nameof(ActiveFilterMode));
        OnPropertyChanged(nameof(FilterModeLabel));
        OnPropertyChanged(nameof(IsFilterActive));
        OnPropertyChanged(nameof(SelectedFilterValue));

        ChartSeries = [];
        ChartXAxes  = [];
        ChartYAxes  = [];
    }

    /// <summary>
    /// A null row does nothing; otherwise the row is copied into a new DTO for the details dialog.
    /// </summary>
    private void OpenStudentDetails(StudentRowViewModel? row)
    {
        if (row == null) return;

        var dto = new StudentWithClassDto
        {
            StudentId         = row.StudentId,
            RegistrationId    = row.RegistrationId,
            StudentCode       = row.StudentCode,
            FirstName         = row.FirstName,
            LastName          = row.LastName,
            Gender            = row.Gender,
            DateOfBirth       = row.DateOfBirth,
            PlaceOfBirth      = row.PlaceOfBirth,
            Address           = row.Address,
            GovUniqueIdentifier = row.GovUniqueIdentifier,
            ImageUrl          = row.ImageUrl,
            ClassName         = row.ClassName,
            ClassCode         = row.ClassCode,
            OptionName        = row.OptionName,
            ClassId           = row.ClassId,
            OptionId          = row.OptionId,
        };

        // IUserSessionService comes from GetRequiredService, which throws if it is not registered.
        var dialogVm = new StudentDetailsViewModel(
            dto, _parentRepo, _userRepo, _schoolContext, _localization,
            _subjectRegRepo, _examRegRepo, _enrollmentRepo, _teacherRepo, _subjectRepo, _serviceRegRepo, _serviceEnrollmentRepo, _serviceRepo,
            App.Services.GetRequiredService<IUserSessionService>());

        var window = new StudentDetailsWindow(dialogVm)
        {
            Owner = Application.Current?.MainWindow
        };
        // Nothing is reloaded after the details dialog closes.
        window.ShowDialog();
    }

    // ──────────────────────────────────────────────── Register New Helper

    private void OpenStudentRegistrationForm()
    {
        // The null DTO opens the form for a new student, and the old-students view model is shown
        // in the same dialog.
        var formVm = new StudentFormViewModel(
            _studentRepo, _classRepo, _schoolContext, _idGenerator, _codeGenerator, _imageProcessor, _localization, _classTransfer, null);

        var registerOldStudentsVm = new RegisterOldStudentsViewModel(
            _studentRepo, _classRepo, _schoolContext, _localization, _classTransfer);

        // Each save or delete starts a reload while the dialog is still open; LoadAsync's busy
        // check drops a request that arrives while one is already running.
        formVm.StudentSaved   += (_, _) => _ = LoadAsync();
        formVm.StudentDeleted += (_, _) => _ = LoadAsync();
        registerOldStudentsVm.StudentsChanged += (_, _) => _ = LoadAsync();

        // One window hosts both the new-student form and the returning-students view.
        var dialogVm = new StudentRegistrationViewModel(formVm, registerOldStudentsVm);

        var window = new StudentRegistrationWindow(dialogVm)
        {
            Owner = Application.Current?.MainWindow
        };
        window.ShowDialog();
    }

    private void OpenImportStudentsForm()
    {
        try
        {
            // Resolved at open time; a missing registration throws and is reported through the
            // catch below.
            var importService = App.Services.GetService(typeof(IStudentImportService)) as IStudentImportService
                ?? throw new InvalidOperationException("IStudentImportService is not registered.");

            var themePersistence = App.Services.GetService(typeof(IThemePersistenceService)) as IThemePersistenceService
                ?? throw new InvalidOperationException("IThemePersistenceService is not registered.");

            var vm = new ImportStudentsViewModel(importService, _schoolContext, _localization, themePersistence);
            // Set by the dialog's event and read after it closes, so the page reloads at most once
            // per import session.
            bool importedAnything = false;
            vm.StudentsImported += (_, _) => importedAnything = true;

            var window = new ImportStudentsWindow(vm)
            {
                Owner = Application.Current?.MainWindow
            };
            window.ShowDialog();

            // Fire-and-forget reload, run only if the import reported changes.
            if (importedAnything)
                _ = LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = string.Format(_localization.Translate("StudentImport_Error_OpenFailed", "Could not open Import Students: {0}"), ex.Message);
        }
    }

    /// <summary>
    /// Copies the row into a DTO for editing; a null row leaves the DTO null, which opens the form
    /// for a new student.
    /// </summary>
    private void OpenStudentForm(StudentRowViewModel? row)
    {
        StudentWithClassDto? dto = null;
        if (row != null)
        {
            dto = new StudentWithClassDto
            {
                StudentId         = row.StudentId,
                RegistrationId    = row.RegistrationId,
                StudentCode       = row.StudentCode,
                FirstName         = row.FirstName,
                LastName          = row.LastName,
                Gender            = row.Gender,
                DateOfBirth       = row.DateOfBirth,
                PlaceOfBirth      = row.PlaceOfBirth,
                Address           = row.Address,
                GovUniqueIdentifier = row.GovUniqueIdentifier,
                ImageUrl          = row.ImageUrl,
                ClassName         = row.ClassName,
                ClassCode         = row.ClassCode,
                OptionName        = row.OptionName,
                ClassId           = row.ClassId,
                OptionId          = row.OptionId,
            };
        }

        var formVm = new StudentFormViewModel(
            _studentRepo,
            _classRepo,
            _schoolContext,
            _idGenerator,
            _codeGenerator,
            _imageProcessor,
            _localization,
            _classTransfer,
            dto);

        // A save or delete starts a background reload, so the grid reflects the change once the
        // form closes.
        formVm.StudentSaved   += (_, _) => _ = LoadAsync();
        formVm.StudentDeleted += (_, _) => _ = LoadAsync();

        var window = new StudentFormWindow(formVm)
        {
            Owner = Application.Current?.MainWindow
        };
        // Blocks until the form closes; the reload is started by the events above, not here.
        window.ShowDialog();
    }
}
