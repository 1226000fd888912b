/*
 * Holds one salary entry and derives what remains: net 150,000 with 50,000 paid leaves 100,000
 * outstanding, while an overpayment clamps to zero rather than going negative.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One member of staff's outstanding payable to a fiscal period.
/// </summary>
public sealed record PayableEntryOption(long EntryId, long PeriodId, string PeriodName, long NetSalary, long AlreadyPaid)
{
    /// <summary>
    /// how much of this cheque is still to be paid
    /// </summary>
    public long Outstanding => Math.Max(0L, NetSalary - AlreadyPaid);

    /// <summary>
    /// how the breakdown lists this employee's cheque
    /// </summary>
    public string Display => AlreadyPaid > 0L ? $"{PeriodName} — {Outstanding:N0} of {NetSalary:N0} outstanding" : $"{PeriodName} — {Outstanding:N0}";

    /// <summary>
    /// Lets lists render the Display text directly.
    /// </summary>
    public override string ToString() => Display;
}
