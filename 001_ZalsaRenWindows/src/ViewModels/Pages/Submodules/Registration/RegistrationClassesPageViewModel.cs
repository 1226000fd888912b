/*
 * Backs the classes list page. It loads the current school year's classes with their stats and the
 * registered student total, keeps them in memory, and rebuilds a filtered, sorted and paged view
 * whenever the search text, option filter or page changes. LoadAsync fills _allClasses, rebuilds
 * the option filter and the summary totals, then calls ApplyFilterAndPage, which fills
 * _filteredClasses and passes on to RefreshPagedSlice to fill PagedClasses. The add, edit, import,
 * set-up and details dialogs are shown modally and, once closed, start a fresh load when something
 * may have changed. Batch reports run over every filtered row, not just the visible page, and a
 * load requested while another is running returns at once.
 */
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using System.Collections.Generic;
using ZalsaRen.Library.Services.ClassImport;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration
{
    /// <summary>
    /// "Classes" landing page inside the Registration module. Lists the classes with paging,
    /// search and an option filter, runs batch reports and opens the add/import/set-up dialogs.
    /// </summary>
    public class RegistrationClassesPageViewModel : PlaceholderSubmoduleViewModel, INavigable
    {
        /// <summary>
        /// Rows per page, exposed as PageSize, so page p shows filtered rows from (p-1)*20 up to
        /// but not including p*20.
        /// </summary>
        private const int DefaultPageSize = 20;

        private readonly IClassRepository _classRepo;
        private readonly ZalsaRen.Library.Repositories.Interfaces.IOptionRepository _optionRepo;
        private readonly IClassBatchReportService _reports;
        private readonly IStudentRepository _studentRepo;
        private readonly ISchoolContext _schoolContext;
        /// <summary>
        /// Resolved from App.Services instead of being injected, and passed on to the class form
        /// and details windows.
        /// </summary>
        private readonly ISyncTracker _syncTracker;
        private readonly ILocalizationService _localization;
        /// <summary>
        /// Dispatcher of the thread that built the view model; LoadAsync applies its collection and
        /// property updates through it after the awaited queries.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Fee, account and id services, passed on to the class setup wizard and the class-details window.
        /// </summary>
        private readonly IFeeRepository _feeRepo;
        private readonly ISchoolFeeRepository _schoolFeeRepo;
        private readonly IAccountRepository _accountRepo;
        private readonly IIdGenerator _idGenerator;
        private readonly IUserSessionService _session;

        /// <summary>
        /// Services repos — passed on to the class-details window.
        /// </summary>
        private readonly IServiceRepository _serviceRepo;
        private readonly IServiceRegistrationRepository _serviceRegRepo;
        /// <summary>
        /// Exam repos — passed on to the class-details window.
        /// </summary>
        private readonly IExaminationRepository _examRepo;
        private readonly IExamRegistrationRepository _examRegRepo;
        private readonly ISessionRepository _sessionRepo;
        private readonly IThemePersistenceService _preferences;

        /// <summary>
        /// Every class row from the last completed load, in repository order; both the filters and
        /// the summary totals work from it. Only LoadAsync and ResetCollections change it.
        /// </summary>
        private readonly List<ClassRowViewModel> _allClasses = new List<ClassRowViewModel>();
        /// <summary>
        /// Rows of _allClasses that pass the current option and search filters, sorted by class
        /// code, sharing the same row objects. ClassCount, the pager, the empty-state flags and the
        /// report targets all read it.
        /// </summary>
        private readonly List<ClassRowViewModel> _filteredClasses = new List<ClassRowViewModel>();

        /// <summary>
        /// Throws ArgumentNullException for any null dependency, then builds the commands and the
        /// report menu and sets the ready status; no data is loaded here, that waits for
        /// OnNavigatedToAsync.
        /// </summary>
        public RegistrationClassesPageViewModel(
            ILocalizationService localization,
            IClassRepository classRepo,
            ZalsaRen.Library.Repositories.Interfaces.IOptionRepository optionRepo,
            IClassBatchReportService reports,
            IStudentRepository studentRepo,
            ISchoolContext schoolContext,
            IFeeRepository feeRepo,
            ZalsaRen.Library.Repositories.Interfaces.ISchoolFeeRepository schoolFeeRepo,
            ZalsaRen.Library.Repositories.Interfaces.IAccountRepository accountRepo,
            IIdGenerator idGenerator,
            IUserSessionService session,
            ZalsaRen.Library.Repositories.Interfaces.IServiceRepository serviceRepo,
            ZalsaRen.Library.Repositories.Interfaces.IServiceRegistrationRepository serviceRegRepo,
            ZalsaRen.Library.Repositories.Interfaces.IExaminationRepository examRepo,
            ZalsaRen.Library.Repositories.Interfaces.IExamRegistrationRepository examRegRepo,
            ZalsaRen.Library.Repositories.Interfaces.ISessionRepository sessionRepo,
            IThemePersistenceService preferences)
            : base(localization, "Submodule_Registration_Classes_Title", "Submodule_Registration_Classes_Subtitle", "GoogleClassroom", "registration.classes")
        {
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
            _optionRepo = optionRepo ?? throw new ArgumentNullException(nameof(optionRepo));
            _reports = reports ?? throw new ArgumentNullException(nameof(reports));
            _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _feeRepo = feeRepo ?? throw new ArgumentNullException(nameof(feeRepo));
            _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
            _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _serviceRepo = serviceRepo ?? throw new ArgumentNullException(nameof(serviceRepo));
            _serviceRegRepo = serviceRegRepo ?? throw new ArgumentNullException(nameof(serviceRegRepo));
            _examRepo = examRepo ?? throw new ArgumentNullException(nameof(examRepo));
            _examRegRepo = examRegRepo ?? throw new ArgumentNullException(nameof(examRegRepo));
            _sessionRepo = sessionRepo ?? throw new ArgumentNullException(nameof(sessionRepo));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            // If ISyncTracker is not registered in the application container, construction fails
            // with ArgumentNullException naming _syncTracker.
            _syncTracker = (App.Services.GetService(typeof(ISyncTracker)) as ISyncTracker)
                ?? throw new ArgumentNullException(nameof(_syncTracker));
            // Captured during construction so that the list updates in LoadAsync later run on this
            // same thread, the one the bound collections are used from.
            _dispatcher = Dispatcher.CurrentDispatcher;

            PagedClasses = new ObservableCollection<ClassRowViewModel>();
            // Menu entries are built once, with labels translated at this moment. SelectedReport
            // then starts on the first entry, or on null when the service offers none, which keeps
            // PreviewReportCommand disabled.
            AvailableReports.ReplaceAll(_reports.AvailableReports.Select(
                r => new ClassReportMenuItem(r.Code, _localization.Translate(r.TitleKey, r.TitleDefault))));
            SelectedReport = AvailableReports.FirstOrDefault();

            RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
            AddNewClassCommand = new RelayCommand(_ => OpenClassForm(null));
            ImportClassesCommand = new RelayCommand(_ => OpenImportClassesForm());
            SetUpClassCommand = new RelayCommand(_ => OpenClassSetupWizard());
            ViewDetailsCommand = new RelayCommand(p => OpenClassForm(p as ClassRowViewModel));
            ViewDetailsModalCommand = new RelayCommand(p => OpenClassDetails(p as ClassRowViewModel));
            // Enabled only when no report is running, a report is chosen and at least one class
            // passes the filters; the IsReportBusy and SelectedReport setters make WPF re-query
            // this condition.
            PreviewReportCommand = new AsyncRelayCommand(
                _ => PreviewReportAsync(),
                _ => !IsReportBusy && SelectedReport != null && _filteredClasses.Count > 0);
            ToggleSearchCommand = new RelayCommand(_ => ToggleSearch());
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
            // The pager commands depend on CanGoNext and CanGoPrevious, and GoToPage checks the
            // bounds again, so an out-of-range page is ignored.
            GoToNextPageCommand = new RelayCommand(_ => GoToPage(CurrentPage + 1), _ => CanGoNext);
            GoToPreviousPageCommand = new RelayCommand(_ => GoToPage(CurrentPage - 1), _ => CanGoPrevious);

            StatusMessage = _localization.Translate("Classes_Status_Ready", "Ready.");
            _localization.LanguageChanged += (_, __) => RefreshLocalizedLabels();
        }

        /// <summary>
        /// Runs the selected report for every class that matches the current filters.
        /// </summary>
        private async Task PreviewReportAsync()
        {
            // Repeats the command's conditions, so a direct call while a report runs or with no
            // report chosen does nothing.
            if (IsReportBusy || SelectedReport == null) return;
            // A snapshot of every filtered row across all pages, taken before the await, so
            // changing the filters during the report does not change what is printed.
            var targets = _filteredClasses
                .Select(c => new ClassReportTarget(c.Id, c.ClassCode, c.ClassName))
                .ToList();
            if (targets.Count == 0)
            {
                StatusMessage = _localization.Translate("Classes_Report_NoClasses", "No classes match the current filter.");
                return;
            }
            // IsReportBusy stays true until finally, which keeps the command disabled for the
            // whole run, also when PreviewAsync throws.
            IsReportBusy = true;
            try
            {
                await _reports.PreviewAsync(SelectedReport.Code, targets);
                StatusMessage = string.Format(
                    _localization.Translate("Classes_Report_Done", "{0} printed for {1} class(es)."),
                    SelectedReport.Name, targets.Count);
            }
            catch (Exception ex)
            {
                // A failure is reported both in the status line and in a warning box, and the busy
                // flag is still cleared by finally.
                StatusMessage = $"Could not build the report: {ex.Message}";
                MessageBox.Show(ex.Message,
                    _localization.Translate("Common_Report", "Report"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsReportBusy = false;
            }
        }

        /// <summary>
        /// A null parameter from the binding returns without opening anything. The window blocks
        /// until it is closed, and any error while building or showing it ends up only in the
        /// status line.
        /// </summary>
        private void OpenClassDetails(ClassRowViewModel? target)
        {
            try
            {
                if (target == null) return;

                // The details view model gets the shared services plus the row id only, not the
                // row object.
                var details = new ClassDetailsViewModel(
                    _classRepo, _reports, _schoolContext, _localization, _feeRepo, _schoolFeeRepo,
                    _accountRepo, _serviceRepo, _serviceRegRepo, _examRepo, _examRegRepo, _sessionRepo,
                    _idGenerator, _syncTracker, _session,
                    target.Id);
                var window = new ClassDetailsWindow(details)
                {
                    Owner = Application.Current?.MainWindow
                };
                window.ShowDialog();

                // Refresh class stats (subject/student/fee counts) after a possible assignment change.
                _ = LoadAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to open class details: {ex.Message}";
            }
        }

        /// <summary>
        /// The current page's slice of the filtered classes.
        /// </summary>
        public ObservableCollection<ClassRowViewModel> PagedClasses { get; }

        // ─── Search ───

        /// <summary>
        /// Matched against class code, class name and option name (case-insensitive contains).
        /// </summary>
        private string _searchText = string.Empty;

        /// <summary>Search text; changing it goes back to page 1 and re-filters. Reset to "" by `Clear Filter`.</summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Equal text leaves the page and the filter untouched. Any other value, whitespace
                // included, resets to page 1 before re-filtering, because the old page may not
                // exist in the new result.
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged();
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        // ─── Summary numbers (top strip) ───
        private int _classCount;
        private int _totalStudentCount;
        private int _totalSubjectRegistrations;
        private long _totalFees;
        private bool _isBusy;
        private string _statusMessage;
        private ClassRowViewModel? _selectedClass;

        /// <summary>How many class rows the current filter (SearchText + Option) matches in total — may span many pages.</summary>
        public int ClassCount { get => _classCount; private set => SetField(ref _classCount, value); }

        /// <summary>Registered student count for the current school and academic year.</summary>
        public int TotalStudentCount { get => _totalStudentCount; private set => SetField(ref _totalStudentCount, value); }

        /// <summary>
        /// Sum of SubjectCount over all loaded classes, not only the filtered ones.
        /// </summary>
        public int TotalSubjectRegistrations { get => _totalSubjectRegistrations; private set => SetField(ref _totalSubjectRegistrations, value); }
        /// <summary>
        /// Sum of TotalCompulsoryFee over all loaded classes; like TotalStudentCount, it ignores
        /// the search and option filters.
        /// </summary>
        public long TotalFees { get => _totalFees; private set => SetField(ref _totalFees, value); }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // The empty-state properties read IsBusy, so they are raised only when the value
                // really changes; no empty state shows while busy.
                if (!SetFieldChanged(ref _isBusy, value, nameof(IsBusy))) return;
                RaiseEmptyState();
            }
        }

        /// <summary>
        /// True when loading is over and no row passes the filters. Example: with 12 loaded classes
        /// and a search of 'zz' that matches none, ShowEmptyState and ShowClearFilters are true and
        /// ShowEmptyAction is false; with 0 loaded classes the last two swap.
        /// </summary>
        public bool ShowEmptyState => !IsBusy && _filteredClasses.Count == 0;
        public bool ShowEmptyAction => ShowEmptyState && _allClasses.Count == 0;
        public bool ShowClearFilters => ShowEmptyState && _allClasses.Count > 0;

        /// <summary>
        /// Title and hint switch on _allClasses, not on the filtered list, to tell 'nothing exists'
        /// apart from 'nothing matches'.
        /// </summary>
        public string EmptyTitle => _allClasses.Count == 0
            ? _localization.Translate("Classes_Empty_Title", "No classes created yet")
            : _localization.Translate("Classes_Empty_NoMatch_Title", "No matching classes");

        public string EmptyHint => _allClasses.Count == 0
            ? _localization.Translate("Classes_Empty_Subtitle", "Use the action buttons above to add the classes this school teaches.")
            : _localization.Translate("Classes_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.");

        /// <summary>
        /// These are computed properties without setters, so every change to IsBusy,
        /// _filteredClasses or _allClasses must be followed by this call for the bindings to
        /// update.
        /// </summary>
        private void RaiseEmptyState()
        {
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowEmptyAction));
            OnPropertyChanged(nameof(ShowClearFilters));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyHint));
        }

        public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
        public ClassRowViewModel? SelectedClass { get => _selectedClass; set => SetField(ref _selectedClass, value); }

        // ─── Pagination ───

        private int _currentPage = 1;
        private int _totalPages = 1;

        /// <summary>Rows per page.</summary>
        public int PageSize { get; } = DefaultPageSize;

        /// <summary>1-indexed current page. Fires <see cref="OnPropertyChanged"/> for `CanGoNext`,
        /// `CanGoPrevious` and `PagerLabel` too.</summary>
        public int CurrentPage
        {
            get => _currentPage;
            // Raises notifications only and does not reslice PagedClasses, so callers follow it
            // with RefreshPagedSlice or ApplyFilterAndPage.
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
            private set
            {
                // Returns early when the value is unchanged; otherwise the pager flags and the
                // label depend on the new total.
                if (!SetField(ref _totalPages, value)) return;
                OnPropertyChanged(nameof(CanGoNext));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(PagerLabel));
            }
        }

        /// <summary>
        /// Example: 41 rows give 3 pages, so on page 3 CanGoNext is false and CanGoPrevious is
        /// true; with one page both are false.
        /// </summary>
        public bool CanGoNext => CurrentPage < TotalPages;
        public bool CanGoPrevious => CurrentPage > 1;
        /// <summary>
        /// Translated on every read, so raising PagerLabel after a language change is enough to
        /// relabel it.
        /// </summary>
        public string PagerLabel => string.Format(
            _localization.Translate("Classes_Pager_Format", "Page {0} of {1}"), CurrentPage, TotalPages);

        // ─── Search toggle, option filter and report selector ───

        private bool _isSearchExpanded;
        private ClassReportMenuItem? _selectedReport;
        private bool _isReportBusy;

        /// <summary>Report selector options, aligned with <see cref="IClassBatchReportService.AvailableReports"/>.</summary>
        public ObservableRangeCollection<ClassReportMenuItem> AvailableReports { get; } = new ObservableRangeCollection<ClassReportMenuItem>();

        /// <summary>Option filter entries: an "All" entry (OptionId == null) first, then one entry
        /// per distinct option among the loaded classes.</summary>
        public ObservableRangeCollection<OptionFilterVm> OptionFilters { get; } = new ObservableRangeCollection<OptionFilterVm>();

        /// <summary>
        /// Null means no option filter, the same as the 'All' entry whose OptionId is null;
        /// ClearFilters sets it to null.
        /// </summary>
        private OptionFilterVm? _selectedOptionFilter;
        public OptionFilterVm? SelectedOptionFilter
        {
            get => _selectedOptionFilter;
            set
            {
                // Compared by reference, so picking a different entry always resets to page 1 and
                // re-filters, even when it has the same OptionId.
                if (ReferenceEquals(_selectedOptionFilter, value)) return;
                _selectedOptionFilter = value;
                OnPropertyChanged();
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        public bool IsSearchExpanded
        {
            get => _isSearchExpanded;
            private set
            {
                // IsOptionFilterVisible is raised even when the value did not change.
                SetField(ref _isSearchExpanded, value);
                OnPropertyChanged(nameof(IsOptionFilterVisible));
            }
        }

        /// <summary>The option filter is hidden while the search box is expanded.</summary>
        public bool IsOptionFilterVisible => !_isSearchExpanded;

        /// <summary>
        /// Search and the option filter are used one at a time. Opening search resets the option
        /// filter to the first entry ('All' after a load), and closing search empties the text;
        /// each change re-filters through its setter.
        /// </summary>
        public void ToggleSearch()
        {
            if (_isSearchExpanded)
            {
                SearchText = string.Empty;
                IsSearchExpanded = false;
                return;
            }
            SelectedOptionFilter = OptionFilters.FirstOrDefault();
            IsSearchExpanded = true;
        }

        public ClassReportMenuItem? SelectedReport
        {
            get => _selectedReport;
            set
            {
                // Re-queries CanExecute so that PreviewReportCommand follows the selection.
                SetField(ref _selectedReport, value);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsReportBusy { get => _isReportBusy; private set { SetField(ref _isReportBusy, value); CommandManager.InvalidateRequerySuggested(); } }

        public ICommand RefreshCommand { get; }
        public ICommand AddNewClassCommand { get; }
        public ICommand ImportClassesCommand { get; }
        public ICommand SetUpClassCommand { get; }
        public ICommand ViewDetailsCommand { get; }
        /// <summary>Opens the class-details window.</summary>
        public ICommand ViewDetailsModalCommand { get; }
        public ICommand PreviewReportCommand { get; }
        public ICommand ToggleSearchCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand GoToNextPageCommand { get; }
        public ICommand GoToPreviousPageCommand { get; }

        /// <summary>
        /// Every navigation to the page starts a fresh load.
        /// </summary>
        public async Task OnNavigatedToAsync(object? parameter)
        {
            await LoadAsync();
        }

        public Task OnNavigatedFromAsync()
        {
            // Cancels a load still in progress, so its results are thrown away instead of being
            // written to the lists.
            _loadCts?.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Owned by LoadAsync: each new load cancels the previous source and creates its own, and
        /// only OnNavigatedFromAsync cancels it from outside.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        /// <summary>
        /// Returns at once when IsBusy is already set by a load that is not cancelled, so the
        /// caller's await ends without a reload.
        /// </summary>
        private async Task LoadAsync()
        {
            if (IsBusy && _loadCts is { IsCancellationRequested: false }) return;
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            IsBusy = true;
            StatusMessage = _localization.Translate("Classes_Status_Loading", "Loading classes...");
            try
            {
                // Without an initialized school context there is nothing to query, so the lists
                // and totals are zeroed and the page shows the empty state.
                if (!_schoolContext.IsInitialized)
                {
                    StatusMessage = _localization.Translate("Classes_Status_NoAcademicYear", "No current academic year is configured.");
                    ResetCollections();
                    return;
                }

                var schoolId = _schoolContext.CurrentSchoolId;
                var academicYearId = _schoolContext.CurrentAcademicYearId;

                // Both queries run concurrently.
                var rowsTask = _classRepo.GetClassesWithStatsAsync(schoolId, academicYearId);
                var totalTask = _studentRepo.GetTotalRegisteredStudentCountAsync(schoolId, academicYearId);
                await Task.WhenAll(rowsTask, totalTask);
                // Cancellation is checked only after both queries finish; a cancelled load skips
                // the update and leaves the previous rows on screen.
                ct.ThrowIfCancellationRequested();

                // Result does not block here because WhenAll has already completed both tasks; a
                // failure in either surfaces from the await above.
                var rows = rowsTask.Result;
                var total = totalTask.Result;

                await _dispatcher.InvokeAsync(() =>
                {
                    // Rows are rebuilt from scratch, so after ApplyFilterAndPage no list holds row
                    // objects from the previous load.
                    _allClasses.Clear();
                    foreach (var r in rows) _allClasses.Add(new ClassRowViewModel(r));

                    // Rebuild the option filter from the options of the loaded classes,
                    // keeping the current selection when the same OptionId still appears.
                    var previous = _selectedOptionFilter?.OptionId;
                    var allLabel = _localization.Translate("Classes_Filter_AllOptions", "All options");
                    // Classes with a blank option name are left out. Rows sharing an OptionId
                    // become one entry, named after the first such row, and the entries are sorted
                    // by name ignoring case.
                    OptionFilters.ReplaceAll(new[] { new OptionFilterVm(null, allLabel) }.Concat(
                        _allClasses
                            .Where(c => !string.IsNullOrWhiteSpace(c.OptionName))
                            .GroupBy(c => c.OptionId)
                            .Select(g => new { Id = g.Key, Name = g.First().OptionName })
                            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                            .Select(x => new OptionFilterVm(x.Id, x.Name))));
                    // Example: if the previous OptionId 7 is still present, its entry stays
                    // selected; if option 7 is gone, or the previous selection was 'All' or null,
                    // the 'All' entry at index 0 is chosen. The backing field is set directly,
                    // which skips the setter's page reset and extra filter pass.
                    _selectedOptionFilter = OptionFilters.FirstOrDefault(o => o.OptionId == previous) ?? OptionFilters[0];
                    OnPropertyChanged(nameof(SelectedOptionFilter));

                    TotalStudentCount = total;
                    TotalSubjectRegistrations = _allClasses.Sum(c => c.SubjectCount);
                    TotalFees = _allClasses.Sum(c => c.TotalCompulsoryFee);

                    // The current page is kept and only clamped, so a reload after an edit stays
                    // on the same page when that page still exists.
                    ApplyFilterAndPage();

                    StatusMessage = _localization.Translate("Classes_Status_Ready", "Ready.");
                });
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                // A failure in either query leaves the previous rows on screen and puts the
                // message in the status line.
                StatusMessage = $"Failed to load classes: {ex.Message}";
            }
            finally
            {
                // Cleared on every path, including the early return and cancellation, and this
                // also raises the empty-state properties; only the latest load clears it.
                if (_loadCts?.Token == ct) IsBusy = false;
            }
        }

        private void ClearFilters()
        {
            // Direct backing-field writes so a single ApplyFilterAndPage() + page-render at the end, instead of
            // three (search text, option, page) that would each trigger their own filter and full page render.
            _searchText = string.Empty;
            // Null applies no option filter; the next LoadAsync maps a null selection back to the
            // 'All' entry.
            _selectedOptionFilter = null;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SelectedOptionFilter));
            CurrentPage = 1;
            ApplyFilterAndPage();
        }

        /// <summary>
        /// Applies the search box (one flat box gathered from several fields with contains(…)) and
        /// the option filter on top of the in-memory <see cref="_allClasses"/> this page's single
        /// query already materialized; then paginates (1-based slice).
        /// </summary>
        private void ApplyFilterAndPage()
        {
            // Rebuilt on every call from _allClasses and never edited piece by piece.
            _filteredClasses.Clear();

            IEnumerable<ClassRowViewModel> query = _allClasses;

            // Only a selection with a non-null OptionId filters; 'All' and null keep every row.
            if (_selectedOptionFilter?.OptionId is long optionId)
                query = query.Where(r => r.OptionId == optionId);

            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                // The trimmed text is matched as a substring ignoring case, and a null code, name
                // or option counts as empty. Example: ' 2b ' matches class code '2B-SCI' or option
                // 'Bio 2b'.
                var q = _searchText.Trim();
                query = query.Where(r =>
                    (r.ClassCode  ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (r.ClassName  ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (r.OptionName ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            // Sorting by class code ignoring case gives the pages and the report targets one fixed
            // order.
            _filteredClasses.AddRange(query.OrderBy(r => r.ClassCode, StringComparer.OrdinalIgnoreCase));

            ClassCount = _filteredClasses.Count;
            RaiseEmptyState();
            // Never below 1, so an empty result still reads 'Page 1 of 1'. Example: 41 rows / 20 =
            // 2.05, rounded up to 3 pages; if a filter then leaves 15 rows, page 3 is clamped to
            // 1.
            var totalPages = Math.Max(1, (int)Math.Ceiling(_filteredClasses.Count / (double)PageSize));
            TotalPages = totalPages;
            if (CurrentPage > totalPages) CurrentPage = totalPages;
            if (CurrentPage < 1) CurrentPage = 1;
            RefreshPagedSlice();
        }

        /// <summary>
        /// Example: page 3 with PageSize 20 skips 40 rows and takes up to 20, so 41 filtered rows
        /// leave one row on the last page. PagerLabel is raised even when neither page number
        /// changed.
        /// </summary>
        private void RefreshPagedSlice()
        {
            PagedClasses.Clear();
            var skip = (CurrentPage - 1) * PageSize;
            foreach (var row in _filteredClasses.Skip(skip).Take(PageSize))
                PagedClasses.Add(row);
            OnPropertyChanged(nameof(PagerLabel));
        }

        /// <summary>
        /// Out-of-range pages are ignored, and only the slice is rebuilt; filtering does not run
        /// again.
        /// </summary>
        private void GoToPage(int page)
        {
            if (page < 1 || page > TotalPages) return;
            CurrentPage = page;
            RefreshPagedSlice();
        }

        /// <summary>
        /// With a null row the form opens in create mode; otherwise it edits a Class built from the
        /// row's fields and the current school id. Any failure while building or showing the form
        /// ends up in the status line.
        /// </summary>
        private void OpenClassForm(ClassRowViewModel? editTarget)
        {
            try
            {
                ZalsaRen.Library.Models.Class? editing = null;
                if (editTarget != null)
                {
                    editing = new ZalsaRen.Library.Models.Class
                    {
                        Id          = editTarget.Id,
                        SchoolId    = _schoolContext.CurrentSchoolId,
                        OptionId    = editTarget.OptionId,
                        ClassCode   = editTarget.ClassCode,
                        ClassName   = editTarget.ClassName,
                        IsActive    = editTarget.IsActive
                    };
                }

                // Resolved from the application container each time the form opens; if it is
                // missing, the form does not open and the error goes to the status line.
                var deptRepo = App.Services.GetService(typeof(IDepartmentRepository)) as IDepartmentRepository
                    ?? throw new InvalidOperationException("IDepartmentRepository not registered");
                var formVm = new ClassFormViewModel(_classRepo, _optionRepo, deptRepo, _schoolContext,
                    _localization, _syncTracker, editing);

                // The form window is modal, so reload the list here after a save or delete.
                async void OnClassSaved(object? a, ClassSavedEventArgs args)
                {
                    // The load runs first and the message is set afterwards, because LoadAsync
                    // ends by setting the 'Ready.' status, which would otherwise replace it.
                    await LoadAsync();
                    var key = args.IsUpdate ? "ClassForm_Success_Updated" : "ClassForm_Success";
                    StatusMessage = string.Format(
                        _localization.Translate(key, args.IsUpdate ? "Class '{0}' was updated successfully." : "Class '{0}' was created successfully."),
                        formVm.LastSavedClassName);
                }

                // The deleted id argument is not used; the name shown comes from
                // formVm.LastDeletedClassName.
                async void OnClassDeleted(object? a, long __)
                {
                    await LoadAsync();
                    StatusMessage = string.Format(
                        _localization.Translate("ClassForm_Delete_Success", "Class '{0}' was deleted."),
                        formVm.LastDeletedClassName);
                }

                formVm.ClassSaved += OnClassSaved;
                formVm.ClassDeleted += OnClassDeleted;

                try
                {
                    var window = new ClassFormWindow(formVm)
                    {
                        Owner = Application.Current?.MainWindow
                    };
                    window.ShowDialog();
                }
                finally
                {
                    // Handlers are detached even when the window throws, so later events from
                    // formVm no longer reach this page.
                    formVm.ClassSaved -= OnClassSaved;
                    formVm.ClassDeleted -= OnClassDeleted;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to open the form: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds the wizard with subject repositories resolved from the container, and reloads the
        /// list only if the wizard reports a created class.
        /// </summary>
        private void OpenClassSetupWizard()
        {
            try
            {
                var vm = new ClassSetupWizardViewModel(_classRepo, _optionRepo,
                    Resolve<ZalsaRen.Library.Repositories.Interfaces.ISubjectRepository>(),
                    Resolve<ZalsaRen.Library.Repositories.Interfaces.ISubjectRegistrationRepository>(),
                    _feeRepo, _schoolFeeRepo, _schoolContext, _localization);
                var window = new ClassSetupWizardWindow(vm)
                {
                    Owner = Application.Current?.MainWindow
                };
                // InitializeAsync starts once the window has loaded, while ShowDialog is still
                // blocking this method.
                window.Loaded += async (_, _) => await vm.InitializeAsync();
                bool created = false;
                // Set by the event during the dialog and read after ShowDialog returns, so several
                // ClassCreated events still lead to one reload.
                vm.ClassCreated += (_, _) => created = true;
                window.ShowDialog();

                if (created) _ = LoadAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(
                    _localization.Translate("ClassWizard_Error_Open", "Could not open the class setup wizard: {0}"),
                    ex.Message);
            }
        }

        /// <summary>
        /// Looks up a service in App.Services and throws InvalidOperationException naming the type
        /// when it is not registered; OpenClassSetupWizard's catch turns that into a status
        /// message.
        /// </summary>
        private static T Resolve<T>() where T : class =>
            (App.Services.GetService(typeof(T)) as T)
            ?? throw new InvalidOperationException(typeof(T).Name + " is not registered.");

        /// <summary>
        /// Import runs in its own modal window, and the list is reloaded only if ClassesImported
        /// fired at least once while the window was open.
        /// </summary>
        private void OpenImportClassesForm()
        {
            try
            {
                var importService = App.Services.GetService(typeof(IClassImportService)) as IClassImportService
                    ?? throw new InvalidOperationException("IClassImportService is not registered.");
                var vm = new ClassImportViewModel(importService, _schoolContext, _localization);
                bool importedAnything = false;
                vm.ClassesImported += (_, _) => importedAnything = true;

                var window = new ClassImportWindow(vm)
                {
                    Owner = Application.Current?.MainWindow
                };
                window.ShowDialog();

                if (importedAnything) _ = LoadAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(
                    _localization.Translate("ClassImport_Error_OpenFailed", "Could not open Import Classes: {0}"), ex.Message);
            }
        }

        /// <summary>
        /// Empties all three row lists and zeroes the totals and the pager, leaving the option
        /// filter entries and the selection as they were.
        /// </summary>
        private void ResetCollections()
        {
            _allClasses.Clear();
            _filteredClasses.Clear();
            PagedClasses.Clear();
            ClassCount = 0;
            TotalStudentCount = 0;
            TotalSubjectRegistrations = 0;
            TotalFees = 0;
            TotalPages = 1;
            CurrentPage = 1;
            RaiseEmptyState();
        }

        /// <summary>
        /// Only the pager label is raised again; the status is reset to 'Ready.' unless a load is
        /// running, so the loading message is not replaced while a load is in progress.
        /// </summary>
        private void RefreshLocalizedLabels()
        {
            OnPropertyChanged(nameof(PagerLabel));
            if (!IsBusy)
            {
                StatusMessage = _localization.Translate("Classes_Status_Ready", "Ready.");
            }
        }

        /// <summary>
        /// Returns true only when the value changed and a notification was raised, which lets
        /// setters such as TotalPages skip dependent notifications.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
