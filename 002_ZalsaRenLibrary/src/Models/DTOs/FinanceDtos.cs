/*
 * Read shapes of the collection queries: fee and service collections with the names joined in,
 * the header and lines of a printed fee or service receipt, a student's earlier fee receipts, and
 * a student's service enrolments with the service joined in. A receipt line's amount due and
 * balance are derived from the figures the query returns.
 */
namespace ZalsaRen.Library.Models.DTOs;

/// <summary>A fee collection with student, class, fee and cash-account names.</summary>
public class FeeCollectionRowDto : Collection
{
    public string StudentName { get; set; } = string.Empty;
    public string StudentCode { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string FeeName { get; set; } = string.Empty;
    public string CashAccountName { get; set; } = string.Empty;
}

/// <summary>A service collection with student, class and service names.</summary>
public class ServiceCollectionDto : Collection
{
    public string StudentName { get; set; } = string.Empty;
    public string? ClassName { get; set; }
    public string ServiceName { get; set; } = string.Empty;
}

public class ReceiptHeaderDto
{
    public long ReceiptNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public string StudentCode { get; set; } = string.Empty;
    public string StudentFullName { get; set; } = string.Empty;
    public string ClassCode { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string AcademicYear { get; set; } = string.Empty;
    public long TotalAmountPaid { get; set; }
    public string? TransactionDetails { get; set; }
    /// <summary>The sum of the printed lines' balances.</summary>
    public long TotalBalance { get; set; }
}

public class ReceiptLineDto
{
    public string FeeCode { get; set; } = string.Empty;
    public string FeeName { get; set; } = string.Empty;
    public long FeeAmount { get; set; }
    public long Discount { get; set; }
    public long AmountPaidBefore { get; set; }
    public long AmountPaid { get; set; }

    /// <summary>What was still due on the fee when this receipt was written, never below zero.</summary>
    public long AmountDue => Math.Max(0L, FeeAmount - AmountPaidBefore);

    /// <summary>What is left after the discount and this payment, never below zero.</summary>
    public long Balance => Math.Max(0L, AmountDue - Discount - AmountPaid);
}

public class ServiceReceiptLineDto
{
    public string ServiceName { get; set; } = string.Empty;
    public long ServiceAmount { get; set; }
    public long AmountPaidBefore { get; set; }
    public long AmountPaid { get; set; }

    public long AmountDue => ServiceAmount - AmountPaidBefore;

    public long Balance => Math.Max(0L, AmountDue - AmountPaid);
}

public class EarlierFeePaymentDto
{
    public long ReceiptNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public string TransactionDetails { get; set; } = string.Empty;
    public long Amount { get; set; }
}

public class ServiceEnrollmentDetailDto
{
    public long Id { get; set; }
    public long ServiceRegistrationId { get; set; }
    public long ServiceId { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public long ServiceAmount { get; set; }
    public bool IsCompulsory { get; set; }
}
