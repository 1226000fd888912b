/*
 * One promotion rule of a class: a minimum average and a minimum number of subjects passed,
 * combined with "And" or "Or", giving the outcome "Promoted" or "Repeat". Rules apply in RuleOrder.
 */
namespace ZalsaRen.Library.Models;

public class PromotionRule
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long ClassId { get; set; }

    public int RuleOrder { get; set; }

    public double? MinAverage { get; set; }

    public int? MinSubjectsPassed { get; set; }

    public string Combine { get; set; } = "And";

    public string Outcome { get; set; } = "Promoted";

    public string? Comment { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>A rule with neither condition filled fits any results.</summary>
    public bool IsCatchAll => MinAverage is null && MinSubjectsPassed is null;
}
