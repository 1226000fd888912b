/*
 * Converts view timestamp text to DateTime, returning null instead of throwing for null, blank or
 * unreadable input.
 */
using System.Globalization;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Tolerant parsing for the timestamp text the views emit as
/// <c>YYYY-MM-DD HH:MM:SS</c> strings. The view-facing DTOs declare a
/// set-only text property and convert inside the property setter.
/// <para>
/// Invariant culture first: the database's own format is unambiguous, and
/// it parses identically under every culture. Current culture second, for
/// anything else that reaches these paths. Both allow surrounding white
/// space, as <c>DateTime.Parse</c> would.
/// </para>
/// </summary>
public static class DbTimestamp
{
    public static DateTime? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // Text without an offset parses to a DateTime whose Kind is Unspecified.
        if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture,   DateTimeStyles.AllowWhiteSpaces, out var invariant)) return invariant;
        // Reached only when the invariant parse fails, so text readable both ways keeps its
        // invariant reading.
        if (DateTime.TryParse(trimmed, CultureInfo.CurrentCulture,     DateTimeStyles.AllowWhiteSpaces, out var current))   return current;
        return null;
    }
}
