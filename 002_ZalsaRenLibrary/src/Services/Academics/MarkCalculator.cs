// ============================================================
//  MarkCalculator  —  pure arithmetic, nothing to guess.
//
//  A mark is entered against the make's total (its marking scale); a common
//  exam keeps one total across its papers.  Convert to a common basis
//  before combining:  mark / total * referenceTotal.
//
//  A subject's average weights the papers by COEFFICIENT, in proportion to
//  the coefficients of the papers sat — otherwise fall back to an even split
//  between whatever papers are there.
//
//  A pupil's figure then weights the subjects themselves, in one of two ways
//  (ADR-0017): by coefficient (the default — marking key, approval), or
//  equally (every subject counts alike, the default at government schools
//  and colleges, where a pupil sits a different number of subjects).
//  MarkWeighting carries the choice; WeightOf is the rule both live behind,
//  so the two paths cannot drift apart.
// ============================================================

namespace ZalsaRen.Library.Services.Academics;

/// <summary>What one assessment entered for a pupil weighed, on its OWN total.</summary>
public readonly record struct AssessmentMark(double? Mark, double Total, double Ratio);

/// <summary>One subject's average for a pupil, with the subject's coefficient.</summary>
public readonly record struct SubjectResult(double? Average, int Coefficient);

/// <summary>
/// Pure arithmetic — no persistence, no membership rule.  Every figure the
/// school publishes leaves through functions here, so the membership and
/// abstention rules are fixed in one place rather than re-derived per screen.
/// </summary>
public static class MarkCalculator
{
    /// <summary>The scale a school keeps everything on when the maker names none.</summary>
    public const double DefaultTotal = 20.0;

    /// <summary>A set's total when the maker named none, or named a useless one.</summary>
    public static double TotalOrDefault(double? total) =>
        total is > 0 ? total.Value : DefaultTotal;

    // ---- Coefficients within a set ------------------------------------

    /// <summary>
    /// A common exam's total as it stands on the marksheet (0 counts as
    /// nothing — a pupil marked through a forgotten column is no zero).
    /// <c>totalsByExam</c> holds the makes oldest first, like
    /// <c>StudentMarks.Totals</c> (ADR-0008): the first make whose own total
    /// for <paramref name="examId"/> is a real mark is the one a pupil marked
    /// through is paid out at.  A make a clerk typed <c>0</c> into holds
    /// nothing, and its pupils' marks count out the sibling's — the same rule
    /// the export pays out by, so the screen and the workbook agree.
    /// </summary>
    public static double TotalMarkedOutOf(
        IEnumerable<IReadOnlyDictionary<long, double>> totalsByExam, long examId, double? fallback)
    {
        // Makes are tried in the order given, and the first whose own total for the exam is above
        // zero wins. A make without the exam, or holding 0 or a negative total, is skipped. For
        // example, makes {7: 0} then {7: 40} give 40 for exam 7.
        foreach (var marked in totalsByExam)
            if (marked.TryGetValue(examId, out var total) && total > 0)
                return total;
        // Reached when the sequence is empty or no make held a positive total. TotalOrDefault then
        // returns the fallback if it is above zero and 20 otherwise, so a null or -5 fallback both
        // give 20.
        return TotalOrDefault(fallback);
    }

    /// <summary>
    /// A subject's average for one pupil across its exams.  Only the papers
    /// the pupil sat count, weighted by coefficient — abstention is implicit,
    /// not a smell.  Marks are on their own scale, so each is converted
    /// against <see cref="DefaultTotal"/> first.
    ///
    /// Returns <c>null</c> when none of the set was sat.
    /// </summary>
    /// <example>
    /// Coefficient 2 on a mark of 16 beside coefficient 1 on 14 gives
    /// (16 × 2 + 14 × 1) / 3 = 15.33.  Where that pupil did not sit one of
    /// the papers, the average is just the other's mark — not marked down.
    /// </example>
    public static double? SubjectAverage(IEnumerable<AssessmentMark> assessments)
    {
        // Materialised once because the list is read again by Sum, by the foreach and by Count.
        var sat = assessments.Where(a => a.Mark is not null).ToList();
        // An empty input, or one where every mark is null, gives null rather than 0, so Average
        // can leave the subject out instead of counting a zero.
        if (sat.Count == 0) return null;

        // The coefficients count over the sat papers alone: a pupil who missed
        // the paper carrying 60% is not measured against 40% of the papers.  The
        // whole is shared out in proportion to the sat papers' coefficients.  A set
        // whose sat coefficients total nothing falls back to an even split between
        // the papers that were sat.
        var satCoefficient = sat.Sum(a => Math.Max(0, a.Ratio));
        // The shares add up to 1, so this sum is a weighted mean that is already on the 20 scale.
        double weighted = 0;
        foreach (var a in sat)
        {
            // A negative ratio is clamped to 0, so a paper with ratio 0 gets no share when any sat
            // paper has a positive ratio. Only when every sat ratio is 0 or less does each paper
            // get 1 / count. For example, ratios 0 and 0 with marks 12 and 16 out of 20 give 0.5
            // each, which is 14.
            var share = satCoefficient > 0
                ? Math.Max(0, a.Ratio) / satCoefficient
                : 1.0 / sat.Count;
            // Each mark is rescaled to 20 before weighting. For example, 28 out of 40 becomes 14;
            // with ratio 1 next to a ratio-2 paper of 16 out of 20, this gives 16 × 2/3 + 14 × 1/3
            // = 15.33. A total of 0 or less is read as 20.
            weighted += a.Mark!.Value / TotalOrDefault(a.Total) * DefaultTotal * share;
        }
        // Returned unrounded.
        return weighted;
    }

    // ---- Subjects within a pupil's figure -----------------------------

    /// <summary>
    /// A pupil's figure across subjects.  Only subjects with an average count,
    /// each weighted by <see cref="WeightOf"/>.  Returns <c>null</c> when no
    /// subject counts.
    /// </summary>
    public static double? Average(
        IEnumerable<SubjectResult> subjects, MarkWeighting weighting = MarkWeighting.ByCoefficient)
    {
        // Subjects with no average are dropped before any weight is summed, so their coefficients
        // cannot dilute the figure.
        var counted = subjects.Where(s => s.Average is not null).ToList();
        // WeightOf never returns less than 1, so this total is 0 only when no subject was counted.
        var totalWeight = counted.Sum(s => WeightOf(s.Coefficient, weighting));
        if (totalWeight == 0) return null;
        // For example, averages 15 (coefficient 4) and 10 (coefficient 1) give (60 + 10) / 5 = 14
        // by coefficient, and (15 + 10) / 2 = 12.5 with equal subjects. A coefficient of 0 weighs
        // 1.
        return counted.Sum(s => s.Average!.Value * WeightOf(s.Coefficient, weighting)) / totalWeight;
    }

    /// <summary>The weight that actually counted: that of the subjects with an average.</summary>
    public static int CountedCoefficient(
        IEnumerable<SubjectResult> subjects, MarkWeighting weighting = MarkWeighting.ByCoefficient) =>
        subjects.Where(s => s.Average is not null).Sum(s => WeightOf(s.Coefficient, weighting));

    /// <summary>What a subject weighs under the chosen weighting.</summary>
    public static int WeightOf(int coefficient, MarkWeighting weighting) =>
        weighting == MarkWeighting.EqualSubjects ? 1 : CoefficientOf(coefficient);

    /// <summary>A subject's coefficient, with a missing or useless one counting as 1.</summary>
    public static int CoefficientOf(int coefficient) =>
        coefficient <= 0 ? 1 : coefficient;
}
