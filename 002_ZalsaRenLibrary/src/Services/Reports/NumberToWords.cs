/*
 * Spells a whole number in English or French words, and Amount adds the CFA franc currency with a
 * leading capital. Each language peels off named scale groups from the largest down and renders
 * each group below a thousand with its own helper. The pieces are joined with spaces. Zero is
 * answered first, and a negative number gets a leading minus word.
 */
namespace ZalsaRen.Library.Services.Reports;

/// <summary>
/// The amount of a payment written out in words, in English or French, for receipts in
/// CFA francs. The figure alone can be altered after the fact; the words cannot so easily.
///
/// The whole class is pure: no state, no locale, no clock.
/// </summary>
public static class NumberToWords
{
    /// <summary>
    /// Words for <paramref name="n"/>, lower-case, no sentence punctuation. A language
    /// starting with <c>fr</c> yields French; anything else yields English.
    /// </summary>
    public static string Convert(long n, string language) =>
        IsFrench(language) ? French(n) : English(n);

    /// <summary>
    /// The sum as a receipt words it, with the currency and a leading capital:
    /// <c>Deux mille francs CFA</c>, <c>One franc CFA</c>.
    /// </summary>
    public static string Amount(long amount, string language)
    {
        var words = Convert(amount, language);
        // The plural applies from 2 upward in either direction, so 0 and 1 take "franc CFA". For
        // example, 1 gives "One franc CFA" and -2 gives "Minus two francs CFA".
        var currency = Math.Abs(amount) >= 2 ? "francs CFA" : "franc CFA";
        return Capitalise(words + " " + currency);
    }

    /// <summary>
    /// Any code starting with fr, in any case, such as FR or fr-CM, selects French. Null selects
    /// English.
    /// </summary>
    public static bool IsFrench(string? language) =>
        language != null && language.StartsWith("fr", StringComparison.OrdinalIgnoreCase);

    private static string Capitalise(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    // ---------------- English ----------------

    private static readonly string[] OnesEn =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
        "eighteen", "nineteen"
    };

