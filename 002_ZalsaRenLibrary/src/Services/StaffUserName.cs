/*
 * Picks a login name for a staff member. A normalised email wins if it is free. Otherwise, first
 * and last names are reduced to lower-case letters and digits and joined by a dot. Numeric
 * suffixes are then tried until the caller's isTaken check says a candidate is free. For and
 * ForAsync run the same steps and differ only in how the check is awaited.
 */
namespace ZalsaRen.Library.Services;

/// <summary>
/// How a staff account is named.
///
/// <para>
/// The name prefers the address the person is already known by, and
/// otherwise is derived from their name, kept distinct from every name
/// already in use.
/// </para>
///
/// <para>
/// <c>A</c> and <c>a</c> name the same real inbox, so the name is stored and
/// compared lower-cased — two staff must not be able to enter the same
/// mailbox twice by varying case.
/// </para>
/// </summary>
public static class StaffUserName
{
    /// <summary>Maximum length of a user name.</summary>
    public const int MaxLength = 100;

    /// <summary>
    /// Last resort when both the email and the names are unusable, and
    /// only then.
    /// </summary>
    public const string Fallback = "staff";

    /// <summary>
    /// Chooses <paramref name="email"/> when there is one and it is free, and
    /// otherwise derives a name distinct from anything already in use.
    ///
    /// <para>
    /// <paramref name="isTaken"/> is consulted for the email and for each
    /// derived candidate.
    /// </para>
    /// </summary>
    public static string For(
        string? firstName,
        string? lastName,
        string? email,
        Func<string, bool> isTaken)
    {
        ArgumentNullException.ThrowIfNull(isTaken);

        var address = Normalise(email);
        // A malformed email is skipped outright, as is a valid one that is already taken; either
        // way the name is derived.
        if (address is not null && !isTaken(address))
            return address;

        // First and last name joined by a dot. Letters and digits only, so
        // the result cannot smuggle in @ or whitespace and parse as an address
        // the person never registered.
        var baseName = Slug(firstName);
        var last = Slug(lastName);
        // Example: Mary-Jane and O'Neil give maryjane and oneil, joined to maryjane.oneil. With
        // only a last name, the dot is left out.
        if (last.Length > 0)
            baseName = baseName.Length > 0 ? $"{baseName}.{last}" : last;

        // Fallback applies only when both names slug to nothing, such as names made only of
        // punctuation.
        if (baseName.Length == 0)
            baseName = Fallback;

        // Capped at 96 characters so that the longest suffix, 9999, still fits within 100.
        if (baseName.Length > MaxLength - 4)
            baseName = baseName[..(MaxLength - 4)];

        if (!isTaken(baseName)) return baseName;

        // Numeric suffixes: name, name2, name3, ... — readable.
        for (var i = 2; i < 10_000; i++)
        {
            // Both branches build the same string, so candidates run name2, name3, up to name9999.
            var candidate = i == 2 ? $"{baseName}2" : $"{baseName}{i}";
            if (!isTaken(candidate)) return candidate;
        }

        // Impossible in practice; bounded so it cannot loop forever.
        return $"{baseName}{Guid.NewGuid():N}"[..MaxLength];
    }

    /// <summary>
    /// Returns the lower-cased, trimmed address, or <c>null</c> when the value
    /// is not recognisably one — in which case it must not be used as a name.
    /// Deliberately conservative: a false negative falls back to a derived
    /// name, a false positive locks someone's login to a string they
    /// never entered.
    /// </summary>
    public static string? Normalise(string? email)
    {
        var value = email?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Length > MaxLength) return null;

        var at = value.IndexOf('@');
        if (at <= 0 || at != value.LastIndexOf('@')) return null;

        var domain = value[(at + 1)..];
        if (domain.Length < 3 || !domain.Contains('.')) return null;
        if (domain.StartsWith('.') || domain.EndsWith('.')) return null;
        // Any whitespace left inside the address, not just at the ends, rejects it.
        if (value.Any(char.IsWhiteSpace)) return null;

        return value;
    }

    /// <summary>True when <paramref name="userName"/> is a recognisable email address.</summary>
    public static bool IsEmail(string? userName) => Normalise(userName) is not null;

    /// <summary>
    /// The async form of <see cref="For"/>, for callers that decide whether a
    /// name is free by an asynchronous lookup. Same algorithm, one check per
    /// candidate.
    /// </summary>
    public static async Task<string> ForAsync(
        string? firstName,
        string? lastName,
        string? email,
        Func<string, Task<bool>> isTakenAsync)
    {
        ArgumentNullException.ThrowIfNull(isTakenAsync);

        var address = Normalise(email);
        // Each check is awaited in turn, so at most one lookup is outstanding at a time.
        if (address is not null && !await isTakenAsync(address))
            return address;

        var baseName = Slug(firstName);
        var last = Slug(lastName);
        if (last.Length > 0)
            baseName = baseName.Length > 0 ? $"{baseName}.{last}" : last;

        if (baseName.Length == 0)
            baseName = Fallback;

        if (baseName.Length > MaxLength - 4)
            baseName = baseName[..(MaxLength - 4)];

        if (!await isTakenAsync(baseName)) return baseName;

        for (var i = 2; i < 10_000; i++)
        {
            var candidate = i == 2 ? $"{baseName}2" : $"{baseName}{i}";
            if (!await isTakenAsync(candidate)) return candidate;
        }

        return $"{baseName}{Guid.NewGuid():N}"[..MaxLength];
    }

    private static string Slug(string? value)
    {
        // Null, empty and whitespace-only values slug to an empty string. Non-ASCII letters such
        // as é are kept, since IsLetterOrDigit is not limited to ASCII.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // Letters and digits only. Whitespace, commas, apostrophes and
        // hyphens all normalise away rather than being translated, because
        // this is a uniqueness token.
        return new string(value.Trim().ToLowerInvariant()
            .Where(char.IsLetterOrDigit).ToArray());
    }
}
