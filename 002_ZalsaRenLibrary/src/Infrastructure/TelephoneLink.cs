/*
 * Reduces a free-text telephone value to its digits plus an optional leading '+', returning only
 * the dialable part with no scheme prefix. Null, blank or digit-free input yields an empty string.
 */
using System.Linq;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Converts a school's telephone field into a <c>tel:</c> URI the browser (or phone) can dial.
/// </summary>
/// <remarks>
/// The telephone column is free text, so entries arrive in many shapes: "+44 7900 123456" or
/// "020 8123 4567 (switchboard)". A <c>tel:</c> link must contain only dialable characters, so
/// this keeps the digits and a leading '+' and drops everything else.
/// </remarks>
public static class TelephoneLink
{
    /// <summary>
    /// Returns the dialable form of <paramref name="telephone"/>, or an empty string when the
    /// value holds no digit.
    /// </summary>
    public static string ForDialling(string? telephone)
    {
        if (string.IsNullOrWhiteSpace(telephone)) return string.Empty;

        // Trimming first means a '+' that follows spaces still counts as leading.
        string trimmed = telephone.Trim();

        // Keep digits, plus a leading '+' country prefix. '-' and ')' are dropped rather than
        // kept: "tel:+44(0)20-7946" is not reliably parsed, while "+440207946" always is.
        string digits = new(trimmed.Where(char.IsAsciiDigit).ToArray());

        // Require at least one digit so a value of dashes/spaces cannot yield "tel:".
        if (digits.Length == 0) return string.Empty;

        // Only the first character of the trimmed text is tested. So "+44 7900 123456" becomes
        // "+447900123456", while "(+44) 20" loses its plus and becomes "4420".
        return trimmed.StartsWith('+') ? "+" + digits : digits;
    }
}
