/*
 * Wraps one Collection record as a table row. The account names, avatar colour and initials are
 * fixed in the constructor. The pass-through and formatted properties read the model again each
 * time they are requested.
 */
#nullable enable
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

/// <summary>
/// View-model for a single row in the "اخرى" (Other Income) sub-module.
/// Wraps <see cref="Collection"/> and exposes display-ready string properties.
/// </summary>
public sealed class OtherIncomeRowViewModel
{
    // Material Design accent colours – rotated per income account so the avatar
    // initials stand out visually from the surrounding table rows.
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

    public OtherIncomeRowViewModel(
        Collection model,
        string incomeAccountName,
        string cashAccountName)
    {
        Model             = model;
        IncomeAccountName = incomeAccountName;
        CashAccountName   = cashAccountName;
        // The colour depends only on the income account name, so all rows of one account share a
        // colour within a run. String hashes are randomized per process in .NET, so the pairing
        // can change between launches.
        AccentColor       = _palette[Math.Abs(incomeAccountName.GetHashCode()) % _palette.Length];

        // Initials come from the payer when one is named, otherwise from the account. "First
        // Middle Last" gives "FL", a single word "Fees" gives "FE", and one letter "x" gives "X".
        string src   = string.IsNullOrWhiteSpace(model.PayerName) ? incomeAccountName : model.PayerName;
        string[] parts = src.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Initials = parts.Length >= 2
            ? $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpperInvariant()
            : src.Length >= 2
                ? src[..2].ToUpperInvariant()
                : src.ToUpperInvariant();
    }

    // ── Source model & display metadata ───────────────────────────────────
    public Collection Model              { get; }
    public string IncomeAccountName      { get; }
    public string CashAccountName        { get; }
    public string AccentColor            { get; }
    public string Initials               { get; }

    // ── Pass-through fields ────────────────────────────────────────────────
    public long     Id             => Model.Id;
    /// <summary>
    /// A missing receipt number becomes 0. ReceiptText and HasReceipt treat 0 as no receipt, and
    /// they treat any negative number the same way.
    /// </summary>
    public long     ReceiptNumber  => Model.ReceiptNumber ?? 0;
    public long     Amount         => Model.AmountReceived;
    public DateTime Date           => Model.TransactionDate;
    public string   Details        => Model.TransactionDetails;

    // ── Formatted display strings ─────────────────────────────────────────
    public string PayerName   => !string.IsNullOrWhiteSpace(Model.PayerName) ? Model.PayerName : "—";
    /// <summary>
    /// N0 uses the current culture's digit grouping with no decimals, so 150000 shows as "150,000
    /// FCFA" under en-US.
    /// </summary>
    public string AmountText  => $"{Amount:N0} FCFA";
    public string DateText    => Date.ToString("dd MMM yyyy");
    public string ReceiptText => ReceiptNumber > 0 ? $"#{ReceiptNumber}" : "—";

    /// <summary>
    /// Month key ("yyyy-MM") used by the month filter combo box.
    /// </summary>
    public string MonthKey => Date.ToString("yyyy-MM");

    public bool HasReceipt => ReceiptNumber > 0;
}
