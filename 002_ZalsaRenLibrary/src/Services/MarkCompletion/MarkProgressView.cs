/*
 * Collects the rows, teacher lists and flagged marks for the mark-progress screen, and works out
 * totals and rates from the rows alone. Every list defaults to an empty array and is set once
 * through init, so a view built without some lists still sums to 0.
 */
using ZalsaRen.Library.Models.DTOs.MarkCompletion;

namespace ZalsaRen.Library.Services.MarkCompletion;

/// <summary>
/// The shape the admin/supervisor screen renders. Kept separate so the math below lives once,
/// not per consumer.
/// </summary>
public sealed class MarkProgressView
{
    /// <summary>
    /// True when this view covers the whole school, so a bare assignment means "nothing yet"
    /// rather than "somebody else's problem". False for a supervisor whose view is narrowed.
    /// </summary>
    public bool IsWholeSchool { get; init; }

    // Rows carry their own Expected/Entered/Approved counts, so every total is derived from
    // them rather than stored alongside. A stored total is a number somebody has to keep right.
    public IReadOnlyList<MarkCompletionRow> Rows { get; init; } = Array.Empty<MarkCompletionRow>();
    public IReadOnlyList<MarkCompletionTeacher> Teachers { get; init; } = Array.Empty<MarkCompletionTeacher>();
    public IReadOnlyList<SuspiciousMarkRow> Suspicious { get; init; } = Array.Empty<SuspiciousMarkRow>();
    public IReadOnlyList<MarkProgressTeacher> ByTeacher { get; init; } = Array.Empty<MarkProgressTeacher>();
    public IReadOnlyList<MarkCompletionRow> Unassigned { get; init; } = Array.Empty<MarkCompletionRow>();

    /// <summary>
    /// Each total is summed again over Rows on every access, so it always matches the rows that
    /// were set; Teachers, ByTeacher, Suspicious and Unassigned play no part in them.
    /// </summary>
    public int Expected => Rows.Sum(r => r.Expected);
    public int Entered => Rows.Sum(r => r.Entered);
    public int Approved => Rows.Sum(r => r.Approved);
    public int Missing => Rows.Sum(r => r.Missing);
    public int AwaitingApproval => Rows.Sum(r => r.AwaitingApproval);
    public int UntouchedGroups => Rows.Count(r => r.IsUntouched);
    public int CompleteGroups => Rows.Count(r => r.IsComplete);

    /// <summary>
    /// Rates are fractions of the summed counts: 30 entered of 40 expected gives 0.75. With nothing
    /// expected a rate is 0 rather than the result of dividing by zero.
    /// </summary>
    public double CompletionRate => Expected <= 0 ? 0 : (double)Entered / Expected;
    public double ApprovalRate => Expected <= 0 ? 0 : (double)Approved / Expected;
}