    private static readonly string[] TensEn =
        { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

    private static readonly (long Scale, string Name)[] ScalesEn =
    {
        (1_000_000_000_000L, "trillion"),
        (1_000_000_000L, "billion"),
        (1_000_000L, "million"),
        (1_000L, "thousand"),
    };

    private static string English(long n)
    {
        if (n == 0) return OnesEn[0];
        if (n < 0) return "minus " + English(-n);

        var parts = new List<string>();

        foreach (var (scale, singular) in ScalesEn)
        {
            // Scales run from largest to smallest, and a scale the remainder has fallen below is
            // skipped. So 1,000,005 yields "one million" and then "and five", with no empty
            // thousand group.
            if (n < scale) continue;

            // Groups above a thousand never get a leading and, so 105,000 reads "one hundred and
            // five thousand".
            parts.Add(EnglishBelowThousand((int)(n / scale), andBeforeTens: false) + " " + singular);
            n %= scale;
        }

        // "and" before the tens when something larger precedes them --
        // "one hundred and five", "one thousand and five".
        if (n > 0) parts.Add(EnglishBelowThousand((int)n, andBeforeTens: parts.Count > 0));

        return string.Join(" ", parts);
    }

    private static string EnglishBelowThousand(int n, bool andBeforeTens)
    {
        var parts = new List<string>();

        if (n >= 100)
        {
            parts.Add(OnesEn[n / 100] + " hundred");
            n %= 100;
        }

        if (n > 0)
        {
            // And is inserted after the hundreds or after any larger group. For example, 115 gives
            // "one hundred and fifteen" and 1,015 gives "one thousand and fifteen".
            if (parts.Count > 0 | andBeforeTens) parts.Add("and");

            parts.Add(n < 20
                ? OnesEn[n]
                : TensEn[n / 10] + (n % 10 > 0 ? "-" + OnesEn[n % 10] : ""));
        }

        return string.Join(" ", parts);
    }

    // ---------------- Français ----------------

    private static readonly string[] OnesFr =
    {
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix",
        "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf"
    };

    private static readonly string[] TensFr =
        { "", "", "vingt", "trente", "quarante", "cinquante", "soixante" };

    private static readonly (long Scale, string Singular, string Plural)[] ScalesFr =
    {
        (1_000_000_000_000L, "billion", "billions"),
        (1_000_000_000L, "milliard", "milliards"),
        (1_000_000L, "million", "millions"),
    };

    private static string French(long n)
    {
        if (n == 0) return OnesFr[0];
        if (n < 0) return "moins " + French(-n);

        var parts = new List<string>();

        // French names the thousand millions of the long scale "milliard", where English
        // says "billion": 1,000,000,000 is a milliard, 1,000,000,000,000 a billion.
        foreach (var (scale, singular, plural) in ScalesFr)
        {
            if (n < scale) continue;

            // A count of one takes the singular, so 1,000,000 is "un million" and 3,000,000,000 is
            // "trois milliards". Counts are rendered as final, so 200,000,000 keeps "deux cents
            // millions".
            long count = n / scale;
            parts.Add(FrenchBelowThousand((int)count, isFinal: true) + " " + (count > 1 ? plural : singular));
            n %= scale;
        }

        // "mille" takes no "un" before it: 1,000 is "mille", and 2,000 is "deux mille".
        if (n >= 1000)
        {
            int count = (int)(n / 1000);
            // The count is rendered as non-final, so the plural agreement drops: 80,000 gives
            // "quatre-vingt mille" and 200,000 gives "deux cent mille".
            parts.Add(count == 1 ? "mille" : FrenchBelowThousand(count, isFinal: false) + " mille");
            n %= 1000;
        }

        if (n > 0) parts.Add(FrenchBelowThousand((int)n, isFinal: true));

        return string.Join(" ", parts);
    }

    private static string FrenchBelowThousand(int n, bool isFinal)
    {
        var parts = new List<string>();

        if (n >= 100)
        {
            int hundreds = n / 100;
            int rest = n % 100;

            // "cent" of one is "cent"; cent of more is "deux cents" -- plural only when
            // nothing follows, which is why 200 keeps its "s" and 205 does not have one.
            string h = hundreds == 1 ? "cent" : OnesFr[hundreds] + " cent";
            if (hundreds > 1 && rest == 0 && isFinal) h += "s";

            parts.Add(h);
            n = rest;
        }

        if (n > 0) parts.Add(FrenchBelowHundred(n, isFinal));

        return string.Join(" ", parts);
    }

    /// <remarks>
    /// Seventy, eighty and ninety are built from sixty, four twenties and four
    /// twenties-plus-ten.
    /// </remarks>
    private static string FrenchBelowHundred(int n, bool isFinal)
    {
        if (n < 20) return OnesFr[n];

        int ten = n / 10;
        int unit = n % 10;

        switch (ten)
        {
            case 7:
                // 71 uses et, giving "soixante et onze". 72 to 79 hyphenate sixty with twelve to
                // nineteen, so 75 gives "soixante-quinze".
                return unit == 1 ? "soixante et onze" : "soixante-" + OnesFr[10 + unit];

            case 8:
                // Eighty on its own takes an s only at the end of the number, and 81 has no et,
                // giving "quatre-vingt-un".
                if (unit == 0) return isFinal ? "quatre-vingts" : "quatre-vingt";
                return "quatre-vingt-" + OnesFr[unit];

            case 9:
                // Ninety to ninety-nine add ten to nineteen, so 91 gives "quatre-vingt-onze" and
                // 90 gives "quatre-vingt-dix".
                return "quatre-vingt-" + OnesFr[10 + unit];

            default:
                if (unit == 0) return TensFr[ten];
                // This covers twenty to sixty-nine. For example, 21 gives "vingt et un", 25 gives
                // "vingt-cinq" and 60 gives "soixante".
                return unit == 1 ? TensFr[ten] + " et un" : TensFr[ten] + "-" + OnesFr[unit];
        }
    }
}
