/*
 * Writes the narration for a payment of one or more items. Item names are cleaned, de-duplicated
 * and joined as a spoken list with a supplied word for "and", then placed in a format string. The
 * result is cut to at most MaxLength characters, breaking on a word where it can.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// The sentence a bank statement will carry for what a payment was made <i>for</i>.
///
/// <para>
/// Builds the narration for a <b>batch-</b>paid collection: the line may cover
/// several items, so it names them all.
/// </para>
/// </summary>
/// <remarks>
/// Kept in one place so a single payment and a batch of them file the
/// same sentence.
/// </remarks>
public static class TransactionNarration
{
    /// <summary>The longest narration written, ellipsis included.</summary>
    public const int MaxLength = 255;

    /// <summary>
    /// The sentence for what these names were paid <i>for</i>, joined the way
    /// the language joins a list, and truncated to fit the narration field.
    /// </summary>
    /// <param name="format">
    /// A format string taking the joined names at <c>{0}</c>. Falls back to
    /// <c>"Being {0} received"</c> if it was never set.
    /// </param>
    public static string Build(IEnumerable<string> itemNames, string? andWord, string? format)
    {
        // Blank names are dropped and the rest are trimmed; names that differ only in case keep
        // their first spelling, so " Bus" and "bus" yield one "Bus".
        var names = (itemNames ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (names.Count == 0) return string.Empty;

        var and = string.IsNullOrWhiteSpace(andWord) ? "and" : andWord.Trim();
        var joined = JoinWithAnd(names, and);
        // For example, the names Tuition, Bus and Meals with no format give "Being Tuition, Bus
        // and Meals received".
        return Truncate(string.Format(string.IsNullOrWhiteSpace(format) ? "Being {0} received" : format, joined), MaxLength);
    }

    /// <summary>One, "X and Y", or "X, Y and Z" — with the given word for "and".</summary>
    private static string JoinWithAnd(IReadOnlyList<string> names, string and) =>
        names.Count switch
        {
            1 => names[0],
            2 => $"{names[0]} {and} {names[1]}",
            _ => $"{string.Join(", ", names.Take(names.Count - 1))} {and} {names[^1]}"
        };

    private static string Truncate(string text, int max)
    {
        if (text.Length <= max) return text;
        // The cut keeps max − 1 characters, 254 for 255, to leave room for the ellipsis, so the
        // result never exceeds MaxLength.
        var cut = text[..(max - 1)];
        // Break on a word boundary so the statement never shows a torn-off name,
        // and say so — a silent truncation is as misleading as none at all.
        var space = cut.LastIndexOf(' ');
        // The text is cut back to the last space only when that space lies past the midpoint,
        // beyond 127 for 255, so a long final word never costs more than half the text.
        if (space > max / 2) cut = cut[..space];
        return cut.TrimEnd(',', ' ') + "…";
    }
}
