/*
 * Drives a dialog that records a new cash-book payment, or edits or deletes one already saved. A
 * payment is one of three kinds: a plain expense, a salary paid against an approved payroll month,
 * or a salary advance recovered over some months. The constructor starts LoadAsync without
 * awaiting it. LoadAsync fills the account and employee lists and, in edit mode, then calls
 * LoadExistingAsync, which picks its selections by id from those lists. Changing the payment type
 * or employee reloads the payable months through RefreshPayableEntriesAsync, except while
 * _suppressReload is set. Save and delete go through the cash payment service; a refusal becomes
 * error text through Describe, and success raises Saved and then CloseRequested with true.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// The record-payment form, and the edit form for one already recorded: every
/// kind of payment from the cash-book a school actually uses.
/// </summary>
public class RecordPaymentViewModel : ViewModelBase
{
    private readonly IPaymentRepository _paymentRepo;
    private readonly IAccountRepository _accountRepo;
    private readonly IEmployeeRepository _employeeRepo;
    private readonly IPayrollEntryRepository _entryRepo;
    private readonly ISalaryAdvanceRepository _advanceRepo;
    private readonly ICashPaymentService _paymentService;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Null for a new payment. When set, the form loads that payment, and BuildRequest sends it as
    /// PaymentId so the service works on the existing row instead of adding one.
    /// </summary>
    private readonly long? _editPaymentId;
    /// <summary>
    /// True while code, not the user, sets several linked fields at once. It stops the type and
    /// employee setters from each starting a reload, and stops picking a month from overwriting the
    /// amount.
    /// </summary>
    private bool _suppressReload;
    /// <summary>
    /// Counts reloads of the payable months; a reload whose number is no longer the latest stops
    /// without touching the list.
    /// </summary>
    private int _reloadGeneration;

    public RecordPaymentViewModel(
        IPaymentRepository paymentRepo,
        IAccountRepository accountRepo,
        IEmployeeRepository employeeRepo,
        IPayrollEntryRepository entryRepo,
        ISalaryAdvanceRepository advanceRepo,
        ICashPaymentService paymentService,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        long? editPaymentId = null)
    {
        _paymentRepo = paymentRepo ?? throw new ArgumentNullException(nameof(paymentRepo));
        _accountRepo = accountRepo ?? throw new ArgumentNullException(nameof(accountRepo));
        _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
        _entryRepo = entryRepo ?? throw new ArgumentNullException(nameof(entryRepo));
        _advanceRepo = advanceRepo ?? throw new ArgumentNullException(nameof(advanceRepo));
        _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        _editPaymentId = editPaymentId;
        IsEditMode = editPaymentId.HasValue;
        TransactionDate = DateTime.Today;

        // Only the labels are translated; the codes "Other", "Salary" and "Advance" are what
        // IsSalaryMode, IsAdvanceMode, LoadExistingAsync and the saved request compare against.
        PaymentTypes.Add(new PaymentTypeOption("Other", _localization.Translate("RecordPayment_Type_Other", "Expense")));
        PaymentTypes.Add(new PaymentTypeOption("Salary", _localization.Translate("RecordPayment_Type_Salary", "Salary payment")));
        PaymentTypes.Add(new PaymentTypeOption("Advance", _localization.Translate("RecordPayment_Type_Advance", "Salary advance")));
        // Assigned to the field, not the property, so no reload of payroll months starts before
        // the lists have loaded; a new form opens as a plain expense.
        _selectedPaymentType = PaymentTypes[0];

        SaveCommand = new AsyncRelayCommand(async _ => await SaveAsync());
        CancelCommand = new RelayCommand(_ =>
        {
            CloseRequested?.Invoke(this, false);
        });
        // Delete is enabled only for an existing payment; DeleteAsync repeats the check.
        DeleteCommand = new AsyncRelayCommand(async _ => await DeleteAsync(),
            _ => IsEditMode);
        OpenHelpCommand = new RelayCommand(_ =>
        {
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.payment");
        });

        // Not awaited. LoadAsync catches failures of its queries into ErrorMessage rather than
        // letting them escape.
        _ = LoadAsync();
    }

    // ───── Events & commands ──────────────────────────────────────────

    public event EventHandler? Saved;
    /// <summary>
    /// The bool is true after a successful save or delete and false on cancel, so the host can tell
    /// whether anything changed.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    public ICommand OpenHelpCommand { get; }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand DeleteCommand { get; }

    // ───── Reference data ─────────────────────────────────────────────

    /// <summary>Accounts of type "Expense".</summary>
    public ObservableCollection<Account> ExpenseAccounts { get; } = new();

    /// <summary>Accounts of type "Cash".</summary>
    public ObservableCollection<Account> CashAccounts { get; } = new();

    public ObservableCollection<PaymentTypeOption> PaymentTypes { get; } = new();

    /// <summary>Every employee of the school for the current academic year.</summary>
    public ObservableCollection<EmployeeOption> Employees { get; } = new();

    /// <summary>
    /// Payroll months for the selected employee that are still payable —
    /// what a salary payment settles.
    /// </summary>
    public ObservableCollection<PayableEntryOption> PayableEntries { get; } = new();

    // ───── State ──────────────────────────────────────────────────────

    public bool IsEditMode { get; }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is computed from the field, so it needs its own change notice here.
            SetField(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    // ───── Fields ─────────────────────────────────────────────────────

    private Account? _selectedExpenseAccount;
    public Account? SelectedExpenseAccount
    {
        get => _selectedExpenseAccount;
        set
        {
            SetField(ref _selectedExpenseAccount, value);
            // Any edit to a field clears a refusal message left by the last save attempt.
            ClearError();
        }
    }

    private Account? _selectedCashAccount;
    public Account? SelectedCashAccount
    {
        get => _selectedCashAccount;
        set
        {
            SetField(ref _selectedCashAccount, value);
            ClearError();
        }
    }

    private string _amountText = string.Empty;
    public string AmountText
    {
        get => _amountText;
        set
        {
            SetField(ref _amountText, value);
            ClearError();
        }
    }

    private DateTime _transactionDate;
    public DateTime TransactionDate
    {
        get => _transactionDate;
        set => SetField(ref _transactionDate, value);
    }

    private string? _transactionDetails;
    public string? TransactionDetails
    {
        get => _transactionDetails;
        set => SetField(ref _transactionDetails, value);
    }

    private PaymentTypeOption _selectedPaymentType;
    public PaymentTypeOption SelectedPaymentType
    {
        get => _selectedPaymentType;
        set
        {
            // SetFieldChanged reports whether the value actually changed; choosing the same type
            // again returns early, so it neither clears errors nor reloads.
            if (!SetFieldChanged(ref _selectedPaymentType, value)) return;

            ClearError();
            OnPropertyChanged(nameof(IsStaffPayment));
            OnPropertyChanged(nameof(IsSalaryMode));
            OnPropertyChanged(nameof(IsAdvanceMode));

            // Switching to Salary loads the employee's payable months. Switching away clears them,
            // because RefreshPayableEntriesAsync empties the list before it checks the mode.
            if (!_suppressReload) _ = RefreshPayableEntriesAsync();
        }
    }

    /// <summary>
    /// A staff payment — salary or an advance — needs the employee to explain it;
    /// the generic "other" expense does not.
    /// </summary>
    public bool IsStaffPayment => Library.Services.Finance.PaymentTypes.IsStaff(_selectedPaymentType.Code);

    public bool IsSalaryMode => _selectedPaymentType.Code == "Salary";
    public bool IsAdvanceMode => _selectedPaymentType.Code == "Advance";

    private EmployeeOption? _selectedEmployee;
    public EmployeeOption? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            if (!SetFieldChanged(ref _selectedEmployee, value)) return;

            ClearError();
            // A different employee has a different set of payable months; the reload drops the
            // previous month selection.
            if (!_suppressReload) _ = RefreshPayableEntriesAsync();
        }
    }

    private PayableEntryOption? _selectedPayableEntry;
    public PayableEntryOption? SelectedPayableEntry
    {
        get => _selectedPayableEntry;
        set
        {
            // Each reload sets this to null, and a null value leaves the amount alone. While
            // _suppressReload is set, an edited payment keeps its saved amount instead of taking
            // what the month still owes.
            if (!SetFieldChanged(ref _selectedPayableEntry, value)) return;

            ClearError();
            // OutstandingLabel is computed from this selection, so it is refreshed here.
            OnPropertyChanged(nameof(OutstandingLabel));

            // Picking the month fills in what is still owed for it, ready to adjust.
            if (!_suppressReload && value != null) AmountText = value.Outstanding.ToString();
        }
    }

    private string? _payableNotice;
    public string? PayableNotice
    {
        get => _payableNotice;
        private set
        {
            SetField(ref _payableNotice, value);
            OnPropertyChanged(nameof(HasPayableNotice));
        }
    }

    public bool HasPayableNotice => !string.IsNullOrEmpty(_payableNotice);

    /// <summary>Shown beside the payroll months — what the one being chosen still owes.</summary>
    public string OutstandingLabel => _selectedPayableEntry == null
        ? string.Empty
        : string.Format(_localization.Translate("RecordPayment_OutstandingFormat", "{0:N0} outstanding"),
            _selectedPayableEntry.Outstanding);

    /// <summary>
    /// Starts at "1", so an advance defaults to recovery in a single month. BuildRequest sends text
    /// that is not a whole number as 0.
    /// </summary>
    private string _instalmentsText = "1";

    /// <summary>
    /// Over how many months an advance is recovered. Ignored for any
    /// other kind of payment.
    /// </summary>
    public string InstalmentsText
    {
        get => _instalmentsText;
        set
        {
            SetField(ref _instalmentsText, value);
            ClearError();
        }
    }

    // ───── Load ───────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // Set before the first await, so the busy state is already showing while the window paints
        // and the queries run.
        IsBusy = true;
        await UiPause.LetTheWindowPaintAsync();
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            // Both queries start before either is awaited, so they run together; after WhenAll,
            // reading Result does not block.
            var accountsTask = _accountRepo.GetAccountsBySchoolAsync(schoolId);
            var employeesTask = _employeeRepo.GetEmployeesWithUserAsync(schoolId, yearId);

            await Task.WhenAll(accountsTask, employeesTask);

            ExpenseAccounts.Clear();
            // Only accounts whose type is exactly "Expense" or "Cash" appear, each list sorted by
            // name. An account of any other type is left out of both lists.
            foreach (var a in accountsTask.Result.Where(a => a.AccountType == "Expense")
                                                 .OrderBy(a => a.AccountName))
            {
                ExpenseAccounts.Add(a);
            }

            CashAccounts.Clear();
            foreach (var a in accountsTask.Result.Where(a => a.AccountType == "Cash")
                                                 .OrderBy(a => a.AccountName))
            {
                CashAccounts.Add(a);
            }

            Employees.Clear();
            // Sorted by name, ignoring case, in the current culture; for example "adams" sorts
            // before "Baker".
            foreach (var e in employeesTask.Result
                .Select(e => new EmployeeOption(e.EmployeeId, e.FullName, e.DepartmentName))
                .OrderBy(e => e.FullName, StringComparer.CurrentCultureIgnoreCase))
            {
                Employees.Add(e);
            }

            // Editing loads only after the lists are full, because LoadExistingAsync selects
            // accounts and employees by matching ids in them.
            if (_editPaymentId.HasValue) await LoadExistingAsync();
        }
        catch (Exception ex)
        {
            // A failed load shows the exception text and leaves the lists filled only as far as
            // they got.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens one kind of payment for editing. The repository stores one shape for all
    /// of them, so every kind loads the same way — and a salary or an advance goes
    /// back to the employee and month it was paid against, rather than opening as a
    /// plain expense with the link lost.
    /// </summary>
    private async Task LoadExistingAsync()
    {
        var schoolId = _schoolContext.CurrentSchoolId;

        // Called only when _editPaymentId has a value, as LoadAsync checks before calling.
        var payment = await _paymentRepo.GetPaymentByIdAsync(schoolId, _editPaymentId!.Value);
        // A payment that is no longer found leaves the form blank but still in edit mode, so
        // Delete stays enabled.
        if (payment == null) return;

        // Without suppression, setting the type and the employee below would each start a reload.
        // Picking a month would also replace the loaded amount.
        _suppressReload = true;
        try
        {
            // An account that is not in the filtered lists leaves that selection empty.
            SelectedExpenseAccount = ExpenseAccounts.FirstOrDefault(a => a.Id == payment.ExpenseAccount);
            SelectedCashAccount = CashAccounts.FirstOrDefault(a => a.Id == payment.CashAccount);
            AmountText = payment.AmountPaid.ToString();
            TransactionDate = payment.TransactionDate;
            TransactionDetails = payment.TransactionDetails;

            // A stored type with no matching option falls back to the first option, Other.
            SelectedPaymentType = PaymentTypes.FirstOrDefault(t => t.Code == payment.PaymentType)
                                  ?? PaymentTypes[0];

            // Only a payment with an employee id selects one; an id not in Employees leaves the
            // selection empty.
            if (payment.EmployeeId is { } employeeId)
                SelectedEmployee = Employees.FirstOrDefault(e => e.EmployeeId == employeeId);

            // An advance's over-how-many-months is not on the payment row — it sits on
            // the advance beside it, found by the link between them.
            if (payment.IsAdvance)
            {
                var advance = await _advanceRepo.GetByPaymentIdAsync(schoolId, payment.Id);
                if (advance != null) InstalmentsText = advance.Instalments.ToString();
            }
        }
        finally
        {
            // Reset in finally, so a failing advance lookup cannot leave reloads switched off for
            // the rest of the form's life.
            _suppressReload = false;
        }

        // One reload after every field is set. It keeps the month the payment was made against,
        // even if that month is now paid in full.
        await RefreshPayableEntriesAsync(payment.PayrollEntryId);
    }

    /// <summary>
    /// Reloads which payroll months are open for payment. <paramref name="keepEntryId"/>
    /// keeps the one being edited selectable even once fully paid — without it, opening
    /// a finished salary payment to change its details would show nothing chosen and
    /// look as though the link had been lost.
    /// </summary>
    private async Task RefreshPayableEntriesAsync(long? keepEntryId = null)
    {
        // Every reload starts empty. A non-salary type, or no employee chosen, ends with an empty
        // list and no notice.
        var generation = ++_reloadGeneration;
        PayableEntries.Clear();
        SelectedPayableEntry = null;
        PayableNotice = null;

        if (!IsSalaryMode || SelectedEmployee == null) return;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // Only the months the repository reports as payable for this employee are listed here.
            var payable = await _entryRepo.GetPayableForEmployeeAsync(schoolId, SelectedEmployee.EmployeeId);
            if (generation != _reloadGeneration) return;
            foreach (var r in payable)
            {
                PayableEntries.Add(new PayableEntryOption(
                    r.EntryId, r.PeriodId, r.PeriodName ?? string.Empty, r.NetSalary, r.AmountPaid));
            }

            string? periodName = null;

            // Only when a month must be kept and it is not among the payable ones is it fetched
            // separately.
            if (keepEntryId is { } wanted && PayableEntries.All(p => p.EntryId != wanted))
            {
                var entry = await _entryRepo.GetByIdAsync(schoolId, wanted);
                if (entry != null)
                {
                    // The month this salary was paid against may already be paid in
                    // full — it is still the right one to show.
                    var past = await _entryRepo.GetRecentByEmployeeAsync(
                        schoolId, entry.EmployeeId, 24);
                    if (generation != _reloadGeneration) return;

                    // The period name is looked up only among the entries GetRecentByEmployeeAsync
                    // returns with a limit of 24. A month not among them is shown with an empty
                    // name.
                    periodName = past.FirstOrDefault(r => r.EntryId == wanted)?.PeriodName;

                    // Inserted at the top, so the kept month heads the list.
                    PayableEntries.Insert(0, new PayableEntryOption(
                        entry.Id, entry.PayrollPeriodId, periodName ?? string.Empty,
                        entry.NetSalary, entry.AmountPaid));
                }
            }

            // Suppressed so that selecting a month does not replace the amount. An edited payment
            // keeps its saved amount, and a new one is filled below only if its amount is blank.
            _suppressReload = true;
            try
            {
                var id = keepEntryId;
                // If the kept id is not in the list, for example because its entry no longer
                // exists, nothing is selected. Without a kept id, the first payable month is
                // preselected.
                SelectedPayableEntry = id is { } kept
                    ? PayableEntries.FirstOrDefault(p => p.EntryId == kept)
                    : PayableEntries.FirstOrDefault();
            }
            finally
            {
                _suppressReload = false;
            }

            // The notice can only appear in salary mode with an employee chosen, because the early
            // return skips everything else.
            if (PayableEntries.Count == 0)
            {
                PayableNotice = _localization.Translate("RecordPayment_NoPayableEntries",
                    "This employee has no approved payroll entry left to pay. Generate and approve the month's payroll first.");
            }
            else if (!_suppressReload && SelectedPayableEntry != null && string.IsNullOrWhiteSpace(AmountText))
            {
                // Fills the amount only when it is blank, so an amount already typed survives a
                // change of employee. For example, an Outstanding of 30000 with an empty box gives
                // "30000".
                AmountText = SelectedPayableEntry.Outstanding.ToString();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    // ───── Save ───────────────────────────────────────────────────────

    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _paymentService.SaveAsync(
                _schoolContext.CurrentSchoolId,
                _schoolContext.CurrentAcademicYearId,
                BuildRequest());

            // A refusal keeps the form open with a message. Figure carries the number that message
            // needs, such as the amount still owed for the month.
            if (!result.Saved)
            {
                ErrorMessage = Describe(result.Refusal, result.Figure);
                return;
            }

            Saved?.Invoke(this, EventArgs.Empty);
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds the request without validating it. A missing account becomes id 0, and amount text
    /// that is not a whole number becomes 0: "12.50" and "1,000" both give 0, because long.TryParse
    /// here accepts only an optionally signed integer with surrounding whitespace.
    /// </summary>
    private CashPaymentRequest BuildRequest() => new()
    {
        PaymentId = _editPaymentId,

        ExpenseAccountId = SelectedExpenseAccount?.Id ?? 0,
        CashAccountId = SelectedCashAccount?.Id ?? 0,
        Amount = long.TryParse(_amountText.Trim(), out var a) ? a : 0,
        TransactionDate = TransactionDate,
        TransactionDetails = TransactionDetails,

        PaymentType = _selectedPaymentType.Code,
        EmployeeId = SelectedEmployee?.EmployeeId,
        PayrollEntryId = SelectedPayableEntry?.EntryId,
        Instalments = int.TryParse(_instalmentsText.Trim(), out var i) ? i : 0,
    };

    /// <summary>
    /// With deleting set, a recovered advance gets wording about deletion without a figure.
    /// Otherwise figure fills the N0 placeholder, so 30000 shows as "30,000" under an English
    /// culture. Any refusal not listed gets the invalid-type message.
    /// </summary>
    private string Describe(CashPaymentRefusal refusal, long figure, bool deleting = false) => refusal switch
    {
        CashPaymentRefusal.ExpenseRequired => _localization.Translate("RecordPayment_Error_ExpenseRequired", "Please select an expense account."),
        CashPaymentRefusal.CashRequired => _localization.Translate("RecordPayment_Error_CashRequired", "Please select a cash account."),
        CashPaymentRefusal.AmountInvalid => _localization.Translate("RecordPayment_Error_AmountInvalid", "Please enter a valid amount greater than zero."),
        CashPaymentRefusal.EmployeeRequired => _localization.Translate("RecordPayment_Error_EmployeeRequired", "Please select the employee being paid."),
        CashPaymentRefusal.PayrollEntryRequired => _localization.Translate("RecordPayment_Error_EntryRequired", "Please select the month this salary payment settles."),
        CashPaymentRefusal.InstalmentsInvalid => _localization.Translate("RecordPayment_Error_InstalmentsInvalid", "Please enter how many months the advance is recovered over — 1 or more."),
        CashPaymentRefusal.NotFound => _localization.Translate("RecordPayment_Error_NotFound", "Payment record not found."),
        CashPaymentRefusal.OverPaysEntry =>
            string.Format(_localization.Translate("RecordPayment_Error_AmountExceedsOutstanding", "That is more than the {0:N0} still owed for this month."), figure),
        CashPaymentRefusal.AdvanceAlreadyRecovered => deleting
            ? _localization.Translate("RecordPayment_Error_AdvanceRecovered", "This advance has already been partly recovered on a payslip and cannot be deleted. Reverse the payroll run first.")
            : string.Format(_localization.Translate("RecordPayment_Error_AdvancePartlyRecovered", "{0:N0} of this advance has already been recovered on a payslip. Reverse that payroll run before changing it."), figure),
        CashPaymentRefusal.EntryNotPayable => _localization.Translate("RecordPayment_Error_EntryNotPayable", "That month can no longer be paid against. It may have been regenerated or sent back for approval — please reopen the form."),
        _ => _localization.Translate("RecordPayment_Error_TypeInvalid", "That is not a kind of payment this form can record.")
    };

    // ───── Delete ─────────────────────────────────────────────────────

    private async Task DeleteAsync()
    {
        // Repeats the command's own check, so a direct call on a new form does nothing.
        if (!IsEditMode || _editPaymentId == null) return;

        IsBusy = true;
        try
        {
            var result = await _paymentService.DeleteAsync(_schoolContext.CurrentSchoolId, _editPaymentId.Value);

            if (!result.Deleted)
            {
                ErrorMessage = Describe(result.Refusal, result.Figure, deleting: true);
                return;
            }

            Saved?.Invoke(this, EventArgs.Empty);
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Assigns only when an error is showing, so ordinary typing raises no extra change notices.
    /// </summary>
    private void ClearError()
    {
        if (HasError) ErrorMessage = null;
    }
}
