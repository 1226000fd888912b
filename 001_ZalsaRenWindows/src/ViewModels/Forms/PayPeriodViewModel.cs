/*
 * Backs the confirmation step of a period payment. The caller supplies the period name, staff
 * count and total, and LoadAsync fills the cash and expense pickers from the current school's
 * accounts. The user then picks accounts and a date. Each setter re-runs Revalidate, which sets or
 * clears the future-date message and raises CanPay so the pay button follows the choices. Confirm
 * stores CanPay in Confirmed, which stays on the object with the chosen accounts and date.
 */
using System.Collections.ObjectModel;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// backs the dialog that explains what a period payment does before it goes
/// through, collecting the date and the two accounts of the entry it is about to
/// record
/// </summary>
public sealed class PayPeriodViewModel(
    IAccountRepository accounts,
    ISchoolContext context,
    ILocalizationService localization,
    string periodName,
    int staffCount,
    long total) : ViewModelBase
{
    /// <summary>
    /// Null arguments fail when the dialog is built rather than later at load time.
    /// </summary>
    private readonly IAccountRepository _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
    private readonly ISchoolContext _context = context ?? throw new ArgumentNullException(nameof(context));
    private readonly ILocalizationService _localization = localization ?? throw new ArgumentNullException(nameof(localization));

    private AccountOption? _cashAccount;
    private AccountOption? _expenseAccount;
    /// <summary>
    /// Starting at today means a fresh dialog passes the future-date check untouched.
    /// </summary>
    private DateTime _transactionDate = DateTime.Today;
    private string? _error;
    private bool _isLoading;

    /// <summary>
    /// the cash accounts the payment can be paid out of
    /// </summary>
    public ObservableCollection<AccountOption> CashAccounts { get; } = [];

    /// <summary>
    /// the expense accounts the salaries can be charged to
    /// </summary>
    public ObservableCollection<AccountOption> ExpenseAccounts { get; } = [];

    public string PeriodName { get; } = periodName;

    public int StaffCount { get; } = staffCount;

    /// <summary>
    /// Summary formats Total with N0, so 1250000 shows as 1,250,000 in the current culture's
    /// grouping.
    /// </summary>
    public long Total { get; } = total;

    /// <summary>
    /// what the payment is about to do, stated before the user commits to it
    /// </summary>
    public string Summary => string.Format(
        _localization.Translate("PayPeriod_Summary", "{0} members of staff are owed {1:N0} XAF for {2}."),
        StaffCount,
        Total,
        PeriodName);

    public AccountOption? CashAccount
    {
        get => _cashAccount;
        set
        {
            // Revalidate runs only when SetFieldChanged reports a real change, so reselecting the
            // same account does nothing.
            if (SetFieldChanged(ref _cashAccount, value, nameof(CashAccount)))
            {
                Revalidate();
            }
        }
    }

    public AccountOption? ExpenseAccount
    {
        get => _expenseAccount;
        set
        {
            if (SetFieldChanged(ref _expenseAccount, value, nameof(ExpenseAccount)))
            {
                Revalidate();
            }
        }
    }

    /// <summary>
    /// the date the entry is recorded against, defaulting to today
    /// </summary>
    public DateTime TransactionDate
    {
        get => _transactionDate;
        set
        {
            if (SetFieldChanged(ref _transactionDate, value, nameof(TransactionDate)))
            {
                Revalidate();
            }
        }
    }

    /// <summary>
    /// why the payment cannot go ahead yet
    /// </summary>
    public string? Error
    {
        get => _error;
        private set
        {
            // HasError is computed from Error, so it needs its own notification whenever Error
            // changes.
            if (SetFieldChanged(ref _error, value, nameof(Error)))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    /// <summary>
    /// whether the payment can be made
    /// </summary>
    public bool CanPay => CashAccount is not null && ExpenseAccount is not null && !IsLoading && !HasError;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetFieldChanged(ref _isLoading, value, nameof(IsLoading)))
            {
                // CanPay depends on IsLoading, so bindings must hear about it whenever loading
                // starts or ends.
                OnPropertyChanged(nameof(CanPay));
            }
        }
    }

    /// <summary>
    /// whether the dialog was accepted with both accounts chosen
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// closes the dialog as a confirmed payment, provided it can be made
    /// </summary>
    public void Confirm() => Confirmed = CanPay;

    /// <summary>
    /// loads the school's accounts, preselecting a cash and an expense account
    /// when the school has only one of each
    /// </summary>
    public async Task LoadAsync()
    {
        // Holds CanPay false while accounts are being fetched.
        IsLoading = true;

        try
        {
            var schoolId = _context.CurrentSchoolId;
            // A null repository result becomes an empty list, which then produces the
            // no-cash-account message below.
            var accounts = (await _accounts.GetAccountsBySchoolAsync(schoolId) ?? []).ToList();

            // Types are matched by exact, case-sensitive string, so accounts of any other type
            // appear in neither picker; name order keeps the lists alphabetical.
            foreach (var account in accounts.Where(a => a.AccountType == "Cash").OrderBy(a => a.AccountName))
            {
                CashAccounts.Add(new(account.Id, account.AccountName));
            }

            foreach (var account in accounts.Where(a => a.AccountType == "Expense").OrderBy(a => a.AccountName))
            {
                ExpenseAccounts.Add(new(account.Id, account.AccountName));
            }

            // With exactly one choice the picker is filled in, and going through the setter runs
            // Revalidate.
            if (CashAccounts.Count == 1)
            {
                CashAccount = CashAccounts[0];
            }

            if (ExpenseAccounts.Count == 1)
            {
                ExpenseAccount = ExpenseAccounts[0];
            }

            // These checks come after the preselection because Revalidate sets Error to null,
            // which would wipe a message set earlier. A missing cash account takes precedence over
            // a missing expense account.
            if (CashAccounts.Count == 0)
            {
                Error = _localization.Translate(
                    "PayPeriod_NoCashAccount",
                    "This school has no cash account. Create one under Finance → Accounts first.");
            }
            else if (ExpenseAccounts.Count == 0)
            {
                Error = _localization.Translate(
                    "PayPeriod_NoExpenseAccount",
                    "This school has no expense account for salaries. Create one under Finance → Accounts first.");
            }
        }
        finally
        {
            // Runs even if the repository throws, so the dialog is not left in a loading state,
            // and CanPay is raised again for the final choices.
            IsLoading = false;
            OnPropertyChanged(nameof(CanPay));
        }
    }

    /// <summary>
    /// Compares dates only, so any time today passes while tomorrow sets the message; assigning
    /// Error outright replaces whatever message was there before.
    /// </summary>
    private void Revalidate()
    {
        Error = TransactionDate.Date > DateTime.Today
            ? _localization.Translate("PayPeriod_FutureDate", "A payment cannot be dated in the future.")
            : null;
        OnPropertyChanged(nameof(CanPay));
    }

    /// <summary>
    /// a payment account of the current school, shown by the dialog's pickers
    /// </summary>
    public sealed record AccountOption(long Id, string Name)
    {
        /// <summary>
        /// Pickers without a display template show the account name.
        /// </summary>
        public override string ToString() => Name;
    }
}
