/*
 * Turns a list of broadsheet student rows into what the screen shows: a name or student-code
 * search filter, a sort that keeps unranked students last, and per-subject pass figures. Filter
 * and Sort each build a new list, so they can be chained in either order. The subject helpers read
 * only PassCount and TotalWithMark.
 */
using ZalsaRen.Library.Models.DTOs.Broadsheet;

namespace ZalsaRen.Library.Services.Broadsheet;

/// <summary>
/// Pure, stateless helpers that turn a loaded broadsheet into what the screen
/// renders — description only, no logic in the presentation layer.
///
/// They live here rather than in the view model so they are plain and can be
/// unit-tested without constructing the whole screen-state machine.
/// </summary>
public static class BroadsheetView
{
    /// <summary>Filters rows by case-insensitive substring over name *or*
    /// student code. Empty → all.</summary>
    public static List<BroadsheetStudentRow> Filter(
        IEnumerable<BroadsheetStudentRow> rows, string? search)
    {
        // A null row set is treated as empty, so the result is an empty list rather than an
        // exception.
        IEnumerable<BroadsheetStudentRow> filtered = rows ?? [];

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Surrounding spaces are trimmed, so " abe " still matches a name such as "Abel".
            var term = search.Trim();
            // A row is kept when either the name or the code contains the term, using ordinal
            // case-insensitive comparison.
            filtered = filtered.Where(r =>
                r.FullName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.StudentCode.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        return filtered.ToList();
    }

    /// <summary>Orders rows with unranked students (no position, or no papers
    /// written when sorting by average) always last, name as the stable
    /// tiebreak.</summary>
    public static List<BroadsheetStudentRow> Sort(
        IEnumerable<BroadsheetStudentRow> rows, BroadsheetSort column, bool descending = false)
    {
        IEnumerable<BroadsheetStudentRow> sorted = rows ?? [];

        // Ordering on a bool puts false before true, so rows with zero papers or position 0 stay
        // last even when descending; ascending positions 0, 2, 1 become 1, 2, 0.
        IOrderedEnumerable<BroadsheetStudentRow> ordered = column switch
        {
            BroadsheetSort.Name => descending
                ? sorted.OrderByDescending(r => r.FullName, StringComparer.OrdinalIgnoreCase)
                : sorted.OrderBy(r => r.FullName, StringComparer.OrdinalIgnoreCase),

            BroadsheetSort.Average => descending
                ? sorted.OrderBy(r => r.PapersWritten == 0)
                        .ThenByDescending(r => r.Average)
                : sorted.OrderBy(r => r.PapersWritten == 0)
                        .ThenBy(r => r.Average),

            // Position is the default — position-carrying students always
            // precede unranked ones.
            _ => descending
                ? sorted.OrderBy(r => r.Position == 0)
                        .ThenByDescending(r => r.Position)
                : sorted.OrderBy(r => r.Position == 0)
                        .ThenBy(r => r.Position)
        };

        // The name tiebreak is always ascending, even when the chosen column is descending.
        return ordered
            .ThenBy(r => r.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Pass percentage for the footer tiles:
    /// 100 × PassCount ÷ TotalWithMark. Returns 0 when no marked papers exist.</summary>
    public static double PassRate(BroadsheetSubjectColumn? subject)
    {
        // Counts of zero or less return 0, which avoids dividing by zero.
        if (subject is null || subject.TotalWithMark <= 0)
            return 0;

        // Multiplying by 100.0 forces floating-point division, so 18 passes out of 24 gives 75.0
        // rather than a truncated integer.
        return subject.PassCount * 100.0 / subject.TotalWithMark;
    }

    /// <summary>True when a subject has no marks — the renderer must show a
    /// soft empty state, never a broken table.</summary>
    public static bool HasNoMarks(BroadsheetSubjectColumn? subject) =>
        subject is null || subject.TotalWithMark == 0;
}
