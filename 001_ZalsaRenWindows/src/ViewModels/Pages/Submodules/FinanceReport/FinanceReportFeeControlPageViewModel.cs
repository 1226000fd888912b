/*
 * Loads registered students, class fee schedules, payments and discounts for the current school
 * and academic year, and turns them into one row per student with the amounts due, paid and
 * discounted. Rows move from _allStudents through the class and search filters into
 * _filteredStudents. That filtered list drives the summary cards, the pager and the visible slice
 * in PagedStudents. LoadAsync runs on navigation and must finish before filtering or previews have
 * any data, and leaving the page cancels it. The fee control report reuses the filtered rows,
 * while the summary report and the request letters query the repositories again and filter by
 * class only.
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
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Documents.Finance;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport
{
    /// <summary>
    /// Screen state for the fee control page, built on the shared submodule base with its title
    /// keys, icon name and route key.
    /// </summary>
    public class FinanceReportFeeControlPageViewModel : PlaceholderSubmoduleViewModel, INavigable
    {
        /// <summary>
        /// Rows per page; TotalPages and RefreshPage both depend on it.
        /// </summary>
        private const int PageSize = 20;

        private readonly ILocalizationService      _localization;
        private readonly ISchoolContext            _schoolContext;
        private readonly IUserSessionService       _session;
        private readonly IReportOverlayService     _reportOverlay;
        private readonly ICollectionRepository     _collectionRepo;
        private readonly ISchoolFeeRepository      _schoolFeeRepo;
        private readonly IFeeRepository            _feeRepo;
        private readonly IStudentRepository        _studentRepo;
        private readonly IClassRepository          _classRepo;
        private readonly IDiscountRepository       _discountRepo;
        /// <summary>
        /// Taken in the constructor, so it is the dispatcher of the thread that builds this view
        /// model; LoadAsync applies loaded data to the bound collections through it.
        /// </summary>
        private readonly Dispatcher                _dispatcher;
        /// <summary>
        /// Replaced at the start of each load and cancelled when another load starts or the page is
        /// left.
        /// </summary>
        private CancellationTokenSource?           _loadCts;

        public ObservableCollection<FeeSummaryCardViewModel> SummaryCards   { get; }
        /// <summary>
        /// Holds only the current page of _filteredStudents and is refilled by RefreshPage.
        /// </summary>
        public ObservableCollection<StudentFeeRowViewModel>  PagedStudents  { get; }
        public ObservableCollection<string>                  Classes        { get; }
        public ObservableCollection<string>                  ReportTypes    { get; }

        private bool _isBusy;
        /// <summary>
        /// A change also re-raises the empty-state properties, because ShowEmptyState reads this
        /// value.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                NotifyDerivedState();
            }
        }

        /// <summary>
        /// True only when no load or filter pass is running and no rows are left, so the empty
        /// message never shows mid-load.
        /// </summary>
        public bool ShowEmptyState => !IsBusy && _filteredStudents.Count == 0;
        private bool FilterIsNarrowing
        {
            // A null or "All" class counts as no class filter, and a whitespace-only search counts
            // as no search.
            get => !string.IsNullOrWhiteSpace(SearchText) || (SelectedClass != null && SelectedClass != "All");
        }
        /// <summary>
        /// Always false, so the empty state never offers a primary action.
        /// </summary>
        public bool ShowEmptyAction => false;
        public bool ShowClearFilters => ShowEmptyState && FilterIsNarrowing;

        /// <summary>
        /// Chooses the no-match wording when a filter is narrowing and the nothing-yet wording
        /// otherwise.
        /// </summary>
        public string EmptyTitle => FilterIsNarrowing
            ? _localization.Translate("FeeControl_Empty_NoMatch_Title", "No matching students")
            : _localization.Translate("FeeControl_Empty_Title", "Nothing to show yet");

        public string EmptyHint => FilterIsNarrowing
            ? _localization.Translate("FeeControl_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.")
            : _localization.Translate("FeeControl_Empty_Subtitle", "Choose a class to see its fee position.");

        // The className selected in the Class combo ("All" → no className filter).
        private string? SelectedClassName
            => !string.IsNullOrWhiteSpace(SelectedClass) && SelectedClass != "All"
                ? _classNameByLabel.GetValueOrDefault(SelectedClass) ?? SelectedClass
                : null;

        /// <summary>
        /// Every row from the last successful load, ordered by name; filtering never changes it.
        /// </summary>
        private readonly System.Collections.Generic.List<StudentFeeRowViewModel> _allStudents = new();
        /// <summary>
        /// The rows left after the class and search filters; summaries, pager, previews and the
        /// PreviewCommand check all read it.
        /// </summary>
        private readonly System.Collections.Generic.List<StudentFeeRowViewModel> _filteredStudents = new();
        /// <summary>
        /// Maps each combo label (ClassDisplay) to its ClassName, because rows and repository
        /// records are matched by ClassName; rebuilt on each load.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _classNameByLabel = new();

        private string? _selectedClass;
        public string? SelectedClass
        {
            get => _selectedClass;
            // Any change re-runs the filters, which also returns the pager to page 1.
            set { if (_selectedClass == value) return; _selectedClass = value; OnPropertyChanged(); ApplyFilters(); }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set { if (_searchText == value) return; _searchText = value; OnPropertyChanged(); ApplyFilters(); }
        }

        private int _selectedReportIndex;
        public int SelectedReportIndex
        {
            get => _selectedReportIndex;
            // Only stored here; OnPreviewAsync reads it when a preview starts, and the indexes
            // follow the order of ReportTypes.
            set { if (_selectedReportIndex == value) return; _selectedReportIndex = value; OnPropertyChanged(); }
        }

        private int _currentPage = 1;
        public int CurrentPage
        {
            get => _currentPage;
            // The pager commands are the only callers of this setter; ApplyFilters resets the
            // backing field directly.
            private set { if (_currentPage == value) return; _currentPage = value; OnPropertyChanged(); NotifyPager(); }
        }
        /// <summary>
        /// Rounds up and never drops below one: 45 rows give 45 / 20 = 2.25, so 3 pages, and 0 rows
        /// give 1 page.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(_filteredStudents.Count / (double)PageSize));
        public bool CanGoPrevious => CurrentPage > 1;
        public bool CanGoNext => CurrentPage < TotalPages;
        public string PagerLabel => $"Page {CurrentPage} of {TotalPages}";
        public int StudentCount => _filteredStudents.Count;

        public ICommand PreviewCommand { get; }
        public ICommand PreviewFeeRequestForStudentCommand { get; }
        public ICommand GoToPreviousPageCommand { get; }
        public ICommand GoToNextPageCommand { get; }
        public ICommand ClearFiltersCommand { get; }

        public FinanceReportFeeControlPageViewModel(
            ILocalizationService      localization,
            ISchoolContext            schoolContext,
            IUserSessionService       session,
            IReportOverlayService     reportOverlay,
            ICollectionRepository     collectionRepo,
            ISchoolFeeRepository      schoolFeeRepo,
            IFeeRepository            feeRepo,
            IStudentRepository        studentRepo,
            IClassRepository          classRepo,
            IDiscountRepository       discountRepo)
            : base(localization, "Submodule_FinanceReport_FeeControl_Title", "Submodule_FinanceReport_FeeControl_Subtitle", "Receipt", "finance-report.fee-control")
        {
            _localization   = localization   ?? throw new ArgumentNullException(nameof(localization));
            _schoolContext  = schoolContext   ?? throw new ArgumentNullException(nameof(schoolContext));
            _session        = session         ?? throw new ArgumentNullException(nameof(session));
            _reportOverlay  = reportOverlay   ?? throw new ArgumentNullException(nameof(reportOverlay));
            _collectionRepo = collectionRepo  ?? throw new ArgumentNullException(nameof(collectionRepo));
            _schoolFeeRepo  = schoolFeeRepo   ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
            _feeRepo        = feeRepo         ?? throw new ArgumentNullException(nameof(feeRepo));
            _studentRepo    = studentRepo     ?? throw new ArgumentNullException(nameof(studentRepo));
            _classRepo      = classRepo       ?? throw new ArgumentNullException(nameof(classRepo));
            _discountRepo   = discountRepo    ?? throw new ArgumentNullException(nameof(discountRepo));
            // Binding-facing collections are changed only on this dispatcher's thread.
            _dispatcher     = Dispatcher.CurrentDispatcher;

            SummaryCards = [];
            PagedStudents = [];
            Classes      = [];
            // The order matters: OnPreviewAsync treats index 1 as the summary and index 2 as the
            // letters.
            ReportTypes  =
            [
                localization.Translate("FeeControl_Report_FeeControl", "Fee Control Report"),
                localization.Translate("FeeControl_Report_FeeSummary", "Summarized Fee Report"),
                localization.Translate("FeeControl_Report_FeeRequest", "Fee Request Letter"),
            ];

            // Disabled when no rows pass the filters or an overlay is already showing, so a second
            // preview cannot start while one is building.
            PreviewCommand = new AsyncRelayCommand(
                _ => OnPreviewAsync(),
                _ => _filteredStudents.Count > 0 && !_reportOverlay.IsVisible);

            // Offered only for a row that still has a balance.
            PreviewFeeRequestForStudentCommand = new AsyncRelayCommand(
                p => PreviewFeeRequestForStudentAsync(p as StudentFeeRowViewModel),
                p => p is StudentFeeRowViewModel row && row.HasBalance && !_reportOverlay.IsVisible);

            // These commands change the page by one without a bounds check; the CurrentPage setter
            // raises the pager properties and RefreshPage then takes the new slice.
            GoToPreviousPageCommand = new RelayCommand(_ => { CurrentPage--; RefreshPage(); });
            GoToNextPageCommand     = new RelayCommand(_ => { CurrentPage++; RefreshPage(); });
            ClearFiltersCommand     = new RelayCommand(_ => ClearFilters());
            // Runs once on the empty list so the cards and pager start in their zero state before
            // the first load.
            ApplyFilters();
        }

        public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();
        /// <summary>
        /// Cancelling means a load still in flight throws at its next token check and discards its
        /// results.
        /// </summary>
        public Task OnNavigatedFromAsync() { _loadCts?.Cancel(); return Task.CompletedTask; }

        private async Task LoadAsync()
        {
            // Stops repeated navigation from starting a second load while one is running.
            if (IsBusy && _loadCts != null && !_loadCts.IsCancellationRequested) return;
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;
            IsBusy = true;

            try
            {
                // With no school context nothing loads; finally still clears IsBusy and the
                // earlier rows remain.
                if (!_schoolContext.IsInitialized) return;
                var schoolId       = _schoolContext.CurrentSchoolId;
                var academicYearId = _schoolContext.CurrentAcademicYearId;

                // The five queries start together and are awaited as a group below.
                var studentsTask  = _studentRepo.GetRegisteredStudentsWithClassAsync(schoolId, academicYearId);
                var allFeesTask   = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, academicYearId);
                var collectionsTask = _collectionRepo.GetStudentCollectionsBySchoolAsync(schoolId, academicYearId);
                var discountsTask = _discountRepo.GetBySchoolAsync(schoolId, academicYearId);
                var classesTask   = _classRepo.GetClassesAsync(schoolId);

                await Task.WhenAll(studentsTask, allFeesTask, collectionsTask, discountsTask, classesTask);
                // The token is checked only here, after all five queries finish, so a cancel
                // discards their results rather than stopping the queries.
                ct.ThrowIfCancellationRequested();

                var students    = (await studentsTask).ToList();
                var schoolFees  = await allFeesTask;
                var collections = await collectionsTask;
                var discounts   = await discountsTask;
                // Classes are listed by code, ignoring case.
                var classes     = (await classesTask).OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase).ToList();

                // Collections missing either a student or a school fee id are dropped, and
                // receipts for the same pair are added up: 300 and 200 against one fee give 500.
                var collLookup = collections.Where(c => c.StudentId.HasValue && c.SchoolFeeId.HasValue)
                                            .GroupBy(c => (c.StudentId!.Value, c.SchoolFeeId!.Value))
                                            .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));
                // Discounts are added up per student and school fee pair in the same way.
                var discLookup = discounts.GroupBy(d => (d.StudentId, d.SchoolFeeId))
                                          .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));

                // Fee lines grouped per class; a student whose class has no lines gets an empty
                // list and zero for every amount.
                var feesByClass = schoolFees.GroupBy(sf => sf.ClassId)
                                            .ToDictionary(g => g.Key, g => g.ToList());

                // Row numbers are given after the name sort and before any filtering, so a
                // filtered list keeps each student's original number, with gaps.
                var rows = students
                    .OrderBy(s => s.FullName, StringComparer.CurrentCultureIgnoreCase)
                    .Select((s, idx) =>
                    {
                        var classFees     = feesByClass.TryGetValue(s.ClassId, out var cf) ? cf : [];
                        var feeDue        = classFees.Sum(sf => sf.FeeAmount);
                        // Only payments and discounts against the fee lines of the student's own
                        // class are counted; amounts recorded against other classes' lines are
                        // ignored. Both are converted to long before summing.
                        var paid          = classFees.Sum(sf => (long)collLookup.GetValueOrDefault((s.StudentId, sf.Id)));
                        var disc          = classFees.Sum(sf => (long)discLookup.GetValueOrDefault((s.StudentId, sf.Id)));
                        return new StudentFeeRowViewModel(
                            idx + 1, s.StudentId, s.FullName, s.StudentCode, s.ClassName,
                            feeDue, paid, disc);
                    })
                    .ToList();

                // The bound collections and the filter state are replaced on the dispatcher
                // thread.
                await _dispatcher.InvokeAsync(() =>
                {
                    Classes.Clear();
                    _classNameByLabel.Clear();
                    Classes.Add("All");
                    foreach (var c in classes)
                    {
                        Classes.Add(c.ClassDisplay);
                        _classNameByLabel[c.ClassDisplay] = c.ClassName;
                    }
                    // Cleared through the field so the setter does not run ApplyFilters; the
                    // filter runs once below, after the rows are replaced, and the notification
                    // keeps the combo in step.
                    _selectedClass = null;
                    OnPropertyChanged(nameof(SelectedClass));

                    _allStudents.Clear();
                    _allStudents.AddRange(rows);
                    ApplyFilters();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    MessageBox.Show(ex.Message, "Load Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { if (_loadCts?.Token == ct) IsBusy = false; }
        }

        /// <summary>
        /// Rebuilds the four cards from the filtered rows; ApplyFilters calls it after every filter
        /// pass.
        /// </summary>
        private void RebuildSummaries()
        {
            SummaryCards.Clear();
            var fd = (long)_filteredStudents.Sum(s => s.FeeDue);
            var paid = (long)_filteredStudents.Sum(s => s.Paid);
            var disc = (long)_filteredStudents.Sum(s => s.Discount);
            // The average of the per-row PercentPaid values, truncated: 50, 75 and 80 give 68.33,
            // shown as 68; an empty list gives 0.
            var avgPct = _filteredStudents.Count > 0 ? (int)_filteredStudents.Average(s => s.PercentPaid) : 0;
            var count = _filteredStudents.Count;

            // A zero total due gives ratios of 0 rather than dividing by zero; a due of 50,000
            // with 30,000 paid gives 0.6, shown as "60% of total due".
            double paidRatio = fd > 0 ? (double)paid / fd : 0;
            double discRatio = fd > 0 ? (double)disc / fd : 0;

            SummaryCards.Add(new FeeSummaryCardViewModel("Total Due", fd, count, 0, 1.0, $"{count} students enrolled"));
            SummaryCards.Add(new FeeSummaryCardViewModel("Total Paid", paid, 0, 1, paidRatio, $"{(int)(paidRatio * 100)}% of total due"));
            SummaryCards.Add(new FeeSummaryCardViewModel("Discounts", disc, 0, 2, discRatio, $"{(int)(discRatio * 100)}% of total due"));
            SummaryCards.Add(new FeeSummaryCardViewModel("Avg Paid %", avgPct, 0, 3, avgPct / 100.0, "school-wide average", $"{avgPct}%"));
        }

        /// <summary>
        /// Rebuilds _filteredStudents from _allStudents, returns to page 1, then refreshes the
        /// summaries, the pager and the visible page in that order.
        /// </summary>
        private void ApplyFilters()
        {
            IsBusy = true;
            IEnumerable<StudentFeeRowViewModel> seq = _allStudents;
            var filterClass = SelectedClassName;
            // The class filter is an exact match on ClassName.
            if (filterClass != null) seq = seq.Where(s => s.ClassName == filterClass);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search is trimmed and case-insensitive and matches part of a name or code: "
                // ann " finds "Joanne".
                var term = SearchText.Trim().ToLowerInvariant();
                seq = seq.Where(s => s.FullName.ToLowerInvariant().Contains(term)
                                  || s.StudentCode.ToLowerInvariant().Contains(term));
            }
            _filteredStudents.Clear();
            _filteredStudents.AddRange(seq);
            // Set through the field so the pager is not notified before the summaries are rebuilt;
            // NotifyPager runs once below.
            _currentPage = 1;
            OnPropertyChanged(nameof(CurrentPage));
            IsBusy = false;
            RebuildSummaries();
            NotifyPager();
            RefreshPage();
        }

        private void RefreshPage()
        {
            // Page 3 skips (3 - 1) * 20 = 40 rows and shows rows 41 to 60, or fewer on the last
            // page.
            var page = _filteredStudents.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
            PagedStudents.Clear();
            foreach (var item in page) PagedStudents.Add(item);
        }

        /// <summary>
        /// Each setter runs ApplyFilters, so this filters twice and ends with no search and every
        /// class.
        /// </summary>
        private void ClearFilters() { SearchText = string.Empty; SelectedClass = "All"; }

        /// <summary>
        /// Re-raises every property that depends on IsBusy or on the filtered count.
        /// </summary>
        private void NotifyDerivedState()
        {
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowEmptyAction));
            OnPropertyChanged(nameof(ShowClearFilters));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyHint));
        }

        /// <summary>
        /// Re-raises everything the pager shows after the filtered list or the page changes.
        /// </summary>
        private void NotifyPager()
        {
            OnPropertyChanged(nameof(TotalPages)); OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(CanGoNext)); OnPropertyChanged(nameof(PagerLabel));
            OnPropertyChanged(nameof(StudentCount));
        }

        // ── Report preview ──
        private async Task OnPreviewAsync()
        {
            // Repeats the command's check for direct calls.
            if (_filteredStudents.Count == 0) return;

            _reportOverlay.Show(_localization.Translate("FeeControl_Building", "Building report…"));
            // Makes WPF re-check CanExecute so the preview buttons disable while the overlay is
            // visible; finally repeats it to enable them again.
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // Index 1 is the summary, index 2 the letters, and any other value, including 0,
                // the control report.
                switch (SelectedReportIndex)
                {
                    case 1:  await PreviewFeeSummaryAsync(); break;
                    case 2:  await PreviewFeeRequestAsync(); break;
                    default: await PreviewFeeControlAsync(); break;
                }
            }
            catch (Exception ex)
            {
                // The overlay is hidden before the message box appears; finally hides it again,
                // whatever the outcome.
                _reportOverlay.Hide();
                MessageBox.Show(ex.Message, "Preview Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _reportOverlay.Hide();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Built from the in-memory filtered rows, so both the class and the search filters apply;
        /// ClassName also fills the code, and a negative balance is shown as 0.
        /// </summary>
        private async Task PreviewFeeControlAsync()
        {
            var classes = _filteredStudents
                .GroupBy(s => s.ClassName)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new FeeControlClass
                {
                    ClassName = g.Key,
                    ClassCode = g.Key,
                    Students  = g.OrderBy(s => s.FullName, StringComparer.CurrentCultureIgnoreCase)
                                 .Select(s => new FeeControlLine
                                 {
                                     StudentCode = s.StudentCode,
                                     FullName    = s.FullName,
                                     FeeDue      = s.FeeDue,
                                     Paid        = s.Paid,
                                     Discount    = s.Discount,
                                     Balance     = Math.Max(0, s.Balance)
                                 }).ToList()
                })
                .ToList();
            // The selected combo label is passed along, or an empty string when no class is
            // chosen.
            await FeeReports.PreviewControlAsync(App.Services, classes, SelectedClass ?? string.Empty);
        }

        private async Task PreviewFeeSummaryAsync()
        {
            // Re-queries the repositories, so the summary reflects current data, not the last
            // load.
            var classes = await BuildFeeSummaryClassesAsync();
            await FeeReports.PreviewSummaryAsync(App.Services, classes);
        }

        /// <summary>
        /// Fee-request preview for a single student row.
        /// </summary>
        private async Task PreviewFeeRequestForStudentAsync(StudentFeeRowViewModel? row)
        {
            // Has the same overlay and CanExecute handling as OnPreviewAsync, because this command
            // bypasses it.
            if (row is null) return;
            _reportOverlay.Show(_localization.Translate("FeeControl_Building", "Building report…"));
            CommandManager.InvalidateRequerySuggested();
            try
            {
                // A target id bypasses the class filter, so the student's letter builds even when
                // another class is selected.
                var docs = await BuildFeeRequestsAsync(targetStudentId: row.StudentId);
                var fired = await FeeRequestReports.PreviewAsync(App.Services, docs);
                // When the preview call returns false, a message says there is nothing owed.
                if (!fired) NothingOwed();
            }
            catch (Exception ex)
            {
                _reportOverlay.Hide();
                MessageBox.Show(ex.Message, "Preview Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _reportOverlay.Hide();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async Task PreviewFeeRequestAsync()
        {
            var docs  = await BuildFeeRequestsAsync();
            var fired = await FeeRequestReports.PreviewAsync(App.Services, docs);
            if (!fired) NothingOwed();
        }

        /// <summary>
        /// Being static, it resolves localization from App.Services and falls back to the English
        /// text when no service is registered.
        /// </summary>
        private static void NothingOwed()
        {
            var loc = App.Services.GetService(typeof(ILocalizationService)) as ILocalizationService;
            MessageBox.Show(
                loc?.Translate("FeeRequest_NothingOwed", "No outstanding fees: there is no letter to send.")
                ?? "No outstanding fees: there is no letter to send.",
                "Fee Request Letter",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Queries all five sources again and filters only by the selected class, so the search
        /// text has no effect on this report.
        /// </summary>
        private async Task<List<FeeSummaryClass>> BuildFeeSummaryClassesAsync()
        {
            var schoolId       = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;

            var studentsTask    = _studentRepo.GetRegisteredStudentsWithClassAsync(schoolId, academicYearId);
            var allFeesTask     = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, academicYearId);
            var collectionsTask = _collectionRepo.GetStudentCollectionsBySchoolAsync(schoolId, academicYearId);
            var discountsTask   = _discountRepo.GetBySchoolAsync(schoolId, academicYearId);
            var feeDefsTask     = _feeRepo.GetFeesBySchoolAsync(schoolId);

            await Task.WhenAll(studentsTask, allFeesTask, collectionsTask, discountsTask, feeDefsTask);

            var students    = (await studentsTask).ToList();
            var schoolFees  = await allFeesTask;
            var collections = await collectionsTask;
            var discounts   = await discountsTask;
            // Keyed by fee Id; ToDictionary throws if two definitions share an Id.
            var feeDefs     = (await feeDefsTask).ToDictionary(f => f.Id);

            // Filter to the selected class (null = all classes).
            var filterClass = SelectedClassName;
            if (filterClass != null)
                students = students.Where(s => s.ClassName == filterClass).ToList();

            var collLookup = collections
                .Where(c => c.StudentId.HasValue && c.SchoolFeeId.HasValue)
                .GroupBy(c => (c.StudentId!.Value, c.SchoolFeeId!.Value))
                .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));
            var discLookup = discounts.GroupBy(d => (d.StudentId, d.SchoolFeeId))
                .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));
            var feesByClass = schoolFees.GroupBy(sf => sf.ClassId).ToDictionary(g => g.Key, g => g.ToList());

            var result = new List<FeeSummaryClass>();

            // Groups by class id, name and code together, ordered by class name without regard to
            // case.
            foreach (var classGroup in students.GroupBy(s => new { s.ClassId, s.ClassName, s.ClassCode })
                                               .OrderBy(g => g.Key.ClassName, StringComparer.CurrentCultureIgnoreCase))
            {
                // Fee lines are sorted by fee code; a line whose definition is missing sorts with
                // an empty code, ahead of the others.
                var classFees = feesByClass.TryGetValue(classGroup.Key.ClassId, out var cf)
                    ? cf.OrderBy(sf => feeDefs.TryGetValue(sf.FeeId, out var fd) ? fd.FeeCode : string.Empty).ToList()
                    : [];

                var summaryClass = new FeeSummaryClass
                {
                    ClassName = classGroup.Key.ClassName,
                    ClassCode = classGroup.Key.ClassCode ?? string.Empty,
                    Fees      = classFees.Select(sf => new FeeSummaryFee
                    {
                        Code   = feeDefs.TryGetValue(sf.FeeId, out var fd) ? fd.FeeCode ?? string.Empty : string.Empty,
                        Name   = feeDefs.TryGetValue(sf.FeeId, out var fd2) ? fd2.FeeName ?? string.Empty : string.Empty,
                        Amount = sf.FeeAmount
                    }).ToList()
                };

                foreach (var student in classGroup.OrderBy(s => s.FullName, StringComparer.CurrentCultureIgnoreCase))
                {
                    var summaryStudent = new FeeSummaryLine
                    {
                        StudentCode = student.StudentCode ?? string.Empty,
                        FullName    = student.FullName,
                        FeeDue      = classFees.Sum(sf => sf.FeeAmount)
                    };
                    decimal totalDisc = 0m;
                    foreach (var sf in classFees)
                    {
                        // One cell per fee line in classFees order, so Cells[i] lines up with
                        // Fees[i].
                        summaryStudent.Cells.Add(new FeeSummaryCell
                        {
                            Paid = collLookup.GetValueOrDefault((student.StudentId, sf.Id))
                        });
                        totalDisc += discLookup.GetValueOrDefault((student.StudentId, sf.Id));
                    }
                    summaryStudent.Paid    = summaryStudent.Cells.Sum(c => c.Paid);
                    // Discounts reduce the balance but have no column of their own; due 1000, paid
                    // 600 and discount 100 leave 300, while paid 1100 leaves 0, not -100.
                    summaryStudent.Balance = Math.Max(0, summaryStudent.FeeDue - summaryStudent.Paid - totalDisc);
                    summaryClass.Students.Add(summaryStudent);
                }

                // The column totals rely on the alignment between Cells and Fees set up above.
                for (var i = 0; i < summaryClass.Fees.Count; i++)
                    summaryClass.Fees[i].TotalPaid = summaryClass.Students.Sum(s => s.Cells[i].Paid);

                result.Add(summaryClass);
            }

            return result;
        }

        /// <summary>
        /// Builds the per-student fee-request letter documents.
        /// <paramref name="targetStudentId"/>: when supplied, narrows to just that one student;
        /// <c>null</c> covers every student of the selected class (or all classes).
        /// </summary>
        private async Task<List<FeeRequestDocument>> BuildFeeRequestsAsync(long? targetStudentId = null)
        {
            var schoolId       = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;
            var studentsTask    = _studentRepo.GetRegisteredStudentsWithClassAsync(schoolId, academicYearId);
            var allFeesTask     = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, academicYearId);
            var collectionsTask = _collectionRepo.GetStudentCollectionsBySchoolAsync(schoolId, academicYearId);
            var discountsTask   = _discountRepo.GetBySchoolAsync(schoolId, academicYearId);
            var feeDefsTask     = _feeRepo.GetFeesBySchoolAsync(schoolId);

            await Task.WhenAll(studentsTask, allFeesTask, collectionsTask, discountsTask, feeDefsTask);

            var students    = (await studentsTask).ToList();
            var schoolFees  = await allFeesTask;
            var collections = await collectionsTask;
            var discounts   = await discountsTask;
            var feeDefs     = (await feeDefsTask).ToDictionary(f => f.Id);

            // A single target replaces the class filter rather than combining with it.
            if (targetStudentId.HasValue)
                students = students.Where(s => s.StudentId == targetStudentId.Value).ToList();
            else
            {
                var filterClass = SelectedClassName;
                if (filterClass != null)
                    students = students.Where(s => s.ClassName == filterClass).ToList();
            }

            var collLookup = collections
                .Where(c => c.StudentId.HasValue && c.SchoolFeeId.HasValue)
                .GroupBy(c => (c.StudentId!.Value, c.SchoolFeeId!.Value))
                .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));
            var discLookup = discounts.GroupBy(d => (d.StudentId, d.SchoolFeeId))
                .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));
            var feesByClass = schoolFees.GroupBy(sf => sf.ClassId).ToDictionary(g => g.Key, g => g.ToList());

            var result = new List<FeeRequestDocument>();

            // Ordered by class name and then full name with the default comparer.
            foreach (var student in students.OrderBy(s => s.ClassName).ThenBy(s => s.FullName))
            {
                var classFees = feesByClass.TryGetValue(student.ClassId, out var cf) ? cf : [];
                var lines = classFees.Select(sf =>
                {
                    var paid    = collLookup.GetValueOrDefault((student.StudentId, sf.Id));
                    var disc    = discLookup.GetValueOrDefault((student.StudentId, sf.Id));
                    // Each fee line is clamped on its own, so overpaying one fee never offsets
                    // another: paying 1200 on a 1000 fee gives 0, not -200.
                    var bal     = Math.Max(0, sf.FeeAmount - paid - disc);
                    // Falls back to "Unknown" when the fee definition is missing.
                    var feeName = feeDefs.TryGetValue(sf.FeeId, out var fd) ? fd.FeeName : "Unknown";
                    return (feeName, due: sf.FeeAmount, paid, disc, bal);
                }).ToList();

                // Students owing nothing across all lines get no letter; lines of 0 and 250 total
                // 250, so the letter is built and shows both lines.
                if (lines.Sum(l => l.bal) <= 0) continue;

                result.Add(new FeeRequestDocument
                {
                    StudentName  = student.FullName,
                    StudentCode  = student.StudentCode,
                    ClassName    = student.ClassName,
                    AcademicYear = _schoolContext.CurrentAcademicYearName ?? string.Empty,
                    Lines        = lines.Select(l => new FeeRequestLine
                    {
                        FeeName    = l.feeName,
                        FeeAmount  = l.due,
                        AmountPaid = l.paid,
                        Discount   = l.disc,
                        Balance    = l.bal
                    }).ToList()
                });
            }

            // The list can be empty when no selected student owes anything.
            return result;
        }
    }
}
