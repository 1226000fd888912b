/*
 * Drives a form that records a new non-student income entry or edits an existing one. Initialize
 * fills both account lists sorted by name, then either blanks the form or copies in the entity
 * being edited. Every input that CanSave checks re-raises CanSave, which enables the three save
 * commands. SaveAsync either updates the loaded entity in place, or fetches the next receipt
 * number and inserts a new "Other" collection. It then prints, closes, or clears the form for
 * another entry. RequestClose carries whether anything was saved, so the opener can refresh its
 * list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Reports;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Records — or edits — a single non-student money-in entry for the
/// "Other income" list. New entries are income-account-vs-cash-account
/// entries with <c>CollectionType = "Other"</c>.
/// </summary>
public sealed class RecordOtherIncomeViewModel : ViewModelBase
{
    private readonly ICollectionRepository _collectionRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly OtherIncomeReceiptReportViewModel _receiptReport;

    /// <summary>
    /// Set after the first successful save and never cleared, so Cancel after one or more
    /// save-and-continue runs still reports true.
    /// </summary>
    private bool _savedAnything;
    /// <summary>
    /// The entity being edited; SaveAsync changes this same instance before passing it to the
    /// update, and save-and-continue sets it back to null so the next save inserts.
    /// </summary>
    private Collection? _existing;

    public RecordOtherIncomeViewModel(
        ICollectionRepository collectionRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        OtherIncomeReceiptReportViewModel receiptReport)
    {
        _collectionRepo = collectionRepo ?? throw new ArgumentNullException(nameof(collectionRepo));
        _schoolContext  = schoolContext  ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization   = localization   ?? throw new ArgumentNullException(nameof(localization));
        _receiptReport  = receiptReport  ?? throw new ArgumentNullException(nameof(receiptReport));

        // The three save commands share CanSave as their can-execute test and differ only in
        // whether the window closes and whether the receipt prints afterwards.
        SaveAndContinueCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: false, printAfter: false), _ => CanSave);
        SaveAndCloseCommand    = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true,  printAfter: false), _ => CanSave);
        SaveAndPrintCommand    = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true,  printAfter: true),  _ => CanSave);
        // Cancel saves nothing itself, but passes _savedAnything so the caller still learns about
        // earlier saves.
        CancelCommand          = new RelayCommand(_ => RequestClose?.Invoke(this, _savedAnything));
    }

    /// <summary>True when this VM will edit an existing entry rather than record a new one.</summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            SetField(ref _isEditing, value);
            // WindowTitle is computed from IsEditing, so its change is announced here as well.
            OnPropertyChanged(nameof(WindowTitle));
        }
    }
    private bool _isEditing;

    public string WindowTitle => IsEditing
        ? _localization.Translate("OtherIncome_Form_TitleEdit", "Edit income entry")
        : _localization.Translate("OtherIncome_Form_TitleNew", "Record other income");

    /// <summary>
    /// The receipt number (the app's "reference number" for other income)
    /// of the entry being edited; blank for a new entry.
    /// </summary>
    public string ReceiptText
    {
        get => _receiptText;
        private set
        {
            SetField(ref _receiptText, value);
            // HasReceipt is derived from the same field, so it is re-raised whenever the receipt
            // text changes.
            OnPropertyChanged(nameof(HasReceipt));
        }
    }
    private string _receiptText = string.Empty;
    public bool HasReceipt => !string.IsNullOrEmpty(_receiptText);

    public event EventHandler<bool>? RequestClose;

    public ObservableCollection<Account> IncomeAccounts { get; } = new();
    public ObservableCollection<Account> CashAccounts   { get; } = new();

    private DateTime _transactionDate = DateTime.Today;
    public DateTime TransactionDate
    {
        get => _transactionDate;
        set => SetField(ref _transactionDate, value);
    }

    private Account? _selectedIncomeAccount;
    public Account? SelectedIncomeAccount
    {
        get => _selectedIncomeAccount;
        // Each input that CanSave checks calls RaiseCanSave after storing its value;
        // TransactionDate and Details do not, because CanSave ignores them.
        set { SetField(ref _selectedIncomeAccount, value); RaiseCanSave(); }
    }

    private Account? _selectedCashAccount;
    public Account? SelectedCashAccount
    {
        get => _selectedCashAccount;
        set { SetField(ref _selectedCashAccount, value); RaiseCanSave(); }
    }

    private string _amountText = string.Empty;
    public string AmountText
    {
        get => _amountText;
        set { SetField(ref _amountText, value); RaiseCanSave(); }
    }

    private string _payerName = string.Empty;
    public string PayerName
    {
        get => _payerName;
        set { SetField(ref _payerName, value); RaiseCanSave(); }
    }

    private string _details = string.Empty;
    public string Details
    {
        get => _details;
        set => SetField(ref _details, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Busy also disables saving through CanSave, which blocks a second save while one is
        // awaiting.
        private set { SetField(ref _isBusy, value); RaiseCanSave(); }
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

    public long? ParsedAmount
    {
        get
        {
            // Spaces and commas are stripped before a whole-number parse, so "12,500" gives 12500,
            // while "12.50", "0", "-5" or blank give null.
            var text = AmountText?.Replace(" ", string.Empty).Replace(",", string.Empty);
            return long.TryParse(text, out var v) && v > 0 ? v : null;
        }
    }

    /// <summary>
    /// Details and date are optional, but both accounts, a positive whole amount and a non-blank
    /// payer are required.
    /// </summary>
    public bool CanSave =>
        !IsBusy
        && SelectedIncomeAccount != null
        && SelectedCashAccount != null
        && ParsedAmount.HasValue
        && !string.IsNullOrWhiteSpace(PayerName);

    private void RaiseCanSave()
    {
        OnPropertyChanged(nameof(CanSave));
        // Asks WPF to re-query command states, so buttons whose commands listen to
        // RequerySuggested follow CanSave.
        CommandManager.InvalidateRequerySuggested();
    }

    public ICommand SaveAndContinueCommand { get; }
    public ICommand SaveAndCloseCommand    { get; }
    public ICommand SaveAndPrintCommand    { get; }
    public ICommand CancelCommand          { get; }

    // ── Init / edit ───────────────────────────────────────────────────────────

    public void Initialize(Collection? existing, IReadOnlyList<Account> incomeAccounts, IReadOnlyList<Account> cashAccounts)
    {
        IncomeAccounts.Clear();
        // Lists are rebuilt on every call and sorted by name, ignoring case under the current
        // culture.
        foreach (var a in incomeAccounts.OrderBy(a => a.AccountName, StringComparer.CurrentCultureIgnoreCase)) IncomeAccounts.Add(a);

        CashAccounts.Clear();
        foreach (var a in cashAccounts.OrderBy(a => a.AccountName, StringComparer.CurrentCultureIgnoreCase)) CashAccounts.Add(a);

        _existing = existing;
        // IsEditing is set before the fields are loaded, so the title matches the mode.
        IsEditing = existing != null;
        ErrorMessage = null;

        if (existing is null)
        {
            TransactionDate      = DateTime.Today;
            SelectedIncomeAccount = null;
            // A new entry preselects the cash account only when exactly one exists.
            SelectedCashAccount  = CashAccounts.Count == 1 ? CashAccounts[0] : null;
            AmountText = string.Empty;
            PayerName = string.Empty;
            Details   = string.Empty;
            ReceiptText = string.Empty;
            return;
        }

        TransactionDate = existing.TransactionDate;
        // If the stored account id is not in the supplied list, the selection stays null and
        // saving is blocked until the user picks one.
        SelectedIncomeAccount = IncomeAccounts.FirstOrDefault(a => a.Id == existing.IncomeAccount);
        SelectedCashAccount   = CashAccounts.FirstOrDefault(a => a.Id == existing.CashAccount);
        AmountText  = existing.AmountReceived.ToString();
        PayerName   = existing.PayerName ?? string.Empty;
        Details     = existing.TransactionDetails ?? string.Empty;
        // A stored receipt 42 shows as "#42"; a null receipt leaves the text blank and HasReceipt
        // false.
        ReceiptText = existing.ReceiptNumber is { } r ? $"#{r}" : string.Empty;
    }

    // ── Save ──────────────────────────────────────────────────────────────────

    private async Task SaveAsync(bool closeAfter, bool printAfter)
    {
        // Re-checked here because the state may have changed since the command last queried
        // CanSave.
        if (!CanSave) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // School and year are read from the context at save time; an edit copies back only the
            // form fields, so the entry keeps its academic year and receipt number.
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId   = _schoolContext.CurrentAcademicYearId;

            long? receiptNo = null;
            if (_existing != null)
            {
                _existing.TransactionDate    = TransactionDate;
                _existing.CashAccount        = SelectedCashAccount!.Id;
                _existing.IncomeAccount      = SelectedIncomeAccount!.Id;
                _existing.AmountReceived     = ParsedAmount!.Value;
                _existing.PayerName          = PayerName.Trim();
                // Blank details are stored as null; anything else is trimmed.
                _existing.TransactionDetails = string.IsNullOrWhiteSpace(Details) ? null : Details.Trim();
                await _collectionRepo.UpdateCollectionAsync(schoolId, _existing);
                receiptNo = _existing.ReceiptNumber;
            }
            else
            {
                // The receipt number is fetched in its own call before the insert, and the same
                // number is kept for printing.
                var receipt = await _collectionRepo.GetNextOtherIncomeReceiptNumberAsync(schoolId);
                var entity = new Collection
                {
                    SchoolId        = schoolId,
                    AcademicYearId  = yearId,
                    ClassId         = null,
                    StudentId       = null,
                    SchoolFeeId     = null,
                    ServiceRegistrationId = null,
                    CollectionType  = "Other",
                    CashAccount     = SelectedCashAccount!.Id,
                    IncomeAccount   = SelectedIncomeAccount!.Id,
                    TransactionDate = TransactionDate,
                    ReceiptNumber   = receipt,
                    AmountReceived  = ParsedAmount!.Value,
                    PayerName       = PayerName.Trim(),
                    TransactionDetails = string.IsNullOrWhiteSpace(Details) ? null : Details.Trim(),
                };
                await _collectionRepo.InsertCollectionAsync(schoolId, entity);
                receiptNo = receipt;
            }

            // Set before printing, so a print failure still counts as saved.
            _savedAnything = true;

            // Printing needs a receipt number; an edited entry without one is saved but not
            // printed, and no message is shown.
            if (printAfter && receiptNo is long reference)
            {
                try { await _receiptReport.PrintAsync(reference); }
                catch (Exception ex)
                {
                    ErrorMessage = string.Format(
                        _localization.Translate("OtherIncome_Form_PrintFailed", "Saved, but the receipt could not be printed: {0}"),
                        ex.Message);
                    // Returning here keeps the window open with the message, even for
                    // save-and-close, and leaves the form unchanged.
                    return;
                }
            }

            if (closeAfter)
            {
                // True tells the listener that a save happened.
                RequestClose?.Invoke(this, true);
                return;
            }

            // Save-and-continue: clear for the next entry (keeping cash account
            // picked for rapid entry against the same till).
            _existing = null;
            // The cash account and the transaction date are left as they were for the next entry.
            IsEditing = false;
            ReceiptText = string.Empty;
            SelectedIncomeAccount = null;
            AmountText = string.Empty;
            PayerName  = string.Empty;
            Details    = string.Empty;
        }
        catch (Exception ex)
        {
            // Any failure in saving shows the message and keeps the entered values, so the user
            // can retry.
            ErrorMessage = string.Format(_localization.Translate("OtherIncome_Form_SaveFailed", "Could not save: {0}"), ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns after a print failure or a close.
            IsBusy = false;
        }
    }
}
