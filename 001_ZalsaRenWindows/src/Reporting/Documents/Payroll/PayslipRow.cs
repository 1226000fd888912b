using System.ComponentModel;

namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>
/// One line of a payslip, already sorted into where it goes on the sheet.
/// </summary>
/// <remarks>
/// The column a value goes in and the emphasis a line carries are decided here rather than in the designer's
/// expressions, because the gross, the net, and the line that totals the deductions are the same sum as every
/// other—<c>amount</c>—printed with different emphasis, and carrying that on the line itself keeps the body
/// to one shape repeated, which is what a salary schedule looks like. Nothing here moves anything, so the
/// totals below it are unchanged by design.
/// </remarks>
public sealed class PayslipRow
{
    /// <summary>What the line is for—left blank on the gross, the deduction total, and the net, which carry
    /// their own name.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>The earning in this line, or zero when there isn't one.</summary>
    public long Earning { get; set; }

    /// <summary>The deduction in this line, or zero when there isn't one.</summary>
    public long Deduction { get; set; }

    /// <summary>What the line totals, so the emphasis below follows from one field rather than three.</summary>
    public PayslipRowKind Kind { get; set; }

    /// <summary>Whether the line is a total—every line but a component's own.</summary>
    [DisplayName("Is a total")]
    public bool IsTotal => Kind != PayslipRowKind.Item;

    /// <summary>Whether the line is the gross.</summary>
    [DisplayName("Is the gross")]
    public bool IsGross => Kind == PayslipRowKind.Gross;

    /// <summary>Whether the line totals the deductions.</summary>
    [DisplayName("Is the total deductions")]
    public bool IsDeductionTotal => Kind == PayslipRowKind.Deductions;

    /// <summary>Whether the line is the net.</summary>
    [DisplayName("Is the net")]
    public bool IsNet => Kind == PayslipRowKind.Net;

    /// <summary>Whether the line has anything to show in the earning column—the gross and the net always do,
    /// other lines only when the earning is nonzero.</summary>
    [DisplayName("Shows an earning")]
    public bool ShowsEarning => Earning != 0L || IsGross || IsNet;

    /// <summary>Whether the line has anything to show in the deduction column—the total of the deductions
    /// always does, other lines only when the deduction is nonzero.</summary>
    [DisplayName("Shows a deduction")]
    public bool ShowsDeduction => Deduction != 0L || IsDeductionTotal;
}
