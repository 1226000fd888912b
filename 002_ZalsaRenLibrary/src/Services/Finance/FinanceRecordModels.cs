/*
 * Records carry finance outcomes and report data back to callers. The save and delete results pair
 * a refusal code with counts and totals, and their Refuse factories zero every figure, so only a
 * None refusal marks success. The fee control and personnel report records offer shared Empty
 * instances, and a payslip splits its lines by line type.
 */
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Services.Finance;

public sealed record FeeCollectionSaveResult(
    FeeCollectionRefusal Refusal,
    long ReceiptNumber,
    int RowsWritten,
    long Total,
    IReadOnlyList<string> Overpaid)
{
    /// <summary>
    /// Success depends only on Refusal being None, whatever RowsWritten or Total hold.
    /// </summary>
    public bool Collected => Refusal == FeeCollectionRefusal.None;

    public bool HasOverpayment => Overpaid.Count > 0;

    /// <summary>
    /// A refused save reports receipt 0, 0 rows, total 0 and an empty overpaid list, so
    /// HasOverpayment is false.
    /// </summary>
    public static FeeCollectionSaveResult Refuse(FeeCollectionRefusal why) =>
        new(why, 0, 0, 0, Array.Empty<string>());
}

public sealed record FeeCollectionDeleteResult(
    FeeCollectionRefusal Refusal,
    int RowsRemoved,
    long Total)
{
    public bool Removed => Refusal == FeeCollectionRefusal.None;

    public static FeeCollectionDeleteResult Refuse(FeeCollectionRefusal why) =>
        new(why, 0, 0);
}

public sealed record FeeControlData(
    IReadOnlyList<StudentFeeRow> Rows,
    IReadOnlyList<ClassesWithOptions> Classes)
{
    public static readonly FeeControlData Empty =
        new(Array.Empty<StudentFeeRow>(), Array.Empty<ClassesWithOptions>());
}

public sealed record PersonnelReportData(
    IReadOnlyList<PayrollPersonnelRowDto> Rows,
    IReadOnlyList<PayrollPeriod> Periods,
    PayrollExceptionsDto Exceptions)
{
    /// <summary>
    /// One shared instance whose lists are empty, so callers can enumerate them without null checks
    /// and HasPeriods reads false.
    /// </summary>
    public static readonly PersonnelReportData Empty = new(
        Array.Empty<PayrollPersonnelRowDto>(),
        Array.Empty<PayrollPeriod>(),
        new PayrollExceptionsDto());

    public bool HasPeriods => Periods.Count > 0;
}

public sealed record PayslipDetail(
    PayrollPersonnelRowDto Row,
    IReadOnlyList<PayrollEntryLine> Lines)
{
    /// <summary>
    /// Any line type other than "Deduction", matched case-insensitively, counts as an earning,
    /// including a null or unknown type. Each line therefore lands in exactly one list, and both
    /// lists are filtered again on every access.
    /// </summary>
    public IEnumerable<PayrollEntryLine> Earnings =>
        Lines.Where(l => !string.Equals(l.LineType, "Deduction", StringComparison.OrdinalIgnoreCase));

    public IEnumerable<PayrollEntryLine> Deductions =>
        Lines.Where(l => string.Equals(l.LineType, "Deduction", StringComparison.OrdinalIgnoreCase));
}
