/*
 * Reads how a promotion rule joins its two conditions. Stored as the text "And" or "Or".
 */
namespace ZalsaRen.Library.Models;

public static class PromotionCombine
{
    /// <summary>True for "Or" in any case and with surrounding spaces; anything else means And.</summary>
    public static bool IsOr(string? combine) =>
        string.Equals(combine?.Trim(), "Or", StringComparison.OrdinalIgnoreCase);
}
