/*
 * Turns a subject's weekly hours into same-day block sizes, reads and writes stored patterns such
 * as "2+1", and lists alternative spreads. Plan with a pattern uses a parsed pattern whose blocks
 * add up to the hours, and otherwise falls back to the default plan. Alternatives starts from that
 * default and then adds even spreads, using the Describe string as the key to drop duplicates.
 */
namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// How a subject's weekly hours become same-day blocks.
///
/// Never more than <see cref="MaxBlockSize"/> consecutive periods on one day.
/// </summary>
public static class LessonBlocks
{
    /// <summary>
    /// The longest run ever taught. Raise it here and grid, suggestions and
    /// validation all pick the new ceiling up from one place.
    /// </summary>
    public const int MaxBlockSize = 3;

    /// <summary>
    /// The default plan: as few days as the cap allows, with the hours spread
    /// over them as evenly as they divide (5 hours: 3+2, 6 hours: 3+3,
    /// 7 hours: 3+2+2). Up to three hours are fixed: 1, 2 and 2+1.
    /// </summary>
    public static IReadOnlyList<int> Plan(int hoursPerWeek)
    {
        // Zero or negative hours give no blocks.
        if (hoursPerWeek <= 0) return Array.Empty<int>();

        // Small loads: three hours become 2+1 rather than one block of three.
        if (hoursPerWeek == 1) return new[] { 1 };
        if (hoursPerWeek == 2) return new[] { 2 };
        if (hoursPerWeek == 3) return new[] { 2, 1 };

        // Otherwise spread over the fewest days the cap allows, as evenly as
        // the periods divide.
        var days = (hoursPerWeek + MaxBlockSize - 1) / MaxBlockSize;
        // The number of days is the hours divided by the cap, rounded up. For 7 hours that is
        // (7+2)/3 = 3 days, which SplitEvenly turns into 3+2+2.
        var blocks = SplitEvenly(hoursPerWeek, days);
        return blocks;
    }

    /// <summary>
    /// Uses <paramref name="storedPattern"/> when it parses and its blocks sum
    /// to <paramref name="hoursPerWeek"/>; otherwise falls back to
    /// <see cref="Plan(int)"/>.
    ///
    /// A stale or corrupt pattern thus degrades to a safe default instead of
    /// leaving a subject with no lessons.
    /// </summary>
    public static IReadOnlyList<int> Plan(int hoursPerWeek, string? storedPattern)
    {
        var parsed = Parse(storedPattern);
        // The sum must match exactly: a stored "2+2" for 5 hours adds up to 4, so the default 3+2
        // is used instead. A valid pattern comes back in descending order, so "1+2" yields 2,1.
        if (parsed.Count > 0 && parsed.Sum() == hoursPerWeek) return parsed;

        return Plan(hoursPerWeek);
    }

    /// <summary>
    /// A stored pattern ("2+1") as blocks, ordered longest first.
    ///
    /// Empty when there is no pattern, so callers can fall back to
    /// <see cref="Plan(int)"/>; Empty also when ANY token is out of range, because a
    /// pattern that does not parse cleanly is safer reported as missing than
    /// half-read ("x", "1+9", "0+2" must not silently plan a 1+2).
    /// </summary>
    public static IReadOnlyList<int> Parse(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return Array.Empty<int>();

        var blocks = new List<int>();
        // Plus signs, commas, hyphens and spaces all separate blocks, and empty tokens are
        // dropped, so "2++1" reads as 2 and 1. A pattern made only of separators yields an empty
        // list.
        foreach (var token in pattern.Split(new[] { '+', ',', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A single token that is not an integer rejects the whole pattern.
            if (!int.TryParse(token.Trim(), out var size)) return Array.Empty<int>();

            // Blocks must lie within 1..MaxBlockSize; anything outside it is
            // corrupt.
            if (size <= 0 || size > MaxBlockSize) return Array.Empty<int>();

            blocks.Add(size);
        }

        // Sorting in descending order makes "1+2" and "2+1" the same plan, which Describe writes
        // as "2+1".
        blocks.Sort((a, b) => b.CompareTo(a));
        return blocks;
    }

    /// <summary>
    /// Blocks as stored and displayed: "2+1", "3+2". The inverse of
    /// <see cref="Parse"/>.
    /// </summary>
    public static string Describe(IReadOnlyList<int> blocks)
        => blocks.Count == 0 ? string.Empty : string.Join("+", blocks);

    /// <summary>
    /// Every sensible way of spreading <paramref name="hoursPerWeek"/> over
    /// consecutive-period days, default first. Spreads that describe the same
    /// blocks as an earlier one are dropped.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>> Alternatives(int hoursPerWeek)
    {
        if (hoursPerWeek <= 0) return Array.Empty<IReadOnlyList<int>>();

        var seen = new HashSet<string>();
        var result = new List<IReadOnlyList<int>>();
        void Offer(IReadOnlyList<int> blocks)
        {
            if (blocks.Count == 0) return;

            // Describe is used as the key, so two spreads with the same blocks in the same order
            // count once.
            var key = Describe(blocks);
            if (seen.Add(key)) result.Add(blocks);
        }

        Offer(Plan(hoursPerWeek));

        // From the fewest days up to one day a period: the even spreads a
        // teacher might want instead of the default.
        var fewest = (hoursPerWeek + MaxBlockSize - 1) / MaxBlockSize;
        // For 3 hours the default is 2+1. Then 1 day offers 3, 2 days gives 2+1 again and it is
        // dropped, and 3 days offers 1+1+1.
        for (var days = fewest; days <= hoursPerWeek; days++) Offer(SplitEvenly(hoursPerWeek, days));

        return result;
    }

    /// <summary>
    /// <paramref name="hours"/> as evenly as possible over <paramref name="days"/>
    /// days, larger blocks first ("2+2+2", "2+1+1+1").
    /// </summary>
    private static IReadOnlyList<int> SplitEvenly(int hours, int days)
    {
        if (days <= 0) return Array.Empty<int>();

        // For 5 hours over 3 days, baseSize is 1 and extraDays is 2, so the first two days get one
        // extra hour: 2+2+1.
        var baseSize = hours / days;
        var extraDays = hours % days;

        var blocks = new List<int>(days);
        for (var i = 0; i < days; i++)
            blocks.Add(baseSize + (i < extraDays ? 1 : 0));

        // Zero-sized blocks appear only when there are more days than hours. For example, 2 hours
        // over 3 days gives 1,1,0, which becomes 1,1.
        blocks.RemoveAll(static b => b == 0);
        return blocks;
    }
}
