/*
 * Maps a seed to one of six theme brushes that are looked up by resource key, so chips for the
 * same role name or user id always share a colour. A number is reduced to its absolute value
 * modulo six. A string first goes through a fixed multiply-and-add hash. Both paths end in a
 * resource lookup that falls back to steel blue.
 */
namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// Resolves a stable accent colour for any given seed, such as a role's name
/// or a user's id, by hashing the seed into one of six theme accent brushes.
/// </summary>
public static class AccentBrushPalette
{
    private static readonly string[] _keys =
    {
        "OptionAccent1",
        "OptionAccent2",
        "OptionAccent3",
        "OptionAccent4",
        "OptionAccent5",
        "OptionAccent6"
    };

    /// <summary>
    /// The number of distinct colours this palette holds.
    /// </summary>
    public static int Count => _keys.Length;

    /// <summary>
    /// The stable accent for the given numeric seed, such as a role's or a
    /// user's id. The same seed always resolves to the same colour.
    /// </summary>
    public static System.Windows.Media.Brush Resolve(long seed)
    {
        // Example: seed -7 becomes 7, and 7 % 6 is 1, which selects OptionAccent2.
        var index = (int)(System.Math.Abs(seed) % _keys.Length);
        return ResolveByIndex(index);
    }

    /// <summary>
    /// The stable accent for the given string seed, such as a role's name.
    /// The same seed always resolves to the same colour.
    /// </summary>
    public static System.Windows.Media.Brush Resolve(string? seed)
    {
        // Null and empty seeds both take the first accent.
        if (string.IsNullOrEmpty(seed))
        {
            return ResolveByIndex(0);
        }

        // A hash of its own keeps this stable between runs, which
        // string.GetHashCode does not.
        unchecked
        {
            var hash = 23;
            foreach (var c in seed)
            {
                // Example: "ab" gives 23*31+97 = 810, then 810*31+98 = 25208, and 25208 % 6 is 2,
                // which selects OptionAccent3.
                hash = (hash * 31) + c;
            }

            var index = System.Math.Abs(hash) % _keys.Length;
            return ResolveByIndex(index);
        }
    }

    private static System.Windows.Media.Brush ResolveByIndex(int index)
    {
        var key = _keys[index];
        // The resources are read on every call, so the brush reflects the resources in place at
        // that moment. Outside a running application, or when the key is absent, steel blue is
        // used.
        if (System.Windows.Application.Current?.Resources.Contains(key) == true &&
            System.Windows.Application.Current.Resources[key] is
                System.Windows.Media.Brush brush)
        {
            return brush;
        }

        return System.Windows.Media.Brushes.SteelBlue;
    }
}
