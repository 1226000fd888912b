/*
 * Resolves a school's and a look's theme definitions into one immutable set of colours and font
 * names, then maps report style values onto it. Resolve keeps, for each value, the first usable
 * candidate in precedence order. Color and Font turn tokens into the resolved values, while
 * IsColorToken, IsValidColor and IsFontToken only check a string's form. The ColorToken pattern is
 * shared by the checks and by Color, so both accept the same token shape.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// The colors and fonts that resolve the <c>@primary</c>, <c>@heading</c>, … tokens used anywhere in
/// a report. Precedence: <b>the school's</b> theme (falling back to the look's) → the built-in defaults.
/// </summary>
public sealed class ReportTheme
{
    /// <summary>The hard-coded defaults — used when neither the school nor the look sets a value.</summary>
    public static readonly ThemeDefinition BuiltInDefaults = new()
    {
        Primary = "#0D47A1",
        Accent = "#00897B",
        Text = "#1F2933",
        Muted = "#607D8B",
        Surface = "#FFFFFF",
        HeadingFont = "Poppins",
        BodyFont = "Lato",
    };

    /// <summary>
    /// Built from the defaults alone. It must stay declared after BuiltInDefaults, because static
    /// fields initialise in textual order and Resolve reads BuiltInDefaults, which would still be
    /// null if this line came first.
    /// </summary>
    public static readonly ReportTheme Default = Resolve(null, null);

    private ReportTheme(SKColor primary, SKColor accent, SKColor text, SKColor muted, SKColor surface,
        string headingFont, string bodyFont)
    {
        Primary = primary; Accent = accent; Text = text; Muted = muted; Surface = surface;
        HeadingFont = headingFont; BodyFont = bodyFont;
    }

    public SKColor Primary { get; }
    public SKColor Accent { get; }
    public SKColor Text { get; }
    public SKColor Muted { get; }
    public SKColor Surface { get; }
    public string HeadingFont { get; }
    public string BodyFont { get; }

    /// <summary>Resolves a theme from the look's and the school's <c>Theme</c> blocks.</summary>
    public static ReportTheme Resolve(ThemeDefinition? look, ThemeDefinition? school)
    {
        // Returns the first candidate that Geometry.TryParseColor accepts, so an unparsable school
        // value drops through to the look's value and then the default's. Black is returned only
        // if none of them parse.
        SKColor Pick(params string?[] candidates)
        {
            foreach (var candidate in candidates)
                if (Geometry.TryParseColor(candidate, out var color)) return color;
            return SKColors.Black;
        }

        // Takes the first non-blank candidate, trimmed. First throws when every candidate is
        // blank, and the non-blank default font names keep that from happening.
        string Text2(params string?[] candidates)
            => candidates.First(c => !string.IsNullOrWhiteSpace(c))!.Trim();

        // Only primary, accent and the two fonts consult the school's theme; text, muted and
        // surface come from the look or the defaults.
        return new ReportTheme(
            Pick(school?.Primary, look?.Primary, BuiltInDefaults.Primary),
            Pick(school?.Accent, look?.Accent, BuiltInDefaults.Accent),
            Pick(look?.Text, BuiltInDefaults.Text),
            Pick(look?.Muted, BuiltInDefaults.Muted),
            Pick(look?.Surface, BuiltInDefaults.Surface),
            Text2(school?.HeadingFont, look?.HeadingFont, BuiltInDefaults.HeadingFont),
            Text2(school?.BodyFont, look?.BodyFont, BuiltInDefaults.BodyFont));
    }

    /// <summary>A value other than a recognised <c>@token</c> is taken to be a literal color.</summary>
    public static bool IsValidColor(string value)
        => value is not null && (IsColorToken(value) || Geometry.TryParseColor(value, out _));

    /// <summary>Whether <paramref name="value"/> is a <c>@token[-light|-dark][/alpha]</c> token at all.</summary>
    public static bool IsColorToken(string value)
    {
        // Group 3 holds the opacity digits. Up to three digits match, so values from 101 to 999
        // pass the pattern and are rejected here.
        var match = ColorToken.Match(value.Trim());
        return match.Success &&
               (!match.Groups[3].Success || int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) <= 100);
    }

    /// <summary>Whether <paramref name="value"/> is an <c>@heading</c>/<c>@body</c> font token.</summary>
    public static bool IsFontToken(string value)
        => value is "@heading" or "@body";

    /// <summary>
    /// Resolves a color value: a <c>@primary</c> / <c>@accent</c> / <c>@text</c> / <c>@muted</c> /
    /// <c>@surface</c> token (optionally <c>-light</c> or <c>-dark</c>, optionally <c>/40</c> for
    /// opacity), or a literal color. Anything unrecognised falls back to <paramref name="fallback"/>.
    /// </summary>
    public SKColor Color(string? value, SKColor fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        value = value.Trim();

        // A value that isn't shaped like a token is tried as a literal colour before the fallback
        // is used.
        var match = ColorToken.Match(value);
        if (!match.Success)
            return Geometry.TryParseColor(value, out var literal) ? literal : fallback;

        // The pattern allows only five names, so the default arm always means surface.
        var color = match.Groups[1].Value switch
        {
            "primary" => Primary,
            "accent" => Accent,
            "text" => Text,
            "muted" => Muted,
            _ => Surface,
        };

        // -light moves each channel 92% of the way to white, so 0 becomes 235; -dark moves it 30%
        // toward black, so 200 becomes 140.
        color = match.Groups[2].Value switch
        {
            "-light" => Mix(color, SKColors.White, 0.92f),
            "-dark" => Mix(color, SKColors.Black, 0.30f),
            _ => color,
        };

        if (match.Groups[3].Success)
        {
            var opacity = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            // Opacity scales the existing alpha rather than replacing it: alpha 255 with /40 gives
            // round(255 × 0.4) = 102. A value such as /150 still matches the pattern, and the
            // clamp makes it act as /100.
            color = color.WithAlpha((byte)Math.Round(color.Alpha * Math.Clamp(opacity, 0, 100) / 100d));
        }

        return color;
    }

    /// <summary>The font family an <c>@heading</c>/<c>@body</c> token resolves to; other values are literal.</summary>
    public string Font(string family) => family switch
    {
        "@heading" => HeadingFont,
        "@body" => BodyFont,
        _ => family,
    };

    /// <summary>
    /// Blends each RGB channel linearly by amount and rounds the result. The original alpha is
    /// kept, so an opacity suffix applied afterwards still scales it.
    /// </summary>
    private static SKColor Mix(SKColor color, SKColor with, float amount)
    {
        byte Channel(byte a, byte b) => (byte)Math.Round(a + ((b - a) * amount));
        return new SKColor(Channel(color.Red, with.Red), Channel(color.Green, with.Green), Channel(color.Blue, with.Blue), color.Alpha);
    }

    // ----------------------------------------------------------- token grammar

    /// <summary>
    /// <c>@primary</c> / <c>@accent</c> / <c>@text</c> / <c>@muted</c> / <c>@surface</c>, optionally
    /// with a <c>-light</c> or <c>-dark</c> suffix, optionally followed by <c>/&lt;opacity 0–100&gt;</c>.
    /// </summary>
    private static readonly Regex ColorToken = new(
        @"^@(primary|accent|text|muted|surface)(-light|-dark)?(?:/(\d{1,3}))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
