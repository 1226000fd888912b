/*
 * Decides promotion for one student's results and defines the records that describe
 * quick-enrolment status. Decide drops inactive rules and sorts the rest into a ladder. It then
 * asks Fits about each rule in order, and the first rule that fits decides the outcome. The plain
 * pass average is used only when the ladder is empty. The quick-enrol records derive their counts
 * from Block and Missing. A blocked class is never fillable or complete, so it can only be counted
 * under Blocked.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// The outcome the promotion-rule table reaches for a student: promoted (<c>IsPromoted</c>) or
/// kept back to repeat (<c>IsRepeating</c>), plus the free-text note that rides along.
///
/// The decision is a pure function of (rules, average, subjects passed) — that is
/// <see cref="PromotionPolicy.Decide"/>.
/// </summary>
public sealed record PromotionDecision(bool IsPromoted, string Comment)
{
    /// <summary>
    /// Always the opposite of IsPromoted. When no rule applies, Decide returns null instead of a
    /// decision, so this record only ever holds a real outcome.
    /// </summary>
    public bool IsRepeating => !IsPromoted;
}

/// <summary>
/// The decision half of the promotion rules — the <i>which rule applies</i> question, with no
/// IO in it.
/// </summary>
public static class PromotionPolicy
{
    /// <summary>
    /// A subject counts as passed at or above this mark.
    /// </summary>
    public const double SubjectPassMark = 10d;

    /// <summary>
    /// Default average pass mark, applied when no active rules are configured.
    /// </summary>
    public const double PassAverage = 10d;

    /// <summary>
    /// Returns the decision of the first active rule that fits the given results, or <c>null</c>
    /// when none fits and, without rules, the average is missing or below <see cref="PassAverage"/>.
    /// </summary>
    public static PromotionDecision? Decide(IEnumerable<PromotionRule> rules,
        double? average, int subjectsPassed)
    {
        // Throws before the rules are enumerated. A null average or zero subjects passed is still
        // valid input.
        ArgumentNullException.ThrowIfNull(rules);

        // Inactive rules are removed before sorting, so a table where every rule is inactive
        // counts as having no rules. With the tiebreak, two rules that both have order 1 and Ids 7
        // and 3 are tried Id 3 first.
        List<PromotionRule> ladder = rules
            .Where(r => r.IsActive)
            .OrderBy(r => r.RuleOrder)
            .ThenBy(r => r.Id)          // stable tiebreak — two rules with the same order stay put
            .ToList();

        // The first rule that fits wins, and later rules are never consulted. A null comment
        // becomes empty, and any other comment is trimmed.
        foreach (PromotionRule rule in ladder)
            if (Fits(rule, average, subjectsPassed))
                return new PromotionDecision(
                    PromotionOutcomes.IsPromoted(rule.Outcome),
                    rule.Comment?.Trim() ?? string.Empty);

        // The fallback applies only when the ladder is empty. For example, with no active rules,
        // an average of 10 is promoted, while 9.5 or a missing average gives null. If rules exist
        // but none fits, the result is null even for an average of 15.
        if (ladder.Count == 0 && average is { } a && a >= PassAverage)
            // No rules: the plain pass-average rule applies, with no comment.
            return new PromotionDecision(true, string.Empty);

        // Null means no decision was reached, and the caller must handle it.
        return null;
    }

    /// <summary>
    /// The compound test: a condition is only spoken when it is filled, and an <b>empty condition
    /// never fires</b> — so a rule that speaks of nothing falls through to the next.
    /// </summary>
    private static bool Fits(PromotionRule rule, double? average, int subjectsPassed)
    {
        // A catch-all rule fits any results, even when the average is missing.
        if (rule.IsCatchAll) return true;

        // A filled MinAverage fails when the average is missing. For example, min 12 with a null
        // average gives false, and min 12 with 12.0 gives true.
        bool? averageHolds = rule.MinAverage is { } min
            ? average is { } a && a >= min
            : null;
        // The comparison is inclusive. For example, MinSubjectsPassed 6 with 6 subjects passed
        // holds.
        bool? subjectsHold = rule.MinSubjectsPassed is { } minSubjects
            ? subjectsPassed >= minSubjects
            : null;

        // When neither condition is filled, the result is false, so an empty rule falls through to
        // the next rule.
        if (averageHolds is null) return subjectsHold ?? false;
        if (subjectsHold is null) return averageHolds.Value;

        // Both conditions are filled here, and only a Combine value accepted by IsOr uses OR; any
        // other value uses AND. For example, with min average 10, min subjects 5, average 11 and 4
        // passed, OR fits and AND does not.
        return PromotionCombine.IsOr(rule.Combine)
            ? averageHolds.Value || subjectsHold.Value
            : averageHolds.Value && subjectsHold.Value;
    }
}

// ----------------------------------------------------- incomplete classes

/// <summary>
/// One class's quick-enrolment status.
/// </summary>
/// <param name="ClassId">The class being read.</param>
/// <param name="ClassCode">Its code.</param>
/// <param name="ClassName">Its name.</param>
/// <param name="OptionName">Its option's name.</param>
/// <param name="Students">Students on its register.</param>
/// <param name="Subjects">Subjects it carries.</param>
/// <param name="Assessments">Assessments the chosen exams put on the class.</param>
/// <param name="Missing">Student × assessment × subject slots with no mark.</param>
/// <param name="Block">What keeps quick enrolment from closing the gaps — <see cref="QuickEnrolBlock.None"/>
/// when nothing does.</param>
public sealed record QuickEnrolClass(
    long ClassId,
    string ClassCode,
    string ClassName,
    string OptionName,
    int Students,
    int Subjects,
    int Assessments,
    int Missing,
    QuickEnrolBlock Block)
{
    /// <summary>True when enrolment is what is left undone — the fillable half of the list.</summary>
    public bool IsFillable => Block == QuickEnrolBlock.None && Missing > 0;

    /// <summary>Nothing missing, nothing blocked.</summary>
    public bool IsComplete => Block == QuickEnrolBlock.None && Missing == 0;
}

/// <summary>
/// One year's check, in the two lists that matter — see <see cref="QuickEnrolClass"/>.
/// </summary>
/// <param name="Incomplete">Classes quick enrolment can close.</param>
/// <param name="Blocked">Classes with gaps it <i>cannot</i> close.</param>
/// <param name="CompleteCount">Classes with nothing missing.</param>
public sealed record QuickEnrolScan(
    IReadOnlyList<QuickEnrolClass> Incomplete,
    IReadOnlyList<QuickEnrolClass> Blocked,
    int CompleteCount)
{
    /// <summary>Classes that need a hand either way.</summary>
    public int NeedsAttention => Incomplete.Count + Blocked.Count;

    /// <summary>
    /// The missing slots across the fillable classes.
    /// </summary>
    public int MissingSlots => Incomplete.Sum(c => c.Missing);

    /// <summary>An empty scan.</summary>
    public static QuickEnrolScan Nothing { get; } =
        new([], [], 0);
}

/// <summary>
/// What the incomplete-class check is asked for: a school, a year, and optionally the classes and
/// exams to narrow it to.
/// </summary>
public sealed record QuickEnrolRequest(
    long SchoolId, long AcademicYearId, IReadOnlyCollection<long> ClassIds, IReadOnlyCollection<long> ExamIds);

/// <summary>
/// An exam offered by the check, described for the exam picker: how many of the year's classes
/// it has been set for.
/// </summary>
public sealed record QuickEnrolExam(long ExamId, string DisplayName, int ClassCount);
