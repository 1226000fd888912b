/*
 * Converts between the stored PromotionRule and the editable form. Of reads a rule into a draft,
 * and ToRule writes a draft back as a new, active rule.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// One rule as the registrar fills it in.
///
/// A condition field left empty is simply not checked, so "5 or more papers passed" alone, "an
/// average of 12 or more" alone, and the same two together are all one rule type. A rule with no
/// condition at all decides everyone else.
/// </summary>
public sealed record PromotionRuleDraft(double? Average, int? Passed, bool UseOr, bool IsPromoted, string Comment)
{
    /// <summary>True when no condition is given — the rule that decides everyone else.</summary>
    public bool IsCatchAll => Average is null && Passed is null;

    /// <summary>
    /// A missing comment becomes an empty string, so the draft never carries null.
    /// </summary>
    public static PromotionRuleDraft Of(PromotionRule rule) => new(
        rule.MinAverage,
        rule.MinSubjectsPassed,
        PromotionCombine.IsOr(rule.Combine),
        PromotionOutcomes.IsPromoted(rule.Outcome),
        rule.Comment ?? string.Empty);

    /// <summary>
    /// Combine and Outcome are written as the words And/Or and Promoted/Repeat, the comment is
    /// trimmed, and Id stays 0 unless one is given.
    /// </summary>
    public PromotionRule ToRule(long id = 0) => new()
    {
        Id = id,
        MinAverage = Average,
        MinSubjectsPassed = Passed,
        Combine = UseOr ? "Or" : "And",
        Outcome = IsPromoted ? "Promoted" : "Repeat",
        Comment = (Comment ?? string.Empty).Trim(),
        IsActive = true,
    };
}
