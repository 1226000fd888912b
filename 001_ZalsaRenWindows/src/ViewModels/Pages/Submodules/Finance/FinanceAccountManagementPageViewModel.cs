/*
 * Loads one school's ledger accounts into a full list, filters that list by type and search text
 * into a second list, and shows a fixed-size page of the result through bound collections.
 * LoadAsync is the only path that refills the full list and rebuilds the per-type summary cards. A
 * filter or search change reruns ApplyFilter, while moving between pages only takes a new slice.
 * Add, edit and import open modal windows and reload after a save or import, and delete asks for
 * confirmation before calling the repository and reloading. One cancellation source, replaced on
 * each load, lets leaving the page stop a pending load from applying its results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.AccountImport;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

/// <summary>
/// Holds three row lists in sequence: every account, the rows that pass the filters, and the rows
/// on the current page.
/// </summary>
public class FinanceAccountManagementPageViewModel
    : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly IAccountRepository _accountRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// The dispatcher is captured at construction, so the view model must be created on the UI
    /// thread; load results are applied through it.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    private const int DefaultPageSize = 20;
    /// <summary>
    /// Replaced on every load and cancelled by the next load or by navigating away, so a stale
    /// fetch never writes its rows.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private int _rowCount;
    /// <summary>
    /// Both null and the first entry of AccountTypeFilters mean "all types" to ApplyFilter.
    /// </summary>
    private string? _selectedTypeFilter;

    /// <summary>
    /// Filled only by LoadAsync and already sorted by account code, so the filtered list and the
    /// page keep that order.
    /// </summary>
    private readonly List<AccountRowViewModel> _allRows = new();
    /// <summary>
    /// Holds the subset of _allRows that passes the type and search filters; PagedRows is a slice
    /// of it.
    /// </summary>
    private readonly List<AccountRowViewModel> _filteredRows = new();
    private int _currentPage = 1;
    private int _totalPages = 1;
    private string _searchText = string.Empty;

    public FinanceAccountManagementPageViewModel(
        ILocalizationService localization,
        IAccountRepository accountRepo,
        ISchoolContext schoolContext)
        : base(localization, "Submodule_Finance_AccountManagement_Title",
               "Submodule_Finance_AccountManagement_Subtitle",
               "BankTransfer", "finance.accounts")
    {
        _localization = localization ?? throw new System.ArgumentNullException(nameof(localization));
        _accountRepo = accountRepo ?? throw new System.ArgumentNullException(nameof(accountRepo));
        _schoolContext = schoolContext ?? throw new System.ArgumentNullException(nameof(schoolContext));
        _dispatcher = Dispatcher.CurrentDispatcher;

        PagedRows = new ObservableCollection<AccountRowViewModel>();
        SummaryCards = new ObservableCollection<AccountTypeSummaryCardViewModel>();

        // Entry 0 is the localized "all" label, and ApplyFilter compares against entry 0 rather
        // than a fixed string so the label can change language. The other entries are raw type
        // names that must match AccountType exactly, so they are not translated.
        AccountTypeFilters = new ObservableCollection<string>
        {
            _localization.Translate("AccountManagement_Filter_All", "All Types")
        };
        foreach (var type in new[] { "Assets", "Liability", "Third Party", "Cash", "Expense", "Revenue" })
            AccountTypeFilters.Add(type);
        _selectedTypeFilter = null;

        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        AddAccountCommand = new RelayCommand(_ => OnAddAccount());
        ImportAccountsCommand = new RelayCommand(_ => OnImportAccounts());
        EditAccountCommand = new RelayCommand(row => OnEditAccount(row as AccountRowViewModel));
        DeleteAccountCommand = new AsyncRelayCommand(row => OnDeleteAccount(row as AccountRowViewModel));
        GoToNextPageCommand = new RelayCommand(
            _ => GoToPage(CurrentPage + 1),
            _ => CanGoNext);
        GoToPreviousPageCommand = new RelayCommand(
            _ => GoToPage(CurrentPage - 1),
            _ => CanGoPrevious);

        StatusMessage = _localization.Translate("AccountManagement_Status_Ready", "Ready.");
        // On a language change, entry 0 is replaced in place and the pager label is refreshed. The
        // status text is reset only when no load is running, so a "Loading" message is not
        // overwritten.
        _localization.LanguageChanged += (_, _) =>
        {
            if (AccountTypeFilters.Count > 0)
                AccountTypeFilters[0] = _localization.Translate("AccountManagement_Filter_All", "All Types");
            OnPropertyChanged(nameof(PagerLabel));
            if (!IsBusy)
                StatusMessage = _localization.Translate("AccountManagement_Status_Ready", "Ready.");
        };
    }

    public ObservableCollection<AccountTypeSummaryCardViewModel> SummaryCards { get; }
    public ObservableCollection<AccountRowViewModel> PagedRows { get; }
    public ObservableCollection<string> AccountTypeFilters { get; }

    /// <summary>
    /// The setter also raises the empty-state properties, because ShowEmptyState reads _isBusy.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
            RaiseEmptyState();
        }
    }

    /// <summary>True when not loading AND the account set produced zero rows.</summary>
    public bool ShowEmptyState => !_isBusy && _filteredRows.Count == 0;
    /// <summary>Show the "Add account" CTA only when there are truly no accounts (not just zero after filter).</summary>
    public bool ShowEmptyAction => ShowEmptyState && _allRows.Count == 0;
    /// <summary>Show the "Clear filters" CTA when filters produced zero results but accounts exist.</summary>
    public bool ShowClearFilters => ShowEmptyState && _allRows.Count > 0;

    /// <summary>
    /// Tells "no accounts at all" apart from "none match the filters" by checking the unfiltered
    /// list.
    /// </summary>
    public string EmptyTitle => _allRows.Count == 0
        ? _localization.Translate("AccountManagement_Empty_Title", "No accounts yet")
        : _localization.Translate("AccountManagement_Empty_NoMatch_Title", "No matching accounts");
    public string EmptyHint => _allRows.Count == 0
        ? _localization.Translate("AccountManagement_Empty_Subtitle", "Add the cash and bank accounts this school uses.")
        : _localization.Translate("AccountManagement_Empty_NoMatch_Subtitle", "Try a different search term or clear the filters.");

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

    public int PageSize => DefaultPageSize;

    /// <summary>
    /// The setter notifies CanGoNext, CanGoPrevious and PagerLabel, since each of them is computed
    /// from this value.
    /// </summary>
    public int CurrentPage
    {
        get => _currentPage;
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

    /// <summary>
    /// The dependent notifications are raised even when SetField finds the value unchanged.
    /// </summary>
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

    public bool CanGoNext => CurrentPage < TotalPages;
    public bool CanGoPrevious => CurrentPage > 1;
    /// <summary>
    /// Example: 45 filtered rows at 20 per page gives 3 pages, so the label reads "Page 2 of 3" on
    /// the second page.
    /// </summary>
    public string PagerLabel =>
        string.Format(
            _localization.Translate("ServiceCollection_Pager_Format", "Page {0} of {1}"),
            CurrentPage, TotalPages);

    public int RowCount
    {
        get => _rowCount;
        private set => SetField(ref _rowCount, value);
    }

    /// <summary>
    /// Jumps back to page 1 before filtering, so a new search always starts on the first page.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged();
            CurrentPage = 1;
            ApplyFilter();
        }
    }

    /// <summary>
    /// Assigning null stores the "all" label from entry 0 instead of null; the early return
    /// compares against the old stored value.
    /// </summary>
    public string? SelectedTypeFilter
    {
        get => _selectedTypeFilter;
        set
        {
            if (_selectedTypeFilter == value) return;
            _selectedTypeFilter = value ?? AccountTypeFilters[0];
            OnPropertyChanged();
            CurrentPage = 1;
            ApplyFilter();
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand AddAccountCommand { get; }
    public ICommand ImportAccountsCommand { get; }
    public ICommand EditAccountCommand { get; }
    public ICommand DeleteAccountCommand { get; }
    public ICommand GoToNextPageCommand { get; }
    public ICommand GoToPreviousPageCommand { get; }

    /// <summary>
    /// Reloads from the repository on every navigation to the page.
    /// </summary>
    public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();

    /// <summary>
    /// The repository call takes no token, so the cancel only takes effect once the fetch returns
    /// and LoadAsync reaches its cancellation check.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        _loadCts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fetches, sorts and publishes the school's accounts, then reapplies the current filters and
    /// page.
    /// </summary>
    private async Task LoadAsync()
    {
        // A load already in progress is cancelled and superseded by this one, so the newest
        // request is the one that applies its rows.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var ct = cts.Token;

        IsBusy = true;
        StatusMessage = _localization.Translate("AccountManagement_Status_Loading", "Loading accounts…");

        try
        {
            // With no school selected, every list is cleared and the repository is not called.
            if (!_schoolContext.IsInitialized)
            {
                ResetCollections();
                StatusMessage = _localization.Translate("AccountManagement_Status_Ready", "Ready.");
                return;
            }

            var accounts = await _accountRepo.GetAccountsBySchoolAsync(_schoolContext.CurrentSchoolId);

            // Stops here if a newer load or navigation away cancelled this one while the fetch was
            // pending.
            ct.ThrowIfCancellationRequested();

            var rows = accounts
                .OrderBy(a => a.AccountCode)
                .Select(a => new AccountRowViewModel(a))
                .ToList();

            // The summary cards are built from the full list before filtering, so their counts
            // ignore the search and the type filter.
            await _dispatcher.InvokeAsync(() =>
            {
                if (ct.IsCancellationRequested) return;
                _allRows.Clear();
                _allRows.AddRange(rows);
                BuildSummaryCards();
                ApplyFilter();
                StatusMessage = _localization.Translate("AccountManagement_Status_Ready", "Ready.");
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure the previous rows stay in place and only the status text changes.
            StatusMessage = "Error: " + ex.Message;
            RaiseEmptyState();
        }
        finally
        {
            // Runs on every path, including the early return for an uninitialized school, so the
            // busy flag never stays set. A superseded load leaves the flag to the newer one.
            if (ReferenceEquals(_loadCts, cts))
                IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the backing fields directly so the property setters don't each trigger a filter pass;
    /// ApplyFilter runs once at the end. CurrentPage is not reset here, and ApplyFilter only clamps
    /// it to the new page count.
    /// </summary>
    private void ClearFilters()
    {
        _searchText = string.Empty;
        OnPropertyChanged(nameof(SearchText));
        _selectedTypeFilter = null;
        OnPropertyChanged(nameof(SelectedTypeFilter));
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds _filteredRows from _allRows, updates the row count and page count, then takes the
    /// current page slice.
    /// </summary>
    private void ApplyFilter()
    {
        var allTypesLabel = AccountTypeFilters.Count > 0 ? AccountTypeFilters[0] : "All Types";
        IEnumerable<AccountRowViewModel> query = _allRows;

        // The type filter is skipped when the selection is null, empty or the "all" label.
        if (_selectedTypeFilter != allTypesLabel && !string.IsNullOrEmpty(_selectedTypeFilter))
            query = query.Where(r => r.AccountType == _selectedTypeFilter);

        // The trimmed text matches the name as a case-insensitive substring or the account code's
        // digits as a substring. For example, "10" matches codes 1000 and 2100.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var q = _searchText.Trim();
            query = query.Where(r =>
                r.AccountName.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
                r.AccountCode.ToString().Contains(q));
        }

        _filteredRows.Clear();
        _filteredRows.AddRange(query);
        RowCount = _filteredRows.Count;
        RaiseEmptyState();

        // At least one page is always reported, so an empty result reads "Page 1 of 1". Example:
        // 41 rows gives ceil(2.05) = 3 pages.
        var pages = Math.Max(1,
            (int)System.Math.Ceiling((double)_filteredRows.Count / PageSize));
        TotalPages = pages;
        // Pulls the current page back into range when the filtered list shrinks.
        if (CurrentPage > pages) CurrentPage = pages;
        if (CurrentPage < 1) CurrentPage = 1;

        RefreshPagedSlice();
    }

    /// <summary>
    /// Example: page 3 at size 20 skips 40 rows and takes up to 20, so the last page may hold
    /// fewer.
    /// </summary>
    private void RefreshPagedSlice()
    {
        PagedRows.Clear();
        var skip = (CurrentPage - 1) * PageSize;
        foreach (var row in _filteredRows.Skip(skip).Take(PageSize))
            PagedRows.Add(row);
        OnPropertyChanged(nameof(PagerLabel));
    }

    /// <summary>
    /// Out-of-range pages are ignored, so the paging commands do nothing at either end.
    /// </summary>
    private void GoToPage(int page)
    {
        if (page < 1 || page > TotalPages) return;
        CurrentPage = page;
        RefreshPagedSlice();
    }

    /// <summary>
    /// One card per fixed type name, counted by exact match; an account whose type is not one of
    /// these six appears on no card.
    /// </summary>
    private void BuildSummaryCards()
    {
        var accountsLabel = _localization.Translate("AccountManagement_Card_Accounts", "accounts");
        var types = new[] { "Assets", "Liability", "Third Party", "Cash", "Expense", "Revenue" };
        var cards = types.Select(t => new AccountTypeSummaryCardViewModel(
            t,
            _allRows.Count(r => r.AccountType == t),
            accountsLabel)).ToList();

        SummaryCards.Clear();
        foreach (var card in cards)
            SummaryCards.Add(card);
    }

    /// <summary>
    /// Clears all four collections and resets the pager to page 1 of 1.
    /// </summary>
    private void ResetCollections()
    {
        _allRows.Clear();
        _filteredRows.Clear();
        PagedRows.Clear();
        SummaryCards.Clear();
        RowCount = 0;
        TotalPages = 1;
        CurrentPage = 1;
    }

    /// <summary>
    /// The dialog is modal. Saved is subscribed before ShowDialog, so a save triggers a reload
    /// while the window may still be open.
    /// </summary>
    private void OnAddAccount()
    {
        var vm = BuildAccountFormViewModel();
        var window = new AccountFormWindow(vm)
        {
            Owner = Application.Current?.MainWindow
        };
        // The reload task is discarded; LoadAsync catches its own exceptions and reports them in
        // the status text.
        vm.Saved += (_, _) => _ = LoadAsync();
        window.ShowDialog();
    }

    private void OnImportAccounts()
    {
        // The import service is resolved from the application's container at call time rather than
        // injected.
        var importSvc = App.Services.GetRequiredService<IAccountImportService>();
        var vm = new AccountImportViewModel(importSvc, _localization, _schoolContext);
        var window = new AccountImportWindow(vm)
        {
            Owner = Application.Current?.MainWindow
        };

        // Reloads only when the dialog closes with a true result.
        var accepted = window.ShowDialog() == true;
        if (accepted)
            _ = LoadAsync();
    }

    private void OnEditAccount(AccountRowViewModel? row)
    {
        if (row is null) return;
        // Only these five fields are carried into the form: four from the row plus the current
        // school id.
        var existing = new Account
        {
            Id = row.Id,
            SchoolId = _schoolContext.CurrentSchoolId,
            AccountType = row.AccountType,
            AccountCode = row.AccountCode,
            AccountName = row.AccountName
        };
        var vm = BuildAccountFormViewModel(existing);
        var window = new AccountFormWindow(vm)
        {
            Owner = Application.Current?.MainWindow
        };
        vm.Saved += (_, _) => _ = LoadAsync();
        window.ShowDialog();
    }

    /// <summary>
    /// Deletes one row after a Yes/No prompt, then reloads; any failure is shown in a message box
    /// instead of the status text.
    /// </summary>
    private async Task OnDeleteAccount(AccountRowViewModel? row)
    {
        if (row is null) return;

        var confirm = MessageBox.Show(
            string.Format(
                _localization.Translate("AccountManagement_Delete_Confirm",
                    "Delete account '{0}'? This cannot be undone."),
                row.AccountName),
            _localization.Translate("AccountManagement_Delete_Title", "Confirm Delete"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // The reload runs only after the delete succeeds.
            await _accountRepo.DeleteAccountAsync(_schoolContext.CurrentSchoolId, row.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            // An in-use account is recognized only by words in the exception message, so a message
            // worded any other way falls through to the generic error.
            if (msg.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase)
             || msg.Contains("constraint", StringComparison.OrdinalIgnoreCase)
             || msg.Contains("referenced", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    _localization.Translate("AccountManagement_Delete_Error_InUse",
                        "Cannot delete — this account is referenced by existing records."),
                    _localization.Translate("AccountManagement_Delete_Title", "Confirm Delete"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                // Any other failure is shown with its raw exception message.
                MessageBox.Show(
                    "Delete failed: " + msg,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Add and edit share the same dependencies; editAccount is passed through as given, and is
    /// null when called from OnAddAccount.
    /// </summary>
    private AccountFormViewModel BuildAccountFormViewModel(Account? editAccount = null) =>
        new(_accountRepo, _schoolContext, _localization, editAccount);
}
