/*
 * Loads one school year's cash payments and shows them as a searchable, filterable and paged list,
 * with one total card per expense account. LoadAsync runs three repository queries at the same
 * time. It joins their results into rows and summary cards, then fills the shared lists on the UI
 * dispatcher. Search text, filter mode and filter value all feed ApplyFilterAndPage. That method
 * rebuilds _filteredRows from _allRows, sets the page count and current page, and refills
 * PagedRows. The record, view and edit actions open a modal PaymentWindow, and any save made there
 * reloads the whole page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance
{
    /// <summary>
    /// Page view model reached through navigation. Each visit reloads from the repositories, and
    /// leaving cancels any load still running.
    /// </summary>
    public class FinanceCashPaymentPageViewModel : PlaceholderSubmoduleViewModel, INavigable
    {
        private const int DefaultPageSize = 20;

        private readonly IPaymentRepository _paymentRepo;
        private readonly IAccountRepository _accountRepo;
        private readonly IEmployeeRepository _employeeRepo;
        private readonly IPayrollEntryRepository _entryRepo;
        private readonly ISalaryAdvanceRepository _advanceRepo;
        private readonly ICashPaymentService _paymentService;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        /// <summary>
        /// UI dispatcher captured when the view model is built. Collection updates after the
        /// awaited queries go through it.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        /// <summary>
        /// Token source for the latest load. It is replaced on each LoadAsync and cancelled when
        /// navigating away.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        private bool _isBusy;
        private string _statusMessage = string.Empty;
        private string? _selectedFilterValue;
        private PaymentRowViewModel? _selectedRow;
        private int _rowCount;

        /// <summary>
        /// Every row from the last successful load, newest first. This is the source for searching,
        /// filtering and building the filter-value lists.
        /// </summary>
        private readonly List<PaymentRowViewModel> _allRows = new();
        /// <summary>
        /// The rows left after search and filter, in the same order as _allRows. PagedRows is
        /// always a slice of this list.
        /// </summary>
        private readonly List<PaymentRowViewModel> _filteredRows = new();
        /// <summary>
        /// Replaced on every load, holding only accounts whose AccountType is exactly "Expense" or
        /// "Cash".
        /// </summary>
        private List<Account> _expenseAccounts = new();
        private List<Account> _cashAccounts = new();

        public FinanceCashPaymentPageViewModel(
            ILocalizationService localization,
            IPaymentRepository paymentRepo,
            IAccountRepository accountRepo,
            IEmployeeRepository employeeRepo,
            IPayrollEntryRepository entryRepo,
            ISalaryAdvanceRepository advanceRepo,
            ICashPaymentService paymentService,
            ISchoolContext schoolContext)
            : base(localization,
                   titleKey: "Submodule_Finance_CashPayment_Title",
                   subtitleKey: "Submodule_Finance_CashPayment_Subtitle",
                   iconKind: "CashMinus")
        {
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _paymentRepo = paymentRepo ?? throw new ArgumentNullException(nameof(paymentRepo));
            _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
            _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
            _entryRepo = entryRepo ?? throw new ArgumentNullException(nameof(entryRepo));
            _advanceRepo = advanceRepo ?? throw new ArgumentNullException(nameof(advanceRepo));
            _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            // CurrentDispatcher belongs to the thread running the constructor, so the view model
            // must be created on the UI thread.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            SummaryCards = new ObservableCollection<FeeSummaryCardViewModel>();
            PagedRows = new ObservableCollection<PaymentRowViewModel>();
            ActiveFilterValues = new ObservableCollection<string>();

            // LoadAsync returns at once while IsBusy is true, so refreshing during a load does
            // nothing.
            RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
            RecordPaymentCommand = new RelayCommand(_ => OnRecordPayment());
            // The command parameter is cast straight to PaymentRowViewModel, so the view must bind
            // a row (or null) as the parameter.
            ViewDetailsCommand = new RelayCommand(row => OnViewDetails((PaymentRowViewModel)row!));
            EditPaymentCommand = new RelayCommand(row => OnEditPayment((PaymentRowViewModel)row!));
            GoToNextPageCommand = new RelayCommand(_ => GoToPage(CurrentPage + 1), _ => CanGoNext);
            GoToPreviousPageCommand = new RelayCommand(_ => GoToPage(CurrentPage - 1), _ => CanGoPrevious);
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
            CycleFilterModeCommand = new RelayCommand(_ => CycleFilterMode());

            StatusMessage = _localization.Translate("CashPayment_Status_Ready", "Ready.");

            // Only the text that depends on the language is raised again. The status resets to
            // Ready only when idle, so a loading or error message stays until the load ends.
            _localization.LanguageChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(PagerLabel));
                OnPropertyChanged(nameof(FilterModeLabel));
                if (!IsBusy) StatusMessage = _localization.Translate("CashPayment_Status_Ready", "Ready.");
            };
        }

        #region Bindable properties

        public ObservableCollection<FeeSummaryCardViewModel> SummaryCards { get; }

        public bool IsBusy
        {
            get => _isBusy;
            // Busy state is part of ShowEmptyState, so every change re-raises all the empty-state
            // properties.
            private set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged(nameof(IsBusy)); RaiseEmptyState(); }
        }

        /// <summary>
        /// Two empty cases: no payments loaded at all, which offers the record action, or payments
        /// exist but search or filter hides them all, which offers clearing the filters.
        /// </summary>
        public bool ShowEmptyState => !_isBusy && _filteredRows.Count == 0;
        public bool ShowEmptyAction => ShowEmptyState && _allRows.Count == 0;
        public bool ShowClearFilters => ShowEmptyState && _allRows.Count > 0;
        public string EmptyTitle => _allRows.Count == 0
            ? _localization.Translate("CashPayment_Empty_Title", "Nothing recorded yet")
            : _localization.Translate("CashPayment_Empty_NoMatch_Title", "Nothing matches the current search or filter");
        public string EmptyHint => _allRows.Count == 0
            ? _localization.Translate("CashPayment_Empty_Subtitle", "")
            : _localization.Translate("CashPayment_Empty_NoMatch_Subtitle", "Try a different search term, or clear the filter.");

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

        private string _searchText = string.Empty;
        /// <summary>
        /// Each change goes back to page 1 and filters again at once, so every keystroke rebuilds
        /// _filteredRows.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        public ObservableCollection<string> ActiveFilterValues { get; }

        private string _activeFilterMode = "None";
        public string ActiveFilterMode
        {
            get => _activeFilterMode;
            // Changing the mode rebuilds ActiveFilterValues for the new mode. It does not re-apply
            // the filter itself.
            private set { SetField(ref _activeFilterMode, value); OnPropertyChanged(nameof(FilterModeLabel));
                OnPropertyChanged(nameof(IsFilterActive)); RefreshActiveFilterValues(); }
        }

        public string FilterModeLabel => _activeFilterMode switch
        {
            "Expense" => _localization.Translate("CashPayment_Filter_Expense", "By Account"),
            "Date" => _localization.Translate("CashPayment_Filter_Date", "By Month"),
            _ => "Filter",
        };

        public bool IsFilterActive => _activeFilterMode != "None";

        /// <summary>
        /// The order here sets the cycle used by CycleFilterMode.
        /// </summary>
        private static readonly string[] _filterModes = { "None", "Expense", "Date" };

        public string? SelectedFilterValue
        {
            get => _selectedFilterValue;
            // A null or empty value turns filtering off whatever the mode is. Any change goes back
            // to page 1.
            set
            {
                if (_selectedFilterValue == value) return;
                _selectedFilterValue = value;
                OnPropertyChanged(nameof(SelectedFilterValue));
                CurrentPage = 1;
                ApplyFilterAndPage();
            }
        }

        public PaymentRowViewModel? SelectedRow
        {
            get => _selectedRow;
            set => SetField(ref _selectedRow, value);
        }

        public ObservableCollection<PaymentRowViewModel> PagedRows { get; }

        public int PageSize => DefaultPageSize;

        private int _currentPage = 1;
        public int CurrentPage
        {
            get => _currentPage;
            // Raises only on a real change. ApplyFilterAndPage keeps the value between 1 and
            // TotalPages.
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
            private set { SetField(ref _totalPages, value); OnPropertyChanged(nameof(CanGoNext));
                OnPropertyChanged(nameof(CanGoPrevious)); OnPropertyChanged(nameof(PagerLabel)); }
        }

        /// <summary>
        /// These gate the next and previous commands, so GoToPage is only asked for pages in range.
        /// </summary>
        public bool CanGoNext => CurrentPage < TotalPages;
        public bool CanGoPrevious => CurrentPage > 1;

        public string PagerLabel => string.Format(_localization.Translate("CashPayment_Pager_Format", "Page {0} of {1}"), CurrentPage, TotalPages);

        public int RowCount { get => _rowCount; private set => SetField(ref _rowCount, value); }

        #endregion

        #region Commands

        public ICommand RefreshCommand { get; }
        public ICommand RecordPaymentCommand { get; }
        public ICommand ViewDetailsCommand { get; }
        public ICommand EditPaymentCommand { get; }
        public ICommand GoToNextPageCommand { get; }
        public ICommand GoToPreviousPageCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand CycleFilterModeCommand { get; }

        #endregion

        #region INavigable

        /// <summary>
        /// Every visit reloads, so edits made elsewhere show up when the user comes back.
        /// </summary>
        public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();

        public Task OnNavigatedFromAsync()
        {
            // Cancelling stops the load from filling the collections once its queries return.
            _loadCts?.Cancel();
            return Task.CompletedTask;
        }

        #endregion

        #region Data loading

        private async Task LoadAsync()
        {
            // A load already running is left alone and not restarted, unless it was cancelled by
            // navigating away; then a fresh load replaces it.
            if (IsBusy && _loadCts?.IsCancellationRequested != true) return;
            _loadCts?.Cancel();
            var cts = _loadCts = new CancellationTokenSource();
            var ct = cts.Token;

            IsBusy = true;
            StatusMessage = _localization.Translate("CashPayment_Status_Loading", "Loading payments...");

            try
            {
                // With no current school or year, the lists are emptied so stale data from an
                // earlier context does not stay on screen.
                if (!_schoolContext.IsInitialized)
                {
                    StatusMessage = _localization.Translate("CashPayment_Status_NoAcademicYear", "No current academic year is configured.");
                    ResetCollections();
                    return;
                }

                var schoolId = _schoolContext.CurrentSchoolId;
                var academicYearId = _schoolContext.CurrentAcademicYearId;

                // The three queries start before any await, so they run at the same time. The
                // token is not passed to them; it is only checked after all three finish.
                var paymentsTask = _paymentRepo.GetPaymentsBySchoolAsync(schoolId, academicYearId);
                var accountsTask = _accountRepo.GetAccountsBySchoolAsync(schoolId);
                var employeesTask = _employeeRepo.GetEmployeesWithUserAsync(schoolId, academicYearId);

                await Task.WhenAll(paymentsTask, accountsTask, employeesTask);
                ct.ThrowIfCancellationRequested();

                var payments = paymentsTask.Result;
                var accounts = accountsTask.Result;
                // An employee can appear more than once in the query result. Grouping by
                // EmployeeId keeps the first FullName for each, so ToDictionary never sees a
                // duplicate key.
                var employeeNames = employeesTask.Result
                    .GroupBy(e => e.EmployeeId)
                    .ToDictionary(g => g.Key, g => g.First().FullName);

                var salaryLabel = _localization.Translate("RecordPayment_Type_Salary", "Salary payment");
                var advanceLabel = _localization.Translate("RecordPayment_Type_Advance", "Salary advance");

                _expenseAccounts = accounts.Where(a => a.AccountType == "Expense").ToList();
                _cashAccounts = accounts.Where(a => a.AccountType == "Cash").ToList();

                // Account Ids must be unique within each type, or ToDictionary throws and the load
                // ends in the error path.
                var expenseById = _expenseAccounts.ToDictionary(a => a.Id, a => a.AccountName);
                var cashById = _cashAccounts.ToDictionary(a => a.Id, a => a.AccountName);

                // Rows are sorted newest date first, then by higher voucher number. A missing
                // voucher becomes 0, an account not found shows "—", and a payment with no
                // employee or an unknown employee gets a null payee.
                var rows = payments
                    .OrderByDescending(p => p.TransactionDate)
                    .ThenByDescending(p => p.VoucherNumber)
                    .Select(p => new PaymentRowViewModel(
                        id: p.Id,
                        voucherNumber: p.VoucherNumber ?? 0,
                        expenseAccountId: p.ExpenseAccount,
                        cashAccountId: p.CashAccount,
                        expenseAccountName: expenseById.TryGetValue(p.ExpenseAccount, out var ea) ? ea : "—",
                        cashAccountName: cashById.TryGetValue(p.CashAccount, out var ca) ? ca : "—",
                        amountPaid: p.AmountPaid,
                        transactionDate: p.TransactionDate,
                        transactionDetails: p.TransactionDetails,
                        paymentType: p.PaymentType,
                        payeeName: p.EmployeeId.HasValue && employeeNames.TryGetValue(p.EmployeeId.Value, out var name) ? name : null,
                        salaryLabel: salaryLabel,
                        advanceLabel: advanceLabel))
                    .ToList();

                // One card per expense account name, so all rows showing "—" share one card. Each
                // card's index is its group's position in first-appearance order, taken before the
                // cards are sorted by total, highest first.
                var summaries = rows
                    .GroupBy(r => r.ExpenseAccountName)
                    .Select((g, i) => new FeeSummaryCardViewModel(
                        g.Key,
                        g.Sum(r => r.AmountPaid),
                        g.Count(),
                        i))
                    .OrderByDescending(s => s.TotalAmount)
                    .ToList();

                // The collections are bound to the view, so they are changed only on the
                // dispatcher.
                await _dispatcher.InvokeAsync(() =>
                {
                    _allRows.Clear();
                    _allRows.AddRange(rows);
                    SummaryCards.Clear();
                    foreach (var s in summaries) SummaryCards.Add(s);

                    RefreshActiveFilterValues();
                    ApplyFilterAndPage();

                    StatusMessage = _localization.Translate("CashPayment_Status_Ready", "Ready.");
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any failure other than cancellation leaves the earlier rows in place and shows
                // the exception message.
                StatusMessage = "Error loading payments: " + ex.Message;
            }
            finally
            {
                // Runs on success, cancellation, error and the early return alike, so the page
                // never stays busy. A replaced load leaves the busy state to the newer one.
                if (ReferenceEquals(_loadCts, cts)) IsBusy = false;
            }
        }

        #endregion

        #region Filtering / Paging

        private void CycleFilterMode()
        {
            // Always move forward one step (None → Expense → Date → None); clears the selected value.
            var idx = Array.IndexOf(_filterModes, _activeFilterMode);
            // Wraps around with modulo: from "Date" (index 2), (2+1)%3 gives 0, which is "None". A
            // mode not in the array gives IndexOf −1, which also lands on "None".
            ActiveFilterMode = _filterModes[(idx + 1) % _filterModes.Length];
            // If a value was selected, clearing it runs ApplyFilterAndPage through the setter. If
            // not, the rows shown stay the same.
            SelectedFilterValue = null;
        }

        private void RefreshActiveFilterValues()
        {
            ActiveFilterValues.Clear();

            // Account keys are sorted ascending and month keys descending, so the latest month
            // comes first.
            IEnumerable<string> values = _activeFilterMode switch
            {
                "Expense" => _allRows.Select(r => r.ExpenseAccountKey).Distinct().OrderBy(x => x),
                "Date" => _allRows.Select(r => r.MonthKey).Distinct().OrderByDescending(x => x),
                _ => Enumerable.Empty<string>(),
            };

            foreach (var v in values) ActiveFilterValues.Add(v);
        }

        private void ClearFilters()
        {
            // The backing fields are written directly so the setters do not each rerun
            // ApplyFilterAndPage. Change events are raised by hand, and the filter runs once at
            // the end.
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

        private void ApplyFilterAndPage()
        {
            _filteredRows.Clear();
            IEnumerable<PaymentRowViewModel> q = _allRows;

            // A search of only whitespace is ignored. Otherwise the trimmed text is matched
            // without regard to case against names, details and payee, and as a plain substring of
            // the voucher number, so "12" finds voucher 312.
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                var s = _searchText.Trim();
                q = q.Where(r =>
                    r.ExpenseAccountName.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                    r.CashAccountName.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                    (r.TransactionDetails?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    r.PayeeName.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                    r.VoucherNumber.ToString().Contains(s));
            }

            // A selected value counts only under the matching mode. With mode "None" it is
            // ignored.
            if (!string.IsNullOrEmpty(_selectedFilterValue))
            {
                q = _activeFilterMode switch
                {
                    "Expense" => q.Where(r => r.ExpenseAccountKey == _selectedFilterValue),
                    "Date" => q.Where(r => r.MonthKey == _selectedFilterValue),
                    _ => q,
                };
            }

            _filteredRows.AddRange(q);
            RowCount = _filteredRows.Count;
            RaiseEmptyState();

            // The page count is never below 1. For example, 45 rows at 20 per page give ceil(2.25)
            // = 3 pages, and 0 rows give Max(1, 0) = 1. If the filter shrinks the list,
            // CurrentPage is pulled back to the last page.
            var total = TotalPages = Math.Max(1, (int)Math.Ceiling(_filteredRows.Count / (double)PageSize));
            if (CurrentPage > total) CurrentPage = total;
            if (CurrentPage < 1) CurrentPage = 1;

            RefreshPagedSlice();
        }

        private void RefreshPagedSlice()
        {
            PagedRows.Clear();
            // On page 3 with 45 rows, skip is 40 and Take returns the last 5 rows.
            var skip = (CurrentPage - 1) * PageSize;
            foreach (var row in _filteredRows.Skip(skip).Take(PageSize))
                PagedRows.Add(row);
            OnPropertyChanged(nameof(PagerLabel));
        }

        private void GoToPage(int page)
        {
            // The page is not clamped here. Callers rely on the command gates, and the setter
            // raises the pager properties.
            CurrentPage = page;
            RefreshPagedSlice();
        }

        private void ResetCollections()
        {
            // Search text, filter mode, filter values and the current page are left as they are.
            // Only the data and the visible lists are emptied.
            _allRows.Clear(); _filteredRows.Clear();
            SummaryCards.Clear(); PagedRows.Clear();
            RaiseEmptyState();
        }

        #endregion

        #region Record actions

        /// <summary>
        /// A null id opens the form for a new payment; a given id loads that payment into the form.
        /// </summary>
        private RecordPaymentViewModel BuildRecordPaymentViewModel(long? editPaymentId = null)
            => new RecordPaymentViewModel(_paymentRepo, _accountRepo, _employeeRepo, _entryRepo, _advanceRepo, _paymentService, _schoolContext, _localization, editPaymentId);

        private void OnRecordPayment()
        {
            var viewModel = BuildRecordPaymentViewModel();
            // The window is owned by the main window when there is one, so the dialog stays on top
            // of it.
            var window = new PaymentWindow(viewModel)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            // The reload is started and not awaited. If a load is still running, that call returns
            // without reloading.
            viewModel.Saved += (_, _) => _ = LoadAsync();
            window.ShowDialog();
        }

        private void OnViewDetails(PaymentRowViewModel row)
        {
            if (row is null) return;

            // Opens the same form with the payment's id as the edit path does, so saving from here
            // also triggers a reload.
            var viewModel = BuildRecordPaymentViewModel(editPaymentId: row.Id);
            var window = new PaymentWindow(viewModel)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            viewModel.Saved += (_, _) => _ = LoadAsync();
            window.ShowDialog();
        }

        private void OnEditPayment(PaymentRowViewModel row)
        {
            if (row is null) return;

            var viewModel = BuildRecordPaymentViewModel(editPaymentId: row.Id);
            var window = new PaymentWindow(viewModel)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            viewModel.Saved += (_, _) => _ = LoadAsync();
            window.ShowDialog();
        }

        #endregion
    }
}
