/*
 * Formats what a public verification page shows and decides when a pupil's full name may be shown.
 * MaskName is the only masked form of a name, and UnlockMatches compares a typed answer against
 * the pupil's student code first and then the birth date. Money and Average write figures with the
 * invariant culture, so a page reads the same whatever the server's locale.
 */
using System.Globalization;

namespace ZalsaRen.Library.Services.Verification;

/// <summary>
/// How the figures a verification page may show are put together, and the unlock that stands between that page
/// and a child's name.
/// </summary>
/// <remarks>
/// It takes plain values so that rounding and the masking rule can be asserted directly, and so that every page
/// writes names, amounts and averages the same way.
/// </remarks>
public static class VerificationPresentation
{
    /// <summary>
    /// A name partly masked — the first part keeps its first three letters, the second is shown, and every
    /// later part is cut to its initial.
    /// </summary>
    /// <remarks>
    /// One definition of "masked" for every place a stranger can arrive, because a name that is masked in two
    /// shapes is two bugs.
    /// </remarks>
    /// <param name="fullName">The name's parts in the order the school writes them.</param>
    public static string MaskName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return string.Empty;
        }

        // Runs of spaces and padding produce no empty parts, so every part has at least one
        // character for the slices below.
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        var masked = new List<string>(parts.Length);
        var given = parts[0];
        // Only the first part is hidden: up to three letters are kept and the mask is appended, so
        // a two-letter part keeps both. Example: Abcde Fgh Ijk lmn becomes Abc•••• Fgh I. L.
        masked.Add(given.Length <= 3 ? given + Mask : given[..3] + Mask);

        if (parts.Length > 1)
        {
            masked.Add(parts[1]);
        }

        for (var i = 2; i < parts.Length; i++)
        {
            masked.Add(parts[i][..1].ToUpperInvariant() + ".");
        }

        return string.Join(' ', masked);
    }

    private const string Mask = "••••";

    /// <summary>
    /// Whether what was typed unlocks <i>this child's</i> name: the student code, its last four characters, or the
    /// child's date of birth.
    /// </summary>
    /// <param name="answer">What was typed, in any of the shapes a Beninese form uses.</param>
    /// <param name="dateOfBirth">
    /// The child's recorded date of birth, or <see langword="null"/> when the school has none on record — in which
    /// case only the student code can unlock.
    /// </param>
    /// <param name="studentCode">The child's student code, or nothing when it has none.</param>
    public static bool UnlockMatches(string? answer, DateOnly? dateOfBirth, string? studentCode)
    {
        // A blank answer never unlocks, even for a pupil with no code and no date.
        if (string.IsNullOrWhiteSpace(answer))
        {
            return false;
        }

        var typed = answer.Trim();

        if (!string.IsNullOrWhiteSpace(studentCode))
        {
            var code = studentCode.Trim();
            // A code of four characters or fewer is its own last four, so both comparisons then
            // test the whole code.
            var lastFour = code.Length <= 4 ? code : code[^4..];
            // Both comparisons ignore case, and a student-code match returns before any date is
            // read.
            if (string.Equals(typed, lastFour, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(typed, code, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A date only counts when the school has one on record and the text parses in one of
        // DateShapes: day first with slashes, dashes, dots or spaces, with or without leading
        // zeros, or year first with dashes or slashes.
        return dateOfBirth is { } dob && TryReadDate(typed, out var parsed) && parsed == dob;
    }

    // Day first, because that is how a Beninese form is filled in; year first for the one shape ISO forms use.
    // Two-digit years are deliberately not accepted — they carry no century, and a gate that must be right is not
    // the place to guess.
    private static readonly string[] DateShapes = ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy",
        "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "d.M.yyyy", "dd MM yyyy", "yyyy/MM/dd"];

    /// <summary>
    /// Exact parsing with the invariant culture, so a two-digit year or a month name never matches.
    /// </summary>
    private static bool TryReadDate(string text, out DateOnly date)
        => DateOnly.TryParseExact(text, DateShapes, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// A fee amount as the source document writes one — <c>92 500 FCFA</c>, grouped with no-break spaces, to the franc.
    /// </summary>
    /// <remarks>F.CFA has no minor unit, so there are no cents to write.</remarks>
    public static string Money(long amount, string currency = "FCFA")
        => amount.ToString("#,##0", CultureInfo.InvariantCulture).Replace(',', '\u00A0') + "\u00A0" + currency;

    /// <summary>
    /// An average as the source document writes one — <c>14.25 / 20</c> — or nothing at all when there is none.
    /// </summary>
    /// <remarks>
    /// The denominator is the one the school's own policy declares for the period. Two places, because that is how
    /// Beninese schools print averages and a verification page that disagrees with the card it checks reads as
    /// forged. Without a denominator the average is written alone.
    /// </remarks>
    public static string Average(double? average, double? outOf)
        => average is not { } value ? string.Empty
            : outOf is { } max ? string.Format(CultureInfo.InvariantCulture, "{0:0.00} / {1:0.##}", value, max)
            : value.ToString("0.00", CultureInfo.InvariantCulture);
}
