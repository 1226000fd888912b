/*
 * Loads one school year's non-fee receipts and the school's accounts, turns each receipt into a
 * row with readable account names, and builds one total card per income source. LoadAsync fills
 * _allRows once per load. ApplyFilterAndPage narrows it by search text and the chosen filter value
 * into _filteredRows. RefreshPagedSlice then copies one page of that list into PagedRows for the
 * view. Record, edit and delete go through a modal editor or the repository and then reload
 * everything, while printing hands the receipt number to the report view model.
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
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Reports;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance
{
    /// <summary>
    /// Administrative &amp; Finance -&gt; Other Income. Lists money the school has
    /// received that is NOT school fees: a grant, a donation, the sale of uniforms
    /// or an old desk, and so on. Every entry is a collection row. The page also
    /// shows: a summary card per income source, a paged, searchable ledger, and
    /// the add / edit / delete editor.
    /// </summary>
    public class FinanceOtherIncomePageViewModel : PlaceholderSubmoduleViewModel, INavigable
    {
        /// <summary>
        /// Rows shown per page; 45 matching rows make pages of 20, 20 and 5.
        /// </summary>
        private const int DefaultPageSize = 20;

        // --- dependencies -------------------------------------------------
        private readonly ICollectionRepository _collectionRepo;
        private readonly IAccountRepository _accountRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        private readonly IUserSessionService _session;
        private readonly OtherIncomeReceiptReportViewModel _receiptReport;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Replaced on every load and cancelled on navigation away, so a fetch that finishes late
        /// is not applied to the page.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        // --- state --------------------------------------------------------
        private bool _isBusy;
        private string _statusMessage;
        private bool _isPrinting;
        /// <summary>
        /// Every row of the current year as last loaded; search and filters never remove anything
        /// from it.
        /// </summary>
        private readonly List<OtherIncomeRowViewModel> _allRows = new();
        /// <summary>
        /// The subset of _allRows matching the search and the filter; the total, row count, page
        /// count and empty state all read from it.
        /// </summary>
        private readonly List<OtherIncomeRowViewModel> _filteredRows = new();

        // The income categories and the cash / bank accounts, loaded once with the
        // rows so the editor opens instantly without another round-trip.
        private List<Account> _incomeAccounts = new();
        /// <summary>
        /// Replaced on each load and passed to the editor; before the first load both lists are
        /// empty.
        /// </summary>
        private List<Account> _cashAccounts = new();

        private string _searchText = string.Empty;
        /// <summary>
        /// Must be one of the _filterModes entries, because CycleFilterMode looks the current value
        /// up there and the switches compare against these exact strings.
        /// </summary>
        private string _activeFilterMode = "None";     // None | Source | Date
        /// <summary>
        /// Null or empty means no chip is picked, so ApplyFilterAndPage does not narrow the rows by
        /// source or month.
        /// </summary>
        private string? _selectedFilterValue;
        private OtherIncomeRowViewModel? _selectedRow;
        private int _currentPage = 1;
        private int _totalPages = 1;
        private int _rowCount;

        // Filter-chip cycle order.
        private static readonly string[] _filterModes = { "None", "Source", "Date" };

        public FinanceOtherIncomePageViewModel(
            ILocalizationService localization,
            ICollectionRepository collectionRepo,
            IAccountRepository accountRepo,
            ISchoolContext schoolContext,
            IUserSessionService session,
            OtherIncomeReceiptReportViewModel receiptReport)
            : base(
                localization,
                "Submodule_Finance_OtherIncome_Title",
                "Submodule_Finance_OtherIncome_Subtitle",
                "CashMultiple",
                null)
        {
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
            _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _receiptReport = receiptReport ?? throw new ArgumentNullException(nameof(receiptReport));
            // Captures the dispatcher of the constructing thread, so LoadAsync can apply its
            // collection changes on that thread after awaiting the repositories.
            _dispatcher = Dispatcher.CurrentDispatcher;

            SummaryCards = new ObservableCollection<FeeSummaryCardViewModel>();
            PagedRows = new ObservableCollection<OtherIncomeRowViewModel>();
            ActiveFilterValues = new ObservableCollection<string>();

            RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
            // Record, edit and delete are enabled only with the manage permission, while printing
            // a receipt is not gated.
            RecordIncomeCommand = new RelayCommand(_ => OnRecord(), _ => CanManage);
            EditIncomeCommand = new RelayCommand(r => OnEdit(r as OtherIncomeRowViewModel), _ => CanManage);
            DeleteIncomeCommand = new AsyncRelayCommand(r => OnDeleteAsync(r as OtherIncomeRowViewModel), _ => CanManage);
            PrintReceiptCommand = new AsyncRelayCommand(r => OnPrintReceiptAsync(r as OtherIncomeRowViewModel));
            GoToNextPageCommand = new RelayCommand(_ => GoToPage(CurrentPage + 1), _ => CanGoNext);
            GoToPreviousPageCommand = new RelayCommand(_ => GoToPage(CurrentPage - 1), _ => CanGoPrevious);
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
            CycleFilterModeCommand = new RelayCommand(_ => CycleFilterMode());

            StatusMessage = _localization.Translate("OtherIncome_Status_Ready", "Ready.");

            // Re-raise the translated labels when the UI language changes.
            _localization.LanguageChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(PagerLabel));
                OnPropertyChanged(nameof(FilterModeLabel));
                // Skipped while a load runs, so the loading message is not replaced by "Ready."
                // partway through.
                if (!IsBusy) StatusMessage = _localization.Translate("OtherIncome_Status_Ready", "Ready.");
            };
        }

        // --- permissions --------------------------------------------------
        /// <summary>Record, edit and delete.</summary>
        public bool CanManage => _session.HasPermission("MANAGE_OTHER_INCOME");

        // --- summary cards ------------------------------------------------
        public ObservableCollection<FeeSummaryCardViewModel> SummaryCards { get; }

        /// <summary>
        /// Sums _filteredRows rather than _allRows, so the total follows the current search and
        /// filter; ApplyFilterAndPage raises it after each pass.
        /// </summary>
        public string TotalText =>
            string.Format(_localization.Translate("OtherIncome_Total_Format", "{0:N0} FCFA received"),
                _filteredRows.Sum(r => r.Amount));

        // --- page state ---------------------------------------------------
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                // The empty-state flags depend on _isBusy, so they are re-raised here; otherwise
                // the empty panel could show during a load or stay hidden after one.
                RaiseEmptyState();
            }
        }

        public bool ShowEmptyState => !_isBusy && _filteredRows.Count == 0;
        /// <summary>
        /// The "record one" prompt appears only when the year has no entries at all and the user
        /// may manage them.
        /// </summary>
        public bool ShowEmptyAction => ShowEmptyState && _allRows.Count == 0 && CanManage;
        /// <summary>
        /// The clear-filters action appears when entries exist but the search or filter hides all
        /// of them.
        /// </summary>
        public bool ShowClearFilters => ShowEmptyState && _allRows.Count > 0;

        /// <summary>"Nothing recorded at all" vs "nothing matches this search".</summary>
        public string EmptyTitle => _allRows.Count == 0
            ? _localization.Translate("OtherIncome_Empty_Title", "No other income recorded yet")
            : _localization.Translate("OtherIncome_Empty_NoMatch_Title", "Nothing matches the current search or filter");

        public string EmptyHint => _allRows.Count == 0
            ? _localization.Translate("OtherIncome_Empty_Hint",
                "Record money that is not school fees, such as a grant or the sale of uniforms.")
            : _localization.Translate("OtherIncome_Empty_NoMatch_Hint",
                "Try a different search term, or clear the filter.");

        /// <summary>
        /// These are computed properties with no backing fields, so every change to _isBusy,
        /// _allRows or _filteredRows must be followed by this call.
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
        public bool IsPrinting { get => _isPrinting; private set => SetField(ref _isPrinting, value); }

        // --- search + filter ----------------------------------------------
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // A new search always starts on the first page; ApplyFilterAndPage then recomputes
                // the page count.
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        public ObservableCollection<string> ActiveFilterValues { get; }

        public string ActiveFilterMode
        {
            get => _activeFilterMode;
            private set
            {
                // The label, the active flag and the chip list are raised and rebuilt on every
                // assignment, whether or not the mode changed.
                SetField(ref _activeFilterMode, value);
                OnPropertyChanged(nameof(FilterModeLabel));
                OnPropertyChanged(nameof(IsFilterActive));
                RefreshActiveFilterValues();
            }
        }

        public string FilterModeLabel => _activeFilterMode switch
        {
            "Source" => _localization.Translate("OtherIncome_Filter_Source", "By Account"),
            "Date" => _localization.Translate("OtherIncome_Filter_Date", "By Month"),
            _ => _localization.Translate("Common_Filter", "Filter"),
        };

        public bool IsFilterActive => _activeFilterMode != "None";

        public string? SelectedFilterValue
        {
            get => _selectedFilterValue;
            set
            {
                // Page reset and refiltering run only when the value really changes, so
                // re-selecting the same chip costs nothing.
                if (_selectedFilterValue == value) return;
                _selectedFilterValue = value;
                OnPropertyChanged(nameof(SelectedFilterValue));
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        // --- selection ----------------------------------------------------
        public OtherIncomeRowViewModel? SelectedRow
        {
            get => _selectedRow;
            set => SetField(ref _selectedRow, value);
        }

        // --- pagination ---------------------------------------------------
        public ObservableCollection<OtherIncomeRowViewModel> PagedRows { get; }

        public int PageSize => DefaultPageSize;

        public int CurrentPage
        {
            get => _currentPage;
            // The setter only raises the pager properties and does not reload PagedRows, so
            // callers must call RefreshPagedSlice afterwards, as GoToPage and ApplyFilterAndPage
            // do.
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

        public int TotalPages
        {
            get => _totalPages;
            private set
            {
                // Changing the page count changes whether Next and Previous are enabled, so those
                // flags are raised with it.
                SetField(ref _totalPages, value);
                OnPropertyChanged(nameof(CanGoNext));
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(PagerLabel));
            }
        }

        /// <summary>
        /// On page 3 of 3, Next is disabled; on page 1, Previous is disabled; with one page, both
        /// are.
        /// </summary>
        public bool CanGoNext => CurrentPage < TotalPages;
        public bool CanGoPrevious => CurrentPage > 1;

        public string PagerLabel => string.Format(
            _localization.Translate("OtherIncome_Pager_Format", "Page {0} of {1}"), CurrentPage, TotalPages);

        /// <summary>
        /// Counts the filtered rows, not all rows for the year.
        /// </summary>
        public int RowCount { get => _rowCount; private set => SetField(ref _rowCount, value); }

        // --- commands -----------------------------------------------------
        public ICommand RefreshCommand { get; }
        public ICommand RecordIncomeCommand { get; }
        public ICommand EditIncomeCommand { get; }
        public ICommand DeleteIncomeCommand { get; }
        public ICommand PrintReceiptCommand { get; }
        public ICommand GoToNextPageCommand { get; }
        public ICommand GoToPreviousPageCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand CycleFilterModeCommand { get; }

        // --- navigation ---------------------------------------------------
        public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();

        public Task OnNavigatedFromAsync()
        {
            // Only marks the current load as cancelled; the repository calls get no token, so they
            // finish, but LoadAsync discards their results at its cancellation check.
            _loadCts?.Cancel();
            return Task.CompletedTask;
        }

        // --- data load ----------------------------------------------------
        private async Task LoadAsync()
        {
            // A load already in progress wins, so Refresh, or the reload after an edit or delete,
            // does nothing while IsBusy is true, unless that load has been cancelled.
            if (IsBusy && !(_loadCts?.IsCancellationRequested ?? false)) return;

            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            IsBusy = true;
            StatusMessage = _localization.Translate("OtherIncome_Status_Loading", "Loading other income...");

            try
            {
                if (!_schoolContext.IsInitialized)
                {
                    StatusMessage = _localization.Translate("OtherIncome_Status_NoAcademicYear",
                        "No current academic year is configured.");
                    // Without a school context there is nothing to query, so the lists are
                    // emptied; the finally block still clears IsBusy.
                    ResetCollections();
                    return;
                }

                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId = _schoolContext.CurrentAcademicYearId;

                // Both queries are started before either is awaited, so they run at the same time.
                var incomeTask = _collectionRepo.GetOtherIncomeAsync(schoolId, yearId);
                var accountsTask = _accountRepo.GetAccountsBySchoolAsync(schoolId);
                await Task.WhenAll(incomeTask, accountsTask);
                // This is the only cancellation check, placed after the fetch and before any state
                // is replaced.
                ct.ThrowIfCancellationRequested();

                // Both tasks have completed by now, so Result does not block; a failed query has
                // already thrown at WhenAll.
                var accounts = accountsTask.Result;
                // Accounts of any other type are dropped, so they are neither offered in the
                // editor nor used to name rows.
                _incomeAccounts = accounts.Where(a => a.AccountType == "Revenue").ToList();
                _cashAccounts = accounts.Where(a => a.AccountType == "Cash").ToList();

                // ToDictionary throws on a duplicate Id, which ends in the load-failed message.
                var incomeById = _incomeAccounts.ToDictionary(a => a.Id, a => a.AccountName);
                var cashById = _cashAccounts.ToDictionary(a => a.Id, a => a.AccountName);
                // Used as the name when a receipt has no income account or points at an account
                // not in the lists above.
                var unknown = _localization.Translate("Common_Dash", "—");

                // Rows whose income account is unknown all share the dash name, so they form one
                // card. The cards take their colour index in the order the groups were first met
                // and are sorted by total only afterwards. For example, with groups totalling
                // 50,000 then 200,000, the 200,000 card shows first but keeps colour index 1.
                var rows = incomeTask.Result.Select(c => new OtherIncomeRowViewModel(
                        c,
                        c.IncomeAccount is { } incomeId && incomeById.TryGetValue(incomeId, out var income) ? income : unknown,
                        cashById.TryGetValue(c.CashAccount, out var cash) ? cash : unknown))
                    .ToList();

                // One card per income category, so the total per source is visible at a glance.
                var summaries = rows
                    .GroupBy(r => r.IncomeAccountName)
                    .Select((g, i) => new FeeSummaryCardViewModel(
                        feeName: g.Key,
                        totalAmount: g.Sum(r => r.Amount),
                        txCount: g.Count(),
                        index: i,
                        ratio: 0,
                        subtitle: "",
                        displayText: null))
                    .OrderByDescending(s => s.TotalAmount)
                    .ToList();

                // Bound collections are replaced on the dispatcher thread. _allRows is filled
                // first because the chip list and the filter both read it.
                await _dispatcher.InvokeAsync(() =>
                {
                    _allRows.Clear();
                    _allRows.AddRange(rows);
                    SummaryCards.Clear();
                    foreach (var s in summaries) SummaryCards.Add(s);

                    RefreshActiveFilterValues();
                    ApplyFilterAndPage();
                    StatusMessage = _localization.Translate("OtherIncome_Status_Ready", "Ready.");
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Rows and cards from the previous successful load are left in place; only the
                // status shows the error.
                StatusMessage = string.Format(_localization.Translate("OtherIncome_Status_LoadFailed",
                    "Could not load other income: {0}"), ex.Message);
            }
            finally
            {
                if (_loadCts?.Token == ct) IsBusy = false;
            }
        }

        // --- filter mode cycle --------------------------------------------
        private void CycleFilterMode()
        {
            // Steps None to Source to Date and back to None; an unknown mode gives index -1 and so
            // becomes None.
            var idx = Array.IndexOf(_filterModes, _activeFilterMode);
            ActiveFilterMode = _filterModes[(idx + 1) % _filterModes.Length];
            // Clears the old chip, because a source name means nothing as a month; this also
            // refilters if a chip was picked.
            SelectedFilterValue = null;
        }

        /// <summary>
        /// Builds the chip list for the active mode: income accounts (only those
        /// that have at least one receipt, so no empty choice is offered) or the
        /// months the entries fall in.
        /// </summary>
        private void RefreshActiveFilterValues()
        {
            ActiveFilterValues.Clear();
            // Sources are sorted by name ascending and months by MonthKey text descending; in None
            // mode the list stays empty.
            IEnumerable<string> values = _activeFilterMode switch
            {
                "Source" => _allRows.Select(r => r.IncomeAccountName).Distinct().OrderBy(x => x),
                "Date" => _allRows.Select(r => r.MonthKey).Distinct().OrderByDescending(x => x),
                _ => Enumerable.Empty<string>(),
            };
            foreach (var v in values) ActiveFilterValues.Add(v);
        }

        private void ClearFilters()
        {
            // Backing fields are written directly so the setters do not each refilter;
            // notifications are raised by hand and the filter runs once at the end.
            _searchText = string.Empty;
            _activeFilterMode = "None";
            _selectedFilterValue = null;
            ActiveFilterValues.Clear();
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(ActiveFilterMode));
            OnPropertyChanged(nameof(IsFilterActive));
            OnPropertyChanged(nameof(SelectedFilterValue));
            CurrentPage = 1;
            ApplyFilterAndPage();
        }

        /// <summary>
        /// Rebuilds _filteredRows from _allRows in three steps: search, then the chip filter, then
        /// page clamping and slicing, with the dependent labels raised last.
        /// </summary>
        private void ApplyFilterAndPage()
        {
            _filteredRows.Clear();

            IEnumerable<OtherIncomeRowViewModel> q = _allRows;

            // A blank or whitespace-only search matches everything; otherwise the trimmed text is
            // matched case-insensitively against both account names, the payer and the details,
            // and as a plain substring of the receipt number's digits.
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                var needle = _searchText.Trim();
                q = q.Where(r =>
                    r.IncomeAccountName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    r.CashAccountName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    r.PayerName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    (r.Details?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    r.ReceiptNumber.ToString().Contains(needle));
            }

            // A leftover value is ignored unless the mode is Source or Date, so in None mode the
            // rows pass unchanged.
            if (!string.IsNullOrEmpty(_selectedFilterValue))
            {
                q = _activeFilterMode switch
                {
                    "Source" => q.Where(r => r.IncomeAccountName == _selectedFilterValue),
                    "Date" => q.Where(r => r.MonthKey == _selectedFilterValue),
                    _ => q,
                };
            }

            // The query is lazy until this point; it is read once here, so later changes to the
            // search do not alter this list.
            _filteredRows.AddRange(q);
            RowCount = _filteredRows.Count;

            // 41 rows give 41/20 = 2.05, rounded up to 3 pages; 0 rows still give 1 page, so the
            // label reads "Page 1 of 1".
            var totalPages = Math.Max(1, (int)Math.Ceiling(_filteredRows.Count / (double)PageSize));
            TotalPages = totalPages;
            // Keeps the current page in range when a narrower search leaves fewer pages, e.g. from
            // page 5 down to page 2.
            if (CurrentPage > totalPages) CurrentPage = totalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            RefreshPagedSlice();
            OnPropertyChanged(nameof(TotalText));
            RaiseEmptyState();
        }

        private void RefreshPagedSlice()
        {
            PagedRows.Clear();
            // Page 3 skips 40 rows and takes up to 20, so 45 matching rows leave rows 41 to 45 on
            // it.
            var skip = (CurrentPage - 1) * PageSize;
            foreach (var r in _filteredRows.Skip(skip).Take(PageSize))
                PagedRows.Add(r);
            OnPropertyChanged(nameof(PagerLabel));
        }

        private void GoToPage(int page)
        {
            // There is no bounds check here; the Next and Previous commands are enabled only while
            // CanGoNext or CanGoPrevious holds.
            CurrentPage = page;
            RefreshPagedSlice();
        }

        /// <summary>
        /// The filter state is left unchanged; only the data and the empty state are cleared.
        /// </summary>
        private void ResetCollections()
        {
            _allRows.Clear();
            _filteredRows.Clear();
            SummaryCards.Clear();
            PagedRows.Clear();
            RaiseEmptyState();
        }

        // --- record / edit / delete ---------------------------------------
        /// <summary>Opens the editor for a new entry.</summary>
        private void OnRecord() => OpenEditor(null);

        /// <summary>Opens the editor for an existing entry.</summary>
        private void OnEdit(OtherIncomeRowViewModel? row)
        {
            // A null parameter, for example a command bound with no row, opens nothing.
            if (row is not null) OpenEditor(row.Model);
        }

        /// <summary>
        /// Resolves the editor VM (so its own dependencies are injected), hands it
        /// the entry and the account lists, and shows it as a modal dialog.
        /// </summary>
        private void OpenEditor(Collection? existing)
        {
            // If the editor view model is not registered, GetService returns null and nothing
            // opens.
            if (App.Services.GetService(typeof(RecordOtherIncomeViewModel)) is not RecordOtherIncomeViewModel vm) return;

            // Hands over the account lists from the last load, so the editor does no fetch of its
            // own; null means a new entry.
            vm.Initialize(existing, _incomeAccounts, _cashAccounts);

            var dialog = new OtherIncomeWindow(vm) { Owner = Application.Current?.MainWindow };
            // Reloads only when the dialog returns true. The task is discarded, which is
            // acceptable because LoadAsync catches its own errors.
            if (dialog.ShowDialog() == true)
                _ = LoadAsync();
        }

        private async Task OnDeleteAsync(OtherIncomeRowViewModel? row)
        {
            if (row is null) return;

            // Shows the row's formatted amount and payer, so the user can see which receipt is
            // about to be removed.
            var ask = string.Format(_localization.Translate("OtherIncome_Confirm_Delete",
                "Delete the receipt for {0} from {1}? This cannot be undone."), row.AmountText, row.PayerName);
            if (MessageBox.Show(ask,
                    _localization.Translate("OtherIncome_Confirm_DeleteTitle", "Delete entry"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // Deletes within the current school, then reloads so the rows, cards and pages all
                // drop the entry together.
                await _collectionRepo.DeleteCollectionAsync(_schoolContext.CurrentSchoolId, row.Id);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // On failure nothing is reloaded, so the row stays listed.
                StatusMessage = string.Format(
                    _localization.Translate("OtherIncome_Status_DeleteFailed", "Could not delete: {0}"), ex.Message);
            }
        }

        // --- print receipt ------------------------------------------------
        private async Task OnPrintReceiptAsync(OtherIncomeRowViewModel? row)
        {
            // Declared with using, so the scope is disposed on every exit path, including the
            // early return below.
            using var busy = ZalsaRen.Windows.Services.Busy.Begin(null, false);
            // Returns without printing when there is no row or the entry has no receipt number.
            if (row?.Model.ReceiptNumber is not { } number) return;

            IsPrinting = true;
            StatusMessage = _localization.Translate("OtherIncome_Status_Printing", "Building the receipt...");
            try
            {
                // Only the receipt number is passed; the report view model builds and prints the
                // receipt from it.
                await _receiptReport.PrintAsync(number);
                StatusMessage = _localization.Translate("OtherIncome_Status_Ready", "Ready.");
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(
                    _localization.Translate("OtherIncome_Status_PrintFailed", "Could not print the receipt: {0}"), ex.Message);
            }
            finally
            {
                // Cleared in finally, so a failed print still leaves IsPrinting false.
                IsPrinting = false;
            }
        }
    }
}
