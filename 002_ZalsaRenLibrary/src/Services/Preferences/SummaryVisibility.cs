/*
 * Converts the set of summary groups covered by the "hide amounts" switch to and from a
 * comma-separated stored string.
 */
namespace ZalsaRen.Library.Services.Preferences;

/// <summary>
/// What the ‘hide amounts’ switch covers. A group is hidden only when both the owner has switched the
/// privacy mode on and the group is one this setting names.
/// </summary>
public static class SummaryVisibility
{
    /// <summary>What an unset school gets.</summary>
    public static readonly IReadOnlySet<SummaryGroup> Default = new HashSet<SummaryGroup> { SummaryGroup.Money };

    /// <summary>Every group, in declaration order.</summary>
    public static IReadOnlyList<SummaryGroup> All { get; } = Enum.GetValues<SummaryGroup>();

    /// <summary>
    /// Reads a stored list. Null is the default; a value that reads as nothing at all is an
    /// empty set — so automatic masking turned on with every box left ticked off is honoured rather than
    /// defaulted.
    /// </summary>
    public static IReadOnlySet<SummaryGroup> Parse(string? stored)
    {
        // Only null means "never set" and yields Default. An empty string or " , " yields an empty
        // set instead.
        if (stored is null) return Default;

        var found = new HashSet<SummaryGroup>();
        // Entries are trimmed and matched without regard to case, and unknown names are dropped.
        // For example, "money, Money ,bogus" becomes {Money}. IsDefined also rejects numeric text
        // such as "99", which TryParse would otherwise accept.
        foreach (var part in stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse(part, ignoreCase: true, out SummaryGroup g) && Enum.IsDefined(g))
                found.Add(g);

        return found;
    }

    /// <summary>
    /// The inverse of <see cref="Parse"/>. Names are sorted so the stored value is stable: the same set
    /// always reads back as the same string.
    /// </summary>
    public static string Format(IEnumerable<SummaryGroup> groups)
    {
        if (groups is null) return string.Empty;

        var chosen = new HashSet<SummaryGroup>(groups);
        // Output follows Enum.GetValues order, which is the enum's numeric order, not the order
        // given. Duplicates collapse through the HashSet, and an empty set gives "".
        return string.Join(",", Enum.GetValues<SummaryGroup>().Where(chosen.Contains).Select(g => g.ToString()));
    }
}
