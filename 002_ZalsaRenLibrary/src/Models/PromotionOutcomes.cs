/*
 * Reads a promotion rule's outcome. Stored as the text "Promoted" or "Repeat".
 */
namespace ZalsaRen.Library.Models;

public static class PromotionOutcomes
{
    /// <summary>True for "Promoted" in any case and with surrounding spaces; anything else means Repeat.</summary>
    public static bool IsPromoted(string? outcome) =>
        string.Equals(outcome?.Trim(), "Promoted", StringComparison.OrdinalIgnoreCase);
}
