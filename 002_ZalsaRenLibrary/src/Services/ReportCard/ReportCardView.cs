/*
 * Filters, sorts and summarises report card rows for display, treating a row whose annual average
 * is zero or less as unmarked. Filter and Sort treat null input as empty and return new lists, so
 * they can be chained in either order. Sorting by average or position keeps unmarked or unranked
 * rows at the end in both directions. Summarise bases every figure except the student count on
 * marked rows only.
 */
using ZalsaRen.Library.Models.DTOs.ReportCard;

namespace ZalsaRen.Library.Services.ReportCard;

public static class ReportCardView
{
    public static bool HasMarks(StudentReportCardRow? row)
        => row is not null && row.AnnualAverage > 0;

    public static List<StudentReportCardRow> Filter(
        IEnumerable<StudentReportCardRow>? rows, string? search)
    {
        var filtered = rows ?? [];

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed so stray spaces around the term do not block a match; the term is matched
            // case-insensitively against either the name or the student code.
            var term = search.Trim();
            filtered = filtered.Where(r =>
                r.FullName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.StudentCode.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        return filtered.ToList();
    }

    public static List<StudentReportCardRow> Sort(
        IEnumerable<StudentReportCardRow>? rows,
        ReportCardSort column, bool descending = false)
    {
        var source = rows ?? [];

        // The first key is a bool and false sorts first, so rows without marks (or with position
        // 0) stay last either way; for example, averages 12, 0 and 15 sorted descending give 15,
        // 12, 0.
        IOrderedEnumerable<StudentReportCardRow> ordered = column switch
        {
            ReportCardSort.Name
                => descending ? source.OrderByDescending(r => r.FullName, StringComparer.OrdinalIgnoreCase)
                              : source.OrderBy(r => r.FullName, StringComparer.OrdinalIgnoreCase),
            ReportCardSort.Average
                => descending ? source.OrderBy(r => !HasMarks(r)).ThenByDescending(r => r.AnnualAverage)
                              : source.OrderBy(r => !HasMarks(r)).ThenBy(r => r.AnnualAverage),
            _
                => descending ? source.OrderBy(r => r.AnnualPosition == 0).ThenByDescending(r => r.AnnualPosition)
                              : source.OrderBy(r => r.AnnualPosition == 0).ThenBy(r => r.AnnualPosition),
        };

        // Ties on the chosen column fall back to name, so equal rows keep a predictable order.
        return ordered.ThenBy(r => r.FullName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns null both when the session is absent and when its average is zero or less.
    /// </summary>
    public static SessionResult? ResultFor(StudentReportCardRow? row, long sessionId)
        => row is not null
           && row.SessionResults.TryGetValue(sessionId, out var result)
           && result.Average > 0
            ? result : null;

    public static ReportCardSummary Summarise(IReadOnlyCollection<StudentReportCardRow>? rows)
    {
        if (rows is null || rows.Count == 0)
            return ReportCardSummary.Empty;

        var marked = rows.Where(HasMarks).ToList();
        if (marked.Count == 0)
            return ReportCardSummary.Empty with { StudentCount = rows.Count };

        // When top averages are equal, the stable sort keeps the first such row in input order.
        var top = marked.OrderByDescending(r => r.AnnualAverage).First();
        // PassRate is the share of marked rows averaging at least 10, given as an unrounded
        // percentage: 3 of 4 passing gives 75.0.
        return new ReportCardSummary(
            StudentCount: rows.Count,
            MarkedCount: marked.Count,
            ClassAverage: Math.Round(marked.Average(r => r.AnnualAverage), 2),
            PassRate: marked.Count(r => r.AnnualAverage >= 10) * 100.0 / marked.Count,
            TopScore: Math.Round(top.AnnualAverage, 2),
            TopStudent: top.FullName);
    }
}
