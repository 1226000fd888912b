/*
 * Rolls one teacher's per-group mark rows up into totals that are recomputed from Rows on every
 * read, so they cannot drift from the rows they come from. An empty Rows gives zero counts, a
 * CompletionRate of 0 and no LastEnteredAt, and with Expected 60 and Entered 45 the rate is 0.75.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalsaRen.Library.Models.DTOs.MarkCompletion;

namespace ZalsaRen.Library.Services.MarkCompletion;

/// <summary>One teacher's own marking, with the detail that tells you where to look.</summary>
public sealed class MarkProgressTeacher
{
    public long EmployeeId { get; init; }

    public string TeacherName { get; init; } = string.Empty;

    /// <summary>The subjects it is for, which is what the office reads the list by.</summary>
    public IReadOnlyList<MarkCompletionRow> Rows { get; init; } = Array.Empty<MarkCompletionRow>();

    // Summed from the rows the repository already computed. Kept here rather than
    // recounted in the service because the rows *are* the needed-versus-entered
    // working for this view, and a second count would only be a second opinion on
    // the same thing.
    public int Expected => Rows.Sum(r => r.Expected);
    public int Entered => Rows.Sum(r => r.Entered);
    public int Missing => Rows.Sum(r => r.Missing);

    public int AwaitingApproval => Rows.Sum(r => r.AwaitingApproval);

    /// <summary>
    /// A group counts as outstanding while any of its slots is missing, so a row with Expected 30
    /// and Entered 29 adds one here, while IsUntouched is decided by the row itself.
    /// </summary>
    public int UntouchedGroups => Rows.Count(r => r.IsUntouched);
    public int OutstandingGroups => Rows.Count(r => r.Missing > 0);

    /// <summary>0-1, zero when nothing is expected.</summary>
    public double CompletionRate => Expected <= 0 ? 0 : (double)Entered / Expected;

    /// <summary>
    /// Follows Missing alone, so a teacher with no rows at all reads as complete.
    /// </summary>
    public bool IsComplete => Missing == 0;

    /// <summary>
    /// The most recent entry, independent of whether it was then approved.
    ///
    /// A count says how much is done, and only a time says whether it is still going,
    /// so the time is carried alongside the numbers.
    /// </summary>
    public DateTime? LastEnteredAt
    {
        get
        {
            var dates = Rows.Where(r => r.LastEnteredAt is not null)
                            .Select(r => r.LastEnteredAt!.Value)
                            .ToList();
            // Max throws on an empty sequence, so the no-dates case returns null before it is
            // reached.
            return dates.Count == 0 ? null : dates.Max();
        }
    }

    public string? Email { get; init; }
    public string? Telephone { get; init; }
}
