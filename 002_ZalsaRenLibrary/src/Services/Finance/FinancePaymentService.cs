/*
 * Defines the shapes used to file a direct cash expense payment: the request and the refusal
 * reasons. It also defines the result records for saving and deleting a payment. Each result
 * record has factories that keep success and refusal values consistent.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// What a direct cash payment is filed as: the expenditure account it posts to,
/// the cash account it is drawn from, and the payment itself.
/// </summary>
public sealed record CashPaymentRequest
{
    public long? PaymentId { get; init; }
    public long ExpenseAccountId { get; init; }
    public long CashAccountId { get; init; }
    public long Amount { get; init; }
    public DateTime TransactionDate { get; init; }
    public string TransactionDetails { get; init; } = string.Empty;
    /// <summary>
    /// Payment type defaults to "Other" and the instalment count defaults to 1, so a request built
    /// without them is still complete.
    /// </summary>
    public string PaymentType { get; init; } = "Other";
    public long? EmployeeId { get; init; }
    public long? PayrollEntryId { get; init; }
    /// <summary>How many instalments the payment is split into.</summary>
    public int Instalments { get; init; } = 1;
}

/// <summary>Why a cash payment could not be saved or deleted; <see cref="None"/> when it was.</summary>
public enum CashPaymentRefusal
{
    /// <summary>
    /// None is the first member, so a default CashPaymentRefusal value means no refusal.
    /// </summary>
    None,
    BadAmount,
    BadAccount,
    ExpenseNotExpenditure,
    CashNotAsset,
    EmployeeRequired,
    Overdraft,
    Unsaved,
    ExpenseRequired,
    CashRequired,
    AmountInvalid,
    PaymentTypeInvalid,
    PayrollEntryRequired,
    InstalmentsInvalid,
    NotFound,
    OverPaysEntry,
    AdvanceAlreadyRecovered,
    EntryNotPayable
}

/// <summary>The outcome of saving a cash payment.</summary>
public sealed record CashPaymentSaveResult(
    bool Saved,
    CashPaymentRefusal Refusal,
    long PaymentId,
    long VoucherNumber,
    long Figure)
{
    /// <summary>
    /// On success Figure is always 0, and on refusal PaymentId and VoucherNumber are always 0.
    /// Figure is the optional number that goes with a refusal and defaults to 0.
    /// </summary>
    public static CashPaymentSaveResult Ok(long paymentId, long voucherNumber) =>
        new(true, CashPaymentRefusal.None, paymentId, voucherNumber, 0);

    public static CashPaymentSaveResult Refuse(CashPaymentRefusal refusal, long figure = 0) =>
        new(false, refusal, 0, 0, figure);
}

/// <summary>The outcome of deleting a cash payment.</summary>
public sealed record CashPaymentDeleteResult(bool Deleted, CashPaymentRefusal Refusal, long Figure)
{
    /// <summary>
    /// Ok is one shared instance; the record is immutable, so reusing it carries no risk.
    /// </summary>
    public static readonly CashPaymentDeleteResult Ok = new(true, CashPaymentRefusal.None, 0);

    public static CashPaymentDeleteResult Refuse(CashPaymentRefusal refusal, long figure = 0) =>
        new(false, refusal, figure);
}
