/*
 * Builds the plain-language text for a promotion rule through a translate callback that takes a
 * key and English text. Summary joins the conditions and the outcome with an arrow.
 */
using System.Globalization;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// Words a promotion rule for the settings screen.
/// </summary>
public static class PromotionRuleWording
{
    /// <summary>The wording of one rule's conditions.</summary>
    public static string Conditions(
        PromotionRuleDraft rule,
        Func<string, string, string> t)
    {
        if (rule.IsCatchAll)
        {
            return t("Settings_Promotion_Rule_Everyone", "Everyone else");
        }

        // With one condition no joiner appears. With both, they are joined by the translated "and"
        // or "or", trimmed and padded with single spaces.
        var parts = new List<string>();
        if (rule.Average is { } average)
        {
            // Replace fills only the literal {0}, so other braces in a translation are left alone.
            // An average of 12.5 reads 12.5, and 10 reads 10.
            parts.Add(t("Settings_Promotion_Rule_Average", "Average {0} or more").Replace(
                "{0}", average.ToString("0.##", CultureInfo.CurrentCulture)));
        }

        if (rule.Passed is { } passed)
        {
            parts.Add(t("Settings_Promotion_Rule_Papers", "{0} papers passed or more").Replace(
                "{0}", passed.ToString("N0", CultureInfo.CurrentCulture)));
        }

        var joiner = rule.UseOr ? t("Settings_Promotion_Rule_Or", "or") : t("Settings_Promotion_Rule_And", "and");
        return string.Join($" {joiner.Trim()} ", parts);
    }

    /// <summary>What happens to a pupil this rule decides.</summary>
    public static string Outcome(PromotionRuleDraft rule, Func<string, string, string> t)
        => rule.IsPromoted
            ? t("Settings_Promotion_Rule_Promoted", "Promoted")
            : t("Settings_Promotion_Rule_Repeat", "Repeats the class");

    /// <summary>"Average 10 or more and 5 papers passed or more → Promoted"</summary>
    public static string Summary(PromotionRuleDraft rule, Func<string, string, string> t)
        => Conditions(rule, t) + "  →  " + Outcome(rule, t);
}
