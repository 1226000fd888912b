/*
 * Backs the course-enrolment page. On navigation it loads every class with its enrolment
 * statistics for the current school and academic year in one repository call and keeps that
 * unfiltered list. Whenever the search text, option filter or page changes, it derives a filtered
 * list and a twelve-row page from that list. After each load, a separate best-effort scan asks the
 * quick-enrol service for a gap count. Commands select a card, page through rows, reload, clear
 * the search, or open modal enrolment and quick-enrol windows, and a change event from either
 * window triggers a fresh load.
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
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

/// <summary>
/// Course-Enrollment workspace. List of classes for the current
/// <c>(SchoolConfig, SchoolYear)</c>; click a row to manage that class's
/// course enrolments. Each card now shows per-class student / subject /
/// teacher staffing metrics drawn from a single batched query
/// (<see cref="IClassRepository.GetClassesWithEnrollmentStatsAsync"/>).
/// </summary>
public class AcademicsCourseEnrollmentPageViewModel
    : PlaceholderSubmoduleViewModel, INavigable
{
    // Paging constants ────────────────────────────────────────────────────
    private const int PageSize = 12;

    // Dependencies ────────────────────────────────────────────────────────
    private readonly IClassRepository _classRepo;
    /// <summary>
    /// These repositories are not used for the class list. They are only handed to the enrolment
    /// details window.
    /// </summary>
    private readonly IStudentRepository _studentRepo;
    private readonly ICourseEnrollmentRepository _enrollmentRepo;
    private readonly ISubjectRegistrationRepository _subjectRegRepo;
    private readonly ISubjectTeacherRepository _teacherRepo;
    private readonly IExamRegistrationRepository _examRegRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Captured in the constructor, so the view model must be created on the UI thread for the list
    /// updates in LoadAsync to run there.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    // Lifecycle state ─────────────────────────────────────────────────────
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// Master data source kept unfiltered. The plain List is filtered +
    /// paginated into <see cref="PagedRows"/> on the way out.
    /// </summary>
    private readonly List<ClassEnrollmentRowViewModel> _allRows = new();

    /// <summary>Post-filter list, prior to pagination.</summary>
    private readonly List<ClassEnrollmentRowViewModel> _filteredRows = new();

    // ── Visible collections ─────────────────────────────────────────────

    /// <summary>
    /// Page-sliced rows actually rendered in the ItemsControl grid.
    /// Capped at <see cref="PageSize"/>.
    /// </summary>
    public ObservableCollection<ClassEnrollmentRowViewModel> PagedRows { get; } = new();

    /// <summary>
    /// Distinct option names of the loaded classes.
    /// Feeds the filter <c>ComboBox</c>.
    /// </summary>
    public ObservableCollection<string> FilterOptions { get; } = new();

    // ── Selection ──────────────────────────────────────────────────────
    private ClassEnrollmentRowViewModel? _selectedClass;

    /// <summary>
    /// The card the user is currently inspecting.
    /// </summary>
    public ClassEnrollmentRowViewModel? SelectedClass
    {
        get => _selectedClass;
        set
        {
            // The card-metric and HasSelectedClass notices follow every assignment, because those
            // properties read the selected class directly.
            SetField(ref _selectedClass, value);
            OnPropertyChanged(nameof(CardEnrollments));
            OnPropertyChanged(nameof(CardStudents));
            OnPropertyChanged(nameof(CardSubjects));
            OnPropertyChanged(nameof(CardTeachers));
            OnPropertyChanged(nameof(HasSelectedClass));
        }
    }

    // Forward-porting per-class metric properties keep XAML data-binding
    // lean — bindings can target these without reaching into SelectedClass.
    public int    CardEnrollments => _selectedClass?.EnrollmentCount  ?? 0;
    public int    CardStudents    => _selectedClass?.StudentCount     ?? 0;
    public int    CardSubjects    => _selectedClass?.SubjectCount     ?? 0;
    public int    CardTeachers    => _selectedClass?.TeacherCount     ?? 0;
    public bool   HasSelectedClass => _selectedClass is not null;

    // ── Filter combobox ────────────────────────────────────────────────
    private string? _selectedFilterOption;
    /// <summary>
    /// Currently-selected option filter. <c>null</c> means the
    /// combobox is on its placeholder ("All") item.
    /// </summary>
    public string? SelectedFilterOption
    {
        get => _selectedFilterOption;
        // Every change refilters and clamps the page. The current page number is kept rather than
        // reset to 1.
        set { SetField(ref _selectedFilterOption, value); ApplyFilterAndPage(); }
    }

    /// <summary>
    /// Search text. Filters rows by class name or code as the user types
    /// and rebuilds the slice.
    /// </summary>
    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        // Each keystroke refilters the whole loaded list and clamps the page the same way as the
        // option filter does.
        set { SetField(ref _searchText, value); ApplyFilterAndPage(); }
    }

    // ── Pagination ─────────────────────────────────────────────────────
    private int _currentPage = 1;
    public  int CurrentPage
    {
        get => _currentPage;
        // PagerLabel reads CurrentPage, so it is re-raised here. The CanGoNext and CanGoPrevious
        // notices come later from RefreshPagedSlice.
        private set { SetField(ref _currentPage, value); OnPropertyChanged(nameof(PagerLabel)); }
    }

    private int _totalPages = 1;
    public  int TotalPages
    {
        get => _totalPages;
        private set { SetField(ref _totalPages, value); OnPropertyChanged(nameof(PagerLabel)); }
    }

    private int _rowCount;
    public  int RowCount { get => _rowCount; private set => SetField(ref _rowCount, value); }

    /// <summary>
    /// These are evaluated by the paging commands and the bindings. Their change notices are raised
    /// by RefreshPagedSlice.
    /// </summary>
    public bool CanGoNext     => CurrentPage < TotalPages;
    public bool CanGoPrevious => CurrentPage > 1;

    /// <summary>
    /// RowCount is the filtered count, not the loaded count. For example, 30 matching classes on
    /// the second page read "Page 2 of 3 (30 classes)" with the fallback format.
    /// </summary>
    public string PagerLabel => string.Format(
        _localization.Translate("CourseEnrollment_Pager_Format", "Page {0} of {1} ({2} classes)"),
        CurrentPage, TotalPages, RowCount);

    // ── Loading / empty state ──────────────────────────────────────────
    private bool _isBusy;
    public  bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The empty-state properties depend on IsBusy, so they are re-raised only when the
            // flag actually flips.
            if (!SetFieldChanged(ref _isBusy, value)) return;
            RaiseEmptyState();
        }
    }

    /// <summary>
    /// No empty state shows while loading. The action appears only when nothing was loaded, and
    /// clear-filters appears when rows exist but none match.
    /// </summary>
    public bool ShowEmptyState  => !IsBusy && _filteredRows.Count == 0;
    public bool ShowEmptyAction => ShowEmptyState && _allRows.Count == 0;
    public bool ShowClearFilters => ShowEmptyState && _allRows.Count > 0;
    public string EmptyTitle => _allRows.Count == 0
        ? _localization.Translate("CourseEnrollment_Empty_Title", "No classes to enrol yet")
        : _localization.Translate("CourseEnrollment_Empty_NoMatch_Title", "No matching classes");
    public string EmptyHint => _allRows.Count == 0
        ? _localization.Translate("CourseEnrollment_Empty_Subtitle", "Classes appear here once they have been created.")
        : _localization.Translate("CourseEnrollment_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.");
    private void RaiseEmptyState()
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowEmptyAction));
        OnPropertyChanged(nameof(ShowClearFilters));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
    }

    // ── Gaps (quick-enrol hub) ─────────────────────────────────────────
    private int _gapCount;
    /// <summary>Number of entries needing attention found by the last
    /// quick-enrol scan. <c>0</c> until the async gap scan completes.</summary>
    public int GapCount
    {
        get => _gapCount;
        private set
        {
            // HasGapsToFill and GapCountLabel derive from the count, so they are re-raised only on
            // a real change.
            if (!SetFieldChanged(ref _gapCount, value)) return;
            OnPropertyChanged(nameof(HasGapsToFill));
            OnPropertyChanged(nameof(GapCountLabel));
        }
    }

    /// <summary>True when the scan found at least one gap.</summary>
    public bool   HasGapsToFill => _gapCount > 0;
    public string GapCountLabel => _gapCount.ToString("N0");

    // ── User-facing status ─────────────────────────────────────────────
    private string _statusMessage = string.Empty;
    public  string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    // ── Commands ───────────────────────────────────────────────────────
    /// <summary>
    /// Selects the supplied class card.
    /// </summary>
    public ICommand SelectClassCommand   { get; }
    /// <summary>
    /// Opens the enrolment details window for the supplied class.
    /// </summary>
    public ICommand EnrollStudentsCommand { get; }
    /// <summary>Opens the enrolment details window without a preselected class.</summary>
    public ICommand ManageEnrollmentsCommand { get; }
    /// <summary>Opens the Quick Enrol wizard.</summary>
    public ICommand QuickEnrolCommand { get; }
    /// <summary>Advances to the next page of rows.</summary>
    public ICommand GoToNextPageCommand     { get; }
    /// <summary>Steps back to the previous page of rows.</summary>
    public ICommand GoToPreviousPageCommand { get; }
    /// <summary>Reloads the rows from the repository.</summary>
    public ICommand RefreshCommand          { get; }
    /// <summary>Resets the search text.</summary>
    public ICommand ClearFiltersCommand     { get; }

    /// <summary>
    /// Every dependency is required, and a null argument throws here.
    /// </summary>
    public AcademicsCourseEnrollmentPageViewModel(
        ILocalizationService localization,
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        IStudentRepository studentRepo,
        ICourseEnrollmentRepository enrollmentRepo,
        ISubjectRegistrationRepository subjectRegRepo,
        ISubjectTeacherRepository teacherRepo,
        IExamRegistrationRepository examRegRepo)
        : base(localization,
               titleKey: "Submodule_Academics_CourseEnrollment_Title",
               subtitleKey: "Submodule_Academics_CourseEnrollment_Subtitle",
               iconKind: "AccountMultiplePlus",
               helpAnchor: "academics.enrollment")
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _classRepo    = classRepo    ?? throw new ArgumentNullException(nameof(classRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _studentRepo   = studentRepo   ?? throw new ArgumentNullException(nameof(studentRepo));
        _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
        _subjectRegRepo = subjectRegRepo ?? throw new ArgumentNullException(nameof(subjectRegRepo));
        _teacherRepo    = teacherRepo    ?? throw new ArgumentNullException(nameof(teacherRepo));
        _examRegRepo    = examRegRepo    ?? throw new ArgumentNullException(nameof(examRegRepo));
        _dispatcher    = Dispatcher.CurrentDispatcher;

        // Command wiring ────────────────────────────────────────────────
        SelectClassCommand       = new RelayCommand(p => SelectedClass = p as ClassEnrollmentRowViewModel);
        EnrollStudentsCommand    = new RelayCommand(p => OpenEnrollmentWindow(p as ClassEnrollmentRowViewModel));
        ManageEnrollmentsCommand = new RelayCommand(_ => OpenEnrollmentWindow(null));
        QuickEnrolCommand        = new RelayCommand(_ => OpenQuickEnrolWindow());
        // Paging moves the page and rebuilds the slice without refiltering. The can-execute guards
        // keep the page within 1 to TotalPages.
        GoToNextPageCommand      = new RelayCommand(_ => { CurrentPage++; RefreshPagedSlice(); },
                                                   _ => CanGoNext);
        GoToPreviousPageCommand  = new RelayCommand(_ => { CurrentPage--; RefreshPagedSlice(); },
                                                   _ => CanGoPrevious);
        RefreshCommand           = new AsyncRelayCommand(_ => LoadAsync());
        ClearFiltersCommand      = new RelayCommand(_ => ClearFilters());

        // On a language change the pager text is rebuilt. The status is reset to "Ready" only when
        // no load is running, so a Loading message is not replaced mid-load.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PagerLabel));
            if (!IsBusy) StatusMessage = _localization.Translate("CourseEnrollment_Status_Ready", "Ready.");
        };
    }

    // ── INavigable ─────────────────────────────────────────────────────
    public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();
    public Task OnNavigatedFromAsync()
    {
        // Leaving the page cancels any load in flight, and LoadAsync then ignores the resulting
        // cancellation.
        _loadCts?.Cancel();
        return Task.CompletedTask;
    }

    // ── Core loading path ──────────────────────────────────────────────
    private async Task LoadAsync()
    {
        // A load requested while another is running is dropped, not queued, unless the running
        // load was cancelled. This includes reload requests coming from the child windows.
        if (IsBusy && _loadCts is { IsCancellationRequested: false }) return;
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        IsBusy = true;
        StatusMessage = _localization.Translate("CourseEnrollment_Status_Loading", "Loading classes...");

        try
        {
            // Without an initialised school context the page is emptied. The empty-state notices
            // for that come from IsBusy dropping in finally.
            if (!_schoolContext.IsInitialized)
            {
                StatusMessage = _localization.Translate("CourseEnrollment_Status_Ready", "Ready.");
                ResetCollections();
                return; // finally — no gap scan without an active school/year scope.
            }

            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId   = _schoolContext.CurrentAcademicYearId;

            // Single batched query instead of one round-trip per class.
            var stats = await _classRepo.GetClassesWithEnrollmentStatsAsync(schoolId, yearId);
            // The token is checked only once, right after the query. A cancellation arriving later
            // does not stop the new rows from being applied.
            ct.ThrowIfCancellationRequested();

            // Each DTO is wrapped once. The option list built next skips empty names, so classes
            // without an option can only be seen through the "All" placeholder.
            var rows = stats
                .Select(d => new ClassEnrollmentRowViewModel(d))
                .ToList();

            // Build the distinct option filter list.
            var options = rows
                .Select(r => r.OptionName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            // The rows, filter options and selection are swapped inside one dispatcher call on the
            // UI thread, so bindings observe them change together.
            await _dispatcher.InvokeAsync(() =>
            {
                _allRows.Clear();
                _allRows.AddRange(rows);

                FilterOptions.Clear();
                foreach (var n in options) FilterOptions.Add(n);

                SelectedClass = null;
                // The backing field is reset directly, so the setter's refilter is skipped and
                // ApplyFilterAndPage runs once. The search text is left as it was.
                _selectedFilterOption = null;
                OnPropertyChanged(nameof(SelectedFilterOption));
                ApplyFilterAndPage();

                StatusMessage = _localization.Translate("CourseEnrollment_Status_Ready", "Ready.");
            });
        }
        catch (OperationCanceledException) { /* superseded — ignored */ }
        catch (Exception ex)
        {
            // The raw exception message is shown. Earlier rows stay on screen because nothing was
            // cleared before the failure.
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            // Both the cancelled and the failed paths fall through to the gap scan below. Only the
            // early return for an uninitialised context skips it.
            if (_loadCts?.Token == ct) IsBusy = false;
        }

        // Gap scan is best-effort context, not a blocker for the class list —
        // run it after IsBusy drops so the list renders first.
        await ScanGapsAsync();
    }

    /// <summary>
    /// SelectedClass and the selected option are left untouched.
    /// </summary>
    private void ResetCollections()
    {
        _allRows.Clear();
        _filteredRows.Clear();
        PagedRows.Clear();
        FilterOptions.Clear();
    }

    private void ClearFilters()
    {
        // Only the search text is cleared, and any selected option filter stays applied.
        _searchText = string.Empty;
        OnPropertyChanged(nameof(SearchText));
        ApplyFilterAndPage();
    }

    /// <summary>
    /// Re-applies search + option-filter predicates, keeps the current page
    /// within range, and rebuilds the on-screen slice. Called whenever any
    /// filter input changes — including via <see cref="LoadAsync"/> on a reload.
    /// </summary>
    private void ApplyFilterAndPage()
    {
        _filteredRows.Clear();

        IEnumerable<ClassEnrollmentRowViewModel> q = _allRows;

        // The trimmed term is matched as a case-insensitive substring of either the name or the
        // code. Whitespace-only text applies no search filter at all.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var term = _searchText.Trim();
            q = q.Where(r =>
                r.ClassName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.ClassCode.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        // The option match is exact and case-sensitive.
        if (!string.IsNullOrEmpty(_selectedFilterOption))
            q = q.Where(r => r.OptionName == _selectedFilterOption);

        _filteredRows.AddRange(q);
        RowCount = _filteredRows.Count;
        RaiseEmptyState();

        // For example, 25 rows give ceil(25 / 12) = 3 pages, and zero rows still give 1 page. The
        // clamp pulls the page back when a filter shrinks the list, so page 3 becomes page 1 when
        // only 5 rows remain.
        var newTotal = Math.Max(1, (int)Math.Ceiling(_filteredRows.Count / (double)PageSize));
        TotalPages = newTotal;
        CurrentPage = Math.Clamp(CurrentPage, 1, newTotal);
        RefreshPagedSlice();
    }

    private void RefreshPagedSlice()
    {
        PagedRows.Clear();
        // Page 2 skips 12 rows and takes up to 12, showing rows 13–24. The last page may hold
        // fewer rows.
        var skip = (CurrentPage - 1) * PageSize;
        foreach (var row in _filteredRows.Skip(skip).Take(PageSize))
            PagedRows.Add(row);

        // Every page move and every refilter ends here, so the paging flags and the label are
        // re-raised after each slice rebuild.
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(PagerLabel));
    }

    /// <summary>
    /// Scans the current scope's classes for enrollment gaps via the quick-enrol
    /// service, pushing the gap count to the UI when done. Best-effort: when the
    /// services are missing or on any failure it parks <see cref="GapCount"/> at
    /// zero rather than blocking the class list load above. Scope matches
    /// <see cref="LoadAsync"/> (school + year).
    /// </summary>
    private async Task ScanGapsAsync()
    {
        try
        {
            // Services are looked up from the app-wide provider each time this runs. A missing
            // quick-enrol or scope service leaves the count at zero. A missing session falls back
            // to user id 0 and an empty permission set.
            var quick = App.Services.GetService(typeof(IQuickEnrolmentService)) as IQuickEnrolmentService;
            var scopeSvc = App.Services.GetService(typeof(ITeachingScopeService)) as ITeachingScopeService;
            var session = App.Services.GetService(typeof(IUserSessionService)) as IUserSessionService;
            if (quick is null || scopeSvc is null)
            {
                GapCount = 0;
                return;
            }

            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId   = _schoolContext.CurrentAcademicYearId;
            var scope = await scopeSvc.GetScopeAsync(schoolId, yearId,
                session?.CurrentUser?.Id ?? 0,
                session?.Permissions ?? new HashSet<string>(),
                "MANAGE_COURSE_ENROLLMENT");
            // The scan runs through Task.Run, and its NeedsAttention count is assigned once it
            // completes. Any exception, including one from the scope lookup, resets the count to
            // zero.
            var scan = await Task.Run(() => quick.ScanAsync(schoolId, yearId, scope));
            GapCount = scan.NeedsAttention;
        }
        catch (Exception)
        {
            GapCount = 0;
        }
    }

    /// <summary>Opens the Quick Enrol wizard window; reloads the page once it
    /// records enrolments so the card counts and gap pills refresh.</summary>
    private void OpenQuickEnrolWindow()
    {
        // Nothing happens when either service is not registered.
        if (App.Services.GetService(typeof(IQuickEnrolmentService)) is not IQuickEnrolmentService quick) return;
        if (App.Services.GetService(typeof(ITeachingScopeService)) is not ITeachingScopeService scopeSvc) return;

        var vm = new QuickEnrolWizardViewModel(quick, scopeSvc, _schoolContext, _localization,
                                               App.Services.GetService(typeof(IUserSessionService)) as IUserSessionService);
        var win = new QuickEnrolWizardWindow(vm) { Owner = Application.Current?.MainWindow };
        // The handler is subscribed before ShowDialog, which blocks until the window closes, so
        // reloads can start while the wizard is still open. The returned load task is discarded.
        vm.EnrolmentsWritten += (_, _) => _ = LoadAsync();
        win.ShowDialog();
    }

    /// <summary>
    /// Opens the shared enrolment details window scoped to the supplied
    /// class row, or without a class when none is given. Reloads the page
    /// when the window asks for a refresh.
    /// </summary>
    private void OpenEnrollmentWindow(ClassEnrollmentRowViewModel? row)
    {
        // The drop service, exemption repository and session are optional, and each one is passed
        // as null when it is not registered.
        var drop = App.Services.GetService(typeof(ICourseEnrolmentDropService)) as ICourseEnrolmentDropService;
        var exemptionRepo = App.Services.GetService(typeof(ISubjectExemptionRepository)) as ISubjectExemptionRepository;
        var session = App.Services.GetService(typeof(IUserSessionService)) as IUserSessionService;

        // A null row gives a null class id, which opens the window with no preselected class.
        var vm = new EnrollmentDetailsViewModel(
            _classRepo, _schoolContext, _localization, row?.ClassId,
            _studentRepo, _enrollmentRepo, _subjectRegRepo, _teacherRepo, _examRegRepo, drop, exemptionRepo, session);
        var win = new EnrollmentDetailsWindow(vm) { Owner = Application.Current?.MainWindow };
        // As with the wizard, refresh requests reload the page while the dialog is still open.
        // Requests made during a running load are dropped.
        vm.DataRefreshRequested += (_, _) => _ = LoadAsync();
        win.ShowDialog();
    }
}
