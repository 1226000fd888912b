/*
 * Plain data holders for a school's books: the chart of accounts, the fee catalogue, the fees
 * each class pays in a year, per-student discounts, expense payments and collections (money in).
 * Property names follow the columns the repositories read and write.
 */
namespace ZalsaRen.Library.Models;

public class Account
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public string AccountType { get; set; } = string.Empty;
    public int AccountCode { get; set; }
    public string AccountName { get; set; } = string.Empty;
}

public class Fee
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AccountId { get; set; }
    public string FeeCode { get; set; } = string.Empty;
    public string FeeName { get; set; } = string.Empty;
}

/// <summary>A catalogue fee charged to one class in one academic year.</summary>
public class SchoolFee
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AcademicYearId { get; set; }
    public long ClassId { get; set; }
    public long FeeId { get; set; }
    public long FeeAmount { get; set; }
    public bool IsCompulsory { get; set; }
}

public class Discount
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AcademicYearId { get; set; }
    public long ClassId { get; set; }
    public long StudentId { get; set; }
    public long SchoolFeeId { get; set; }
    public long DiscountAmount { get; set; }
}

/// <summary>Money out: an expense voucher, a salary payment or a salary advance.</summary>
public class Payment
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AcademicYearId { get; set; }
    public long CashAccount { get; set; }
    public long ExpenseAccount { get; set; }
    public DateTime TransactionDate { get; set; }
    public long? VoucherNumber { get; set; }
    public long AmountPaid { get; set; }
    public string? TransactionDetails { get; set; }
    public long? EmployeeId { get; set; }
    public string? PaymentType { get; set; }
    public long? PayrollEntryId { get; set; }

    public bool IsSalary => PaymentType == "Salary";
    public bool IsAdvance => PaymentType == "Advance";
}

/// <summary>
/// Money in: a fee or service payment from a student, or other income (CollectionType "Other").
/// Rows written without a type are fee collections.
/// </summary>
public class Collection
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AcademicYearId { get; set; }
    public long? ClassId { get; set; }
    public long? StudentId { get; set; }
    public long? SchoolFeeId { get; set; }
    public long? ServiceRegistrationId { get; set; }
    public long CashAccount { get; set; }
    public DateTime TransactionDate { get; set; }
    public long? ReceiptNumber { get; set; }
    public long AmountReceived { get; set; }
    public string? TransactionDetails { get; set; }
    public string? CollectionType { get; set; } = "Fee";
    public long? IncomeAccount { get; set; }
    public string? PayerName { get; set; }

    public bool IsOtherIncome => CollectionType == "Other";

    public CollectionKind Kind =>
        SchoolFeeId != null ? CollectionKind.Fee
        : ServiceRegistrationId != null ? CollectionKind.Service
        : CollectionKind.Other;
}
