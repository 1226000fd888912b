/*
 * Folds text to lowercase without diacritics, so filter input and candidate names can be compared
 * once both are folded the same way.
 */
using System.Globalization;
using System.Text;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// The lowercase, accent-free flattening the picker's type-to-filter matches on
/// ("Björn" → "bjorn").
/// </summary>
/// <remarks>
/// <para>
/// Why <see cref="char.ToLowerInvariant"/>, not a current-culture lowering:
/// lowering depends on the locale — under Turkish, <c>"I"</c> lowers to the
/// dotless <c>"ı"</c> — and a search must match the same regardless of the
/// user's locale, so the fold is pinned to the invariant culture.
/// </para>
/// <para>
/// <c>FormD</c> decomposes ("é" → "e" + U+0301) so the combining marks can be
/// dropped, and <see cref="NormalizationForm.FormC"/> leaves the result
/// recomposed rather than fully decomposed.
/// </para>
/// </remarks>
public static class AccentFoldedText
{
    public static string Flatten(string text)
    {
        // The input must not be null, since Normalize is called on it directly.
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        // Only nonspacing marks are dropped. Letters with no decomposition, such as "ß", pass
        // through lowered but otherwise unchanged.
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
