/*
 * The small vocabularies the finance services and calculators share: where a student stands
 * against the bill, the fee-control and personnel-report filters, and why a fee collection was
 * refused.
 */
namespace ZalsaRen.Library.Services.Finance;

/// <summary>Where a student stands against what the class is billed.</summary>
public enum FeeStanding
{
    NotBilled,
    Unpaid,
    PartPaid,
    Settled
}

/// <summary>The standing filter of the fee-control list; Owing is any balance left.</summary>
public enum FeeFilter
{
    All,
    Owing,
    Unpaid,
    PartPaid,
    Settled
}

/// <summary>The payment-state band of the personnel report; Outstanding is any balance left.</summary>
public enum PayrollStateFilter
{
    All,
    Outstanding,
    Unpaid,
    PartlyPaid,
    Paid
}

/// <summary>Why a fee collection could not be saved or deleted; <see cref="None"/> when it was.</summary>
public enum FeeCollectionRefusal
{
    None,
    NoStudent,
    NoCashAccount,
    NothingEntered,
    NegativeAmount,
    FeeNotCharged,
    ReceiptNotFound
}
