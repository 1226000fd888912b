/*
 * Holds one expense payment as a flat row. Raw ids and names sit beside display strings, filter
 * keys, a type badge and avatar values, all fixed in the constructor, so the row never changes
 * after creation. The payment type decides both the badge text and whether the row counts as a
 * staff payment.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

public class PaymentRowViewModel
{
    private static readonly string[] _palette =
    {
        "#4CAF50", // green
        "#2196F3", // blue
        "#FF9800", // orange
        "#9C27B0", // purple
        "#00BCD4", // teal
        "#F44336", // red
        "#3F51B5", // indigo
        "#009688", // sea-green
    };

    // ── Raw identity fields for CRUD ──────────────────────────────────────
    public long Id { get; }
    public long VoucherNumber { get; }
    public long ExpenseAccountId { get; }
    public long CashAccountId { get; }
    public string ExpenseAccountName { get; }
    public string CashAccountName { get; }
    public long AmountPaid { get; }

    // ── Display-ready strings ─────────────────────────────────────────────
    public string FormattedAmount { get; }
    public string FormattedDate { get; }
    public string TransactionDetails { get; }
    public string AccountInitials { get; }
    public string AccentColor { get; }

    // ── Payroll classification ────────────────────────────────────────────
    /// <summary>"Salary", "Advance", or "Other"</summary>
    public string PaymentType { get; }

    /// <summary>
    /// Name of the staff member for salary/advance payments.
    /// Empty string when no name is given.
    /// </summary>
    public string PayeeName { get; }

    /// <summary>
    /// Short badge label displayed in the Type column.
    ///   • When salaryLabel / advanceLabel are not passed: "Salary" or "Advance" (English fallback).
    ///   • When passed: the given localized labels.
    ///   • For "Other" payments: empty string (no badge shown).
    /// </summary>
    public string TypeBadge { get; }

    /// <summary>True when this payment is linked to a staff salary or advance.</summary>
    public bool IsStaffPayment => PaymentType != "Other";

    // ── Keys for filtering ────────────────────────────────────────────────
    public string ExpenseAccountKey { get; }
    public string MonthKey { get; }

    public PaymentRowViewModel(
        long id,
        long voucherNumber,
        long expenseAccountId,
        long cashAccountId,
        string expenseAccountName,
        string cashAccountName,
        long amountPaid,
        DateTime transactionDate,
        string transactionDetails,
        string paymentType = "Other",
        string? payeeName = null,
        string? salaryLabel = null,
        string? advanceLabel = null)
    {
        // A blank or whitespace type is stored as "Other", and any other text is kept as given.
        // IsStaffPayment is therefore true for every type that is not exactly "Other", including
        // types the badge switch does not recognise.
        PaymentType = string.IsNullOrWhiteSpace(paymentType) ? "Other" : paymentType;
        PayeeName   = payeeName ?? string.Empty;

        // The match is case-sensitive, so "salary" falls to the default arm and gets an empty
        // badge. Null labels fall back to the English words.
        TypeBadge = PaymentType switch
        {
            "Salary"  => salaryLabel  ?? "Salary",
            "Advance" => advanceLabel ?? "Advance",
            _         => string.Empty
        };

        Id = id;
        VoucherNumber = voucherNumber;
        ExpenseAccountId = expenseAccountId;
        CashAccountId = cashAccountId;
        ExpenseAccountName = expenseAccountName;
        CashAccountName = cashAccountName;
        AmountPaid = amountPaid;
        FormattedAmount = $"{amountPaid:N0} FCFA";
        // Month names in FormattedDate follow the current culture.
        FormattedDate = transactionDate.ToString("dd MMM yyyy");
        TransactionDetails = transactionDetails;
        // Filtering by account uses the name rather than ExpenseAccountId, so two accounts with
        // the same name land in one filter group.
        ExpenseAccountKey = expenseAccountName;
        // The key is a four-digit year and a two-digit month, so keys sort in date order when
        // compared as plain strings.
        MonthKey = transactionDate.ToString("yyyy-MM");
        // Initials are taken from the expense account, not the payee, and ToUpper here follows the
        // current culture.
        string[] parts = expenseAccountName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        AccountInitials = parts.Length >= 2
            ? $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpper()
            : expenseAccountName.Length >= 2
                ? expenseAccountName.Substring(0, 2).ToUpper()
                : expenseAccountName.ToUpper();
        // This is the same hashing as the other rows: one colour per account name within a run.
        AccentColor = _palette[Math.Abs(expenseAccountName.GetHashCode()) % _palette.Length];
    }
}
