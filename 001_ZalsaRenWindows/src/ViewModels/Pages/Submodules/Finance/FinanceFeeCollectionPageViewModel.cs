/*
 * Loads a school's fee collections for the current academic year and joins them with fees, school
 * fees, students and classes into display rows. It also keeps per-fee summary cards, a filtered
 * list and a page of twenty rows for a WPF page. LoadAsync fetches and builds everything, then on
 * the UI dispatcher replaces _allRows and the cards and calls ApplyFilterAndPage. That method
 * rebuilds _filteredRows from the search text and the selected filter value, clamps the page and
 * fills PagedRows. Search, filter and paging changes never reload; they only re-run that pipeline
 * over _allRows. Row actions open modal dialogs, and a save in the collect-fees form triggers a
 * full reload.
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
using LibraryFeeCollectionService = ZalsaRen.Library.Services.Finance.IFeeCollectionService;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Reports;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance
{
    /// <summary>
    /// Holds all page state in memory: one load fills _allRows, and everything shown afterwards is
    /// derived from it until the next load.
    /// </summary>
    public class FinanceFeeCollectionPageViewModel : PlaceholderSubmoduleViewModel, ZalsaRen.Windows.Navigation.INavigable
    {
        /// <summary>
        /// Rows per page; both the page count and the slice offset divide or multiply by it through
        /// PageSize.
        /// </summary>
        private const int DefaultPageSize = 20;

        private readonly ICollectionRepository _collectionRepo;
        private readonly IFeeRepository _feeRepo;
        private readonly ISchoolFeeRepository _schoolFeeRepo;
        private readonly IStudentRepository _studentRepo;
        private readonly IClassRepository _classRepo;
        private readonly IAccountRepository _accountRepo;
        private readonly IDiscountRepository _discountRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        private readonly ReceiptReportViewModel _receiptReport;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Token source of the latest load; each LoadAsync cancels the previous one before
        /// replacing it, and leaving the page cancels it.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        /// <summary>
        /// Cycle through these filter modes when the tool-strip "Filter" button is clicked.
        /// "None" means no filter.
        /// </summary>
        private static readonly string[] _filterModes = { "None", "Class", "Fee", "Date" };

        /// <summary>
        /// Every row from the last successful load, newest transaction first; it changes only on a
        /// reload or when no academic year is configured.
        /// </summary>
        private readonly List<CollectionRowViewModel> _allRows = new();
        /// <summary>
        /// The rows passing the current search and filter, in the same order as _allRows;
        /// ShowEmptyState, RowCount and the page count all read its size.
        /// </summary>
        private readonly List<CollectionRowViewModel> _filteredRows = new();

        private string _searchText = string.Empty;
        private string _activeFilterMode = "None";
        private string? _selectedFilterValue;
        /// <summary>
        /// One-based; ApplyFilterAndPage keeps it within 1 to TotalPages.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPages = 1;

        public FinanceFeeCollectionPageViewModel(
            ILocalizationService localization,
            ICollectionRepository collectionRepo,
            IFeeRepository feeRepo,
            ISchoolFeeRepository schoolFeeRepo,
            IStudentRepository studentRepo,
            IClassRepository classRepo,
            IAccountRepository accountRepo,
            IDiscountRepository discountRepo,
            ISchoolContext schoolContext,
            ReceiptReportViewModel receiptReport)
            : base(
                localization,
                "Submodule_Finance_FeeCollection_Title",
                "Submodule_Finance_FeeCollection_Subtitle",
                "CashPlus",
                "finance.fees")
        {
            // Every dependency is required, so a missing one fails construction at once rather
            // than at first use.
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
            _feeRepo = feeRepo ?? throw new ArgumentNullException(nameof(feeRepo));
            _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
            _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
            _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
            _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
            _discountRepo = discountRepo ?? throw new ArgumentNullException(nameof(discountRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _receiptReport = receiptReport ?? throw new ArgumentNullException(nameof(receiptReport));
            // Captures the dispatcher of the constructing thread; LoadAsync posts its collection
            // updates back to it so the bound collections are changed on that thread.
            _dispatcher = Dispatcher.CurrentDispatcher;

            SummaryCards = new ObservableCollection<FeeSummaryCardViewModel>();
            PagedRows = new ObservableCollection<CollectionRowViewModel>();
            ActiveFilterValues = new ObservableCollection<string>();

            RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
            CollectFeesCommand = new RelayCommand(_ => OnCollectFees());
            // The casts here and on the next line throw if the parameter is some other type; a
            // null parameter passes the cast, and both handlers return on null.
            ViewDetailsCommand = new RelayCommand(param => OnViewDetails((CollectionRowViewModel)param!));
            EditCollectionCommand = new RelayCommand(param => OnEditCollection((CollectionRowViewModel)param!));
            // Uses as, so any parameter that is not a row arrives as null and printing does
            // nothing.
            PrintReceiptCommand = new AsyncRelayCommand(param => OnPrintReceiptAsync(param as CollectionRowViewModel));
            // Paging is enabled through CanGoNext and CanGoPrevious; GoToPage itself does no
            // bounds check.
            GoToNextPageCommand = new RelayCommand(_ => GoToPage(CurrentPage + 1), _ => CanGoNext);
            GoToPreviousPageCommand = new RelayCommand(_ => GoToPage(CurrentPage - 1), _ => CanGoPrevious);
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
            CycleFilterModeCommand = new RelayCommand(_ => CycleFilterMode());

            StatusMessage = _localization.Translate("FeeCollection_Status_Ready", "Ready.");

            // Translated labels are re-raised on a language change; the status line is reset to
            // the translated Ready text only when no load is running, so a loading message stays
            // while an earlier error message is replaced.
            _localization.LanguageChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(PagerLabel));
                OnPropertyChanged(nameof(FilterModeLabel));
                if (!IsBusy)
                    StatusMessage = _localization.Translate("FeeCollection_Status_Ready", "Ready.");
            };
        }

        // ── Observable collections ────────────────────────────────────────

        public ObservableCollection<FeeSummaryCardViewModel> SummaryCards { get; }

        // ── Page state ────────────────────────────────────────────────────

        private bool _isBusy;
        /// <summary>
        /// Calling RaiseEmptyState here lets the empty-state panel appear only once a load ends,
        /// because ShowEmptyState is false while busy.
        /// </summary>
        public bool IsBusy { get => _isBusy; private set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); RaiseEmptyState(); } } }

        private bool _isPrinting;
        /// <summary>
        /// Set only around receipt printing; loads use IsBusy instead.
        /// </summary>
        public bool IsPrinting { get => _isPrinting; private set => SetField(ref _isPrinting, value); }

        /// <summary>"No academic year" / "nothing recorded" — the page shows friendly copy, no spinner.</summary>
        public bool ShowEmptyState => !_isBusy && _filteredRows.Count == 0;

        private string _statusMessage;
        public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

        // ── Client-side search ────────────────────────────────────────────

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Assigning the same text does nothing; a real change returns to page 1 so the new
                // results are shown from their start.
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        // ── Filter state ──────────────────────────────────────────────────

        /// <summary>Values shown in the filter dropdown — populated when a mode is selected.</summary>
        public ObservableCollection<string> ActiveFilterValues { get; }

        /// <summary>Current filter mode. "None" means no filtering.</summary>
        public string ActiveFilterMode
        {
            get => _activeFilterMode;
            private set
            {
                // SetField is followed by unconditional notifications, and the dropdown is
                // refilled for the new mode from _allRows; the selected value is not cleared here,
                // CycleFilterMode does that next.
                SetField(ref _activeFilterMode, value);
                OnPropertyChanged(nameof(FilterModeLabel));
                OnPropertyChanged(nameof(IsFilterActive));
                RefreshActiveFilterValues();
            }
        }

        /// <summary>Label for the mode button: "Filter", "By Class", "By Fee", "By Month".</summary>
        public string FilterModeLabel => _activeFilterMode switch
        {
            "Class"  => _localization.Translate("FeeCollection_Filter_Class",  "By Class"),
            "Fee"    => _localization.Translate("FeeCollection_Filter_Fee",    "By Fee"),
            "Date"   => _localization.Translate("FeeCollection_Filter_Date",   "By Month"),
            _        => "Filter"
        };

        /// <summary>True when a filter mode other than "None" is active (drives active-filter badge).</summary>
        public bool IsFilterActive => _activeFilterMode != "None";

        /// <summary>Value selected in the active filter dropdown.</summary>
        public string? SelectedFilterValue
        {
            get => _selectedFilterValue;
            set
            {
                // Setting null when it is already null re-runs nothing, which is harmless because
                // only a non-empty value filters.
                if (_selectedFilterValue == value) return;
                _selectedFilterValue = value;
                OnPropertyChanged(nameof(SelectedFilterValue));
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        // ── Data ──────────────────────────────────────────────────────────

        public ObservableCollection<CollectionRowViewModel> PagedRows { get; }

        private CollectionRowViewModel? _selectedRow;
        public CollectionRowViewModel? SelectedRow { get => _selectedRow; set => SetField(ref _selectedRow, value); }

        // ── Pagination ────────────────────────────────────────────────────

        public int PageSize => DefaultPageSize;

        public int CurrentPage
        {
            get => _currentPage;
            private set
            {
                // Unlike this guarded setter, the TotalPages setter raises its dependent
                // properties on every assignment.
                if (_currentPage == value) return;
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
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
                SetField(ref _totalPages, value);
                OnPropertyChanged(nameof(CanGoNext));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(PagerLabel));
            }
        }

        /// <summary>
        /// With no rows TotalPages is 1 and CurrentPage is 1, so both are false.
        /// </summary>
        public bool CanGoNext => CurrentPage < TotalPages;
        public bool CanGoPrevious => CurrentPage > 1;

        /// <summary>
        /// With the default format, page 2 of 3 reads "Page 2 of 3".
        /// </summary>
        public string PagerLabel =>
            string.Format(
                _localization.Translate("FeeCollection_Pager_Format", "Page {0} of {1}"),
                CurrentPage, TotalPages);

        private int _rowCount;
        /// <summary>
        /// Counts filtered rows, not all loaded rows.
        /// </summary>
        public int RowCount { get => _rowCount; private set => SetField(ref _rowCount, value); }

        // ── Commands ──────────────────────────────────────────────────────

        public ICommand RefreshCommand { get; }
        public ICommand CollectFeesCommand { get; }
        public ICommand ViewDetailsCommand { get; }
        public ICommand EditCollectionCommand { get; }
        public ICommand PrintReceiptCommand { get; }
        public ICommand GoToNextPageCommand { get; }
        public ICommand GoToPreviousPageCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand CycleFilterModeCommand { get; }

        // ── Lifecycle ─────────────────────────────────────────────────────

        public async Task OnNavigatedToAsync(object? parameter)
        {
            // Loads first, then applies the handed-over code, so the search runs over fresh rows;
            // setting SearchText resets to page 1 and refilters without another load.
            await LoadAsync();
            var studentCode = HandedOverStudentCode(parameter);
            if (studentCode is not null)
                SearchText = studentCode;
        }

        /// <summary>
        /// The student-code search handed over when navigating here from the
        /// student list's Fee History action — a string navigation
        /// parameter, trimmed; null / blank / any other parameter shape means
        /// the page opens unfiltered.
        /// </summary>
        internal static string? HandedOverStudentCode(object? parameter)
        {
            // Example: "  AB12 " becomes "AB12", while "   ", null or a non-string parameter gives
            // null.
            if (parameter is not string code || string.IsNullOrWhiteSpace(code))
                return null;

            return code.Trim();
        }

        public Task OnNavigatedFromAsync()
        {
            // Only signals cancellation; a load that has already passed its cancellation check
            // still applies its results.
            _loadCts?.Cancel();
            return Task.CompletedTask;
        }

        // ── Data load ─────────────────────────────────────────────────────

        private async Task LoadAsync()
        {
            // A second refresh while an uncancelled load runs is ignored, not queued; this also
            // drops a save callback that arrives during a load.
            if (IsBusy && _loadCts is { IsCancellationRequested: false }) return;

            // Cancels the previous token source before replacing it, so a load still holding the
            // old token discards its results.
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            IsBusy = true;
            StatusMessage = _localization.Translate("FeeCollection_Status_Loading", "Loading fee collections...");

            try
            {
                // Without an initialized context, the page clears all rows and cards and shows the
                // no-year message; the finally block still clears IsBusy.
                if (!_schoolContext.IsInitialized)
                {
                    StatusMessage = _localization.Translate(
                        "FeeCollection_Status_NoAcademicYear",
                        "No current academic year is configured.");
                    ResetCollections();
                    return;
                }

                var schoolId = _schoolContext.CurrentSchoolId;
                var academicYearId = _schoolContext.CurrentAcademicYearId;

                // The five reads start together and are awaited as one; if any fails, the await
                // rethrows and the generic catch shows the message.
                var collectTask = _collectionRepo.GetStudentCollectionsBySchoolAsync(schoolId, academicYearId);
                var feesTask = _feeRepo.GetFeesBySchoolAsync(schoolId);
                var schoolFeesTask = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, academicYearId);
                var studentsTask = _studentRepo.GetStudentsAsync(schoolId);
                var classesTask = _classRepo.GetClassesAsync(schoolId);

                await Task.WhenAll(collectTask, feesTask, schoolFeesTask, studentsTask, classesTask);

                // The token is checked only here, after all reads finish, so a cancellation during
                // the reads discards their results instead of applying them.
                ct.ThrowIfCancellationRequested();

                // Reading Result does not block here because WhenAll has already completed every
                // task.
                var collections = collectTask.Result;
                var fees = feesTask.Result;
                var schoolFees = schoolFeesTask.Result;
                var students = studentsTask.Result;
                var classes = classesTask.Result;

                // ToDictionary throws on a repeated id, and that ends the load in the error
                // branch.
                var feeById = fees.ToDictionary(f => f.Id, f => f.FeeName);
                // School fees whose FeeId has no matching fee are left out, so collections
                // pointing at them fall through to the class-and-amount match.
                var schoolFeeIdToFeeName = schoolFees
                    .Where(sf => feeById.ContainsKey(sf.FeeId))
                    .ToDictionary(sf => sf.Id, sf => feeById[sf.FeeId]);
                // First and last name are joined and trimmed, so a missing part leaves no stray
                // space.
                var studentById = students.ToDictionary(s => s.Id, s => $"{s.FirstName} {s.LastName}".Trim());
                var classById = classes.ToDictionary(c => c.Id, c => c.ClassName);

                // Resolution order is the collection's SchoolFeeId, then the first school fee of
                // the same class whose FeeAmount equals AmountReceived exactly, then "—". Example:
                // a class-4 collection of 1500 with no SchoolFeeId takes the name of a class-4
                // school fee of 1500, while a partial payment of 750 gets "—".
                string ResolveFeeName(Collection c)
                {
                    if (c.SchoolFeeId.HasValue && schoolFeeIdToFeeName.TryGetValue(c.SchoolFeeId.Value, out var feeName))
                        return feeName;
                    if (c.ClassId.HasValue)
                    {
                        var matchingSchoolFee = schoolFees.FirstOrDefault(sf =>
                            sf.ClassId == c.ClassId.Value &&
                            sf.FeeAmount == c.AmountReceived &&
                            feeById.ContainsKey(sf.FeeId));
                        if (matchingSchoolFee is not null)
                            return feeById[matchingSchoolFee.FeeId];
                    }
                    return "—";
                }

                // Newest transaction first, and within one date the higher receipt number first; a
                // null receipt becomes 0 in the row.
                var rows = collections
                    .OrderByDescending(c => c.TransactionDate)
                    .ThenByDescending(c => c.ReceiptNumber)
                    .Select(c =>
                    {
                        var id = c.Id;
                        var receipt = c.ReceiptNumber ?? 0L;
                        var studentId = c.StudentId;
                        var classId = c.ClassId;
                        // Missing or unknown student and class ids show as "—".
                        var studentName = c.StudentId.HasValue && studentById.TryGetValue(c.StudentId.Value, out var nm) ? nm : "—";
                        var className = c.ClassId.HasValue && classById.TryGetValue(c.ClassId.Value, out var cn) ? cn : "—";
                        var feeName = ResolveFeeName(c);
                        var amount = c.AmountReceived;
                        var date = c.TransactionDate;
                        var notes = c.TransactionDetails;
                        return new CollectionRowViewModel(
                            id, receipt,
                            studentId, classId,
                            studentName, className, feeName,
                            amount, date, notes);
                    })
                    .ToList();

                // Cards group rows by their displayed fee name, so all unresolved rows share one
                // "—" card. The palette index is assigned in group order, which is where each fee
                // first appears in the newest-first rows, before sorting by total. A card's colour
                // therefore does not follow its rank.
                var summaries = rows
                    .GroupBy(r => r.FeeName)
                    .Select((g, i) => new FeeSummaryCardViewModel(
                        g.Key,
                        g.Sum(r => r.AmountReceived),
                        g.Count(),
                        index: i))
                    .OrderByDescending(s => s.TotalAmount)
                    .ToList();

                // All shared state is replaced in one dispatcher call, so the bound lists never
                // show new rows beside old cards.
                await _dispatcher.InvokeAsync(() =>
                {
                    _allRows.Clear();
                    _allRows.AddRange(rows);

                    SummaryCards.Clear();
                    foreach (var s in summaries) SummaryCards.Add(s);

                    // Only the dropdown values for the current mode are refreshed; the selected
                    // value and search text are kept, so ApplyFilterAndPage reapplies them to the
                    // new data.
                    RebuildFilterLists();
                    ApplyFilterAndPage();

                    StatusMessage = _localization.Translate("FeeCollection_Status_Ready", "Ready.");
                });
            }
            catch (OperationCanceledException) { /* navigating away */ }
            catch (Exception ex)
            {
                // A failure before the dispatcher step leaves the previous rows and cards in
                // place, with only the status line changed.
                StatusMessage = "Error loading collections: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the early no-year return, and through the IsBusy
                // setter re-raises the empty-state properties. Only the latest load clears it.
                if (_loadCts?.Token == ct) IsBusy = false;
            }
        }

        // ── Filter helpers ────────────────────────────────────────────────

        private void CycleFilterMode()
        {
            // Example: None goes to Class, then Fee, then Date, then back to None because (3 + 1)
            // % 4 is 0; an unknown mode gives index -1 and also becomes None.
            var idx = Array.IndexOf(_filterModes, _activeFilterMode);
            ActiveFilterMode = _filterModes[(idx + 1) % _filterModes.Length];
            // Clearing after the mode change drops a value from the previous mode, which would not
            // match the new mode's key.
            SelectedFilterValue = null;
        }

        private void RebuildFilterLists()
        {
            // After a load only the active mode's list needs rebuilding; the other modes fill
            // their lists when they are selected.
            RefreshActiveFilterValues();
        }

        private void RefreshActiveFilterValues()
        {
            // Values are distinct keys from all loaded rows, not just filtered ones, so a chosen
            // value can give no rows when combined with a search. Class and Fee sort ascending,
            // Date descending, and None leaves the list empty.
            ActiveFilterValues.Clear();
            var values = _activeFilterMode switch
            {
                "Class" => _allRows.Select(r => r.ClassNameKey).Distinct().OrderBy(x => x),
                "Fee"   => _allRows.Select(r => r.FeeNameKey).Distinct().OrderBy(x => x),
                "Date"  => _allRows.Select(r => r.MonthKey).Distinct().OrderByDescending(x => x),
                _       => Enumerable.Empty<string>()
            };
            foreach (var v in values)
                ActiveFilterValues.Add(v);
        }

        private void ClearFilters()
        {
            // Writes the backing fields directly so that the setters don't each refilter and reset
            // the page; notifications are then raised by hand and a single filter pass runs.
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

        // ── Filter + page ─────────────────────────────────────────────────

        private void ApplyFilterAndPage()
        {
            _filteredRows.Clear();

            IEnumerable<CollectionRowViewModel> query = _allRows;

            // Blank or whitespace search adds no condition; otherwise the trimmed text must
            // appear, case-insensitively, in student, fee or class name, or in the receipt digits.
            // Example: "12" matches receipts 120 and 3125, and a row without a receipt shows as 0.
            bool hasSearch = !string.IsNullOrWhiteSpace(_searchText);
            if (hasSearch)
            {
                var q = _searchText.Trim();
                query = query.Where(r =>
                    r.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    r.FeeName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    r.ClassName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    r.ReceiptNumber.ToString().Contains(q));
            }

            // A selected value filters only under Class, Fee or Date, by exact match on the row's
            // key for that mode; under None it is ignored.
            bool hasFilterValue = !string.IsNullOrEmpty(_selectedFilterValue);
            if (hasFilterValue)
            {
                query = _activeFilterMode switch
                {
                    "Class" => query.Where(r => r.ClassNameKey == _selectedFilterValue),
                    "Fee"   => query.Where(r => r.FeeNameKey == _selectedFilterValue),
                    "Date"  => query.Where(r => r.MonthKey == _selectedFilterValue),
                    _       => query
                };
            }

            // The deferred query runs only here, once per call.
            _filteredRows.AddRange(query);
            RowCount = _filteredRows.Count;
            RaiseEmptyState();

            // Example: 45 rows give ceil(2.25) = 3 pages; 0 rows still give 1, so the pager reads
            // "Page 1 of 1".
            var totalPages = Math.Max(1, (int)Math.Ceiling((double)_filteredRows.Count / PageSize));
            TotalPages = totalPages;
            // Example: on page 3 a filter that leaves 10 rows moves the page back to 1.
            if (CurrentPage > totalPages) CurrentPage = totalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            RefreshPagedSlice();
        }

        /// <summary>
        /// Recompute ShowEmptyState and notify. Call after _filteredRows changes
        /// or IsBusy changes. ShowEmptyAction reflects whether any data exists at all.
        /// </summary>
        private void RaiseEmptyState()
        {
            // Raises every property derived from IsBusy, _filteredRows or _allRows, since the view
            // reads them but nothing else notifies them.
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowEmptyAction));
            OnPropertyChanged(nameof(ShowClearFilters));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyHint));
        }

        /// <summary>
        /// Exactly one of this and ShowClearFilters is true whenever ShowEmptyState is: no loaded
        /// rows means nothing recorded, loaded rows with none passing means nothing matches.
        /// </summary>
        public bool ShowEmptyAction => ShowEmptyState && _allRows.Count == 0;

        public bool ShowClearFilters => ShowEmptyState && _allRows.Count > 0;

        public string EmptyTitle => _allRows.Count > 0
            ? _localization.Translate("FeeCollection_Empty_NoMatch_Title", "Nothing matches the current search or filter")
            : _localization.Translate("FeeCollection_Empty_Title", "Nothing recorded yet");

        public string EmptyHint => _allRows.Count > 0
            ? _localization.Translate("FeeCollection_Empty_NoMatch_Subtitle", "Try a different search term, or clear the filter.")
            : _localization.Translate("FeeCollection_Empty_Subtitle", string.Empty);

        private void RefreshPagedSlice()
        {
            PagedRows.Clear();
            // Example: page 3 skips 40 rows and takes up to 20, showing rows 41 to 45 of 45.
            var skip = (CurrentPage - 1) * PageSize;
            foreach (var row in _filteredRows.Skip(skip).Take(PageSize))
                PagedRows.Add(row);
            OnPropertyChanged(nameof(PagerLabel));
        }

        private void GoToPage(int page)
        {
            // Paging only reslices _filteredRows and never refilters; range is left to the command
            // enable checks.
            CurrentPage = page;
            RefreshPagedSlice();
        }

        private void ResetCollections()
        {
            // Used when no academic year is configured; clears both derived lists along with the
            // source rows so nothing stale stays bound.
            _allRows.Clear();
            _filteredRows.Clear();
            SummaryCards.Clear();
            PagedRows.Clear();
            RaiseEmptyState();
        }

        private void OnCollectFees()
        {
            // A fresh form in create mode on every click.
            var viewModel = BuildCollectFeesViewModel();
            var window = new CollectFeesWindow(viewModel);
            window.Owner = Application.Current?.MainWindow;
            // Subscribed before ShowDialog, which blocks until the window closes; each save starts
            // a reload whose task is discarded because LoadAsync reports its own errors in the
            // status line.
            viewModel.Saved += (_, _) => _ = LoadAsync();
            window.ShowDialog();
        }

        private void OnViewDetails(CollectionRowViewModel row)
        {
            if (row is null)
            {
                return;
            }

            // The details window needs both ids, and nothing reloads after it closes.
            if (row.StudentId.HasValue && row.ClassId.HasValue)
            {
                var detailsViewModel = new FeeCollectionDetailsViewModel(
                    row.StudentId.Value,
                    row.ClassId.Value,
                    row.StudentName,
                    row.ClassName,
                    row.StudentInitials,
                    row.AccentColor,
                    _collectionRepo,
                    _schoolFeeRepo,
                    _feeRepo,
                    _discountRepo,
                    _schoolContext,
                    _localization,
                    _receiptReport);

                var detailsWindow = new FeeCollectionDetailsWindow(detailsViewModel)
                {
                    Owner = Application.Current?.MainWindow
                };
                detailsWindow.ShowDialog();
                return;
            }

            // No student record available — fall back to edit mode, the single
            // existing action for opening a single collection row.
            var viewModel = BuildCollectFeesViewModel(editCollectionId: row.Id);
            var window = new CollectFeesWindow(viewModel)
            {
                Owner = Application.Current?.MainWindow
            };
            // As with a new collection, every save in this edit form reloads the page.
            viewModel.Saved += (_, _) => _ = LoadAsync();
            window.ShowDialog();
        }

        /// <summary>
        /// The collect-fees form is a create form AND an edit-a-collection
        /// form — opening one row with Edit loads the same form over that
        /// row's own collection id rather than a second dialog.
        /// </summary>
        private CollectFeesViewModel BuildCollectFeesViewModel(long? editCollectionId = null)
        {
            // The fee collection service is resolved via the service provider
            // rather than through this view model's constructor.
            var feeCollectionService = App.Services.GetService(typeof(LibraryFeeCollectionService)) as LibraryFeeCollectionService
                                       ?? throw new InvalidOperationException("IFeeCollectionService is not registered.");

            // A null id gives the create form, a row id the edit form over that collection; the
            // service is resolved on each call, and an unregistered service throws out of the
            // command that opened the form.
            return new CollectFeesViewModel(
                feeCollectionService,
                _collectionRepo,
                _schoolFeeRepo,
                _feeRepo,
                _studentRepo,
                _classRepo,
                _accountRepo,
                _discountRepo,
                _schoolContext,
                _localization,
                _receiptReport,
                editCollectionId);
        }

        private void OnEditCollection(CollectionRowViewModel row)
        {
            if (row is null)
            {
                return;
            }

            var viewModel = BuildCollectFeesViewModel(editCollectionId: row.Id);
            var window = new CollectFeesWindow(viewModel)
            {
                Owner = Application.Current?.MainWindow
            };
            // Reloads after each save so edited amounts show in both the rows and the summary
            // cards.
            viewModel.Saved += (_, _) => _ = LoadAsync();
            window.ShowDialog();
        }

        // ── Receipt report ────────────────────────────────────────────────

        /// <summary>
        /// Prints one row's receipt through <see cref="ReceiptReportViewModel"/>.
        /// </summary>
        private async Task OnPrintReceiptAsync(CollectionRowViewModel? row)
        {
            // A receipt number of 0, which a row gets when the collection had none, or a negative
            // number skips printing with no status change.
            if (row is null || row.ReceiptNumber <= 0) return;

            IsPrinting = true;
            StatusMessage = _localization.Translate("Receipt_Building", "Building receipt…");

            try
            {
                // Success restores the Ready status; any exception shows its message instead, and
                // IsPrinting is cleared in both cases.
                await _receiptReport.PrintAsync(row.ReceiptNumber);
                StatusMessage = _localization.Translate("FeeCollection_Status_Ready", "Ready.");
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsPrinting = false;
            }
        }
    }
}
