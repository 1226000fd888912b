/*
 * The colours the report designer offers for a colour property: the report's own colour, the
 * school's brand colours, a few fixed ones and, for a background, no colour at all. Each carries
 * the value written into the patch and a swatch resolved against the design's and the school's
 * themes.
 */
using SkiaSharp;
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>One colour choice: the value a patch stores ("" for none stored), its label and swatch.</summary>
public sealed record DesignerColour(string Value, string Label, DesignerColourKind Kind, SKColor Swatch);

public static class DesignerPalette
{
    private static readonly (string Value, string Label, DesignerColourKind Kind)[] Choices =
    [
        ("@primary", "School colour", DesignerColourKind.Brand),
        ("@primary-light", "School colour, light", DesignerColourKind.Brand),
        ("@accent", "School accent", DesignerColourKind.Brand),
        ("@accent-light", "School accent, light", DesignerColourKind.Brand),
        ("@text", "Text", DesignerColourKind.Fixed),
        ("@muted", "Muted text", DesignerColourKind.Fixed),
        ("@surface", "Surface", DesignerColourKind.Fixed),
        ("#000000", "Black", DesignerColourKind.Fixed),
        ("#FFFFFF", "White", DesignerColourKind.Fixed),
    ];

    /// <summary>The choices for a fill (which may also be none) or for text and lines.</summary>
    public static IReadOnlyList<DesignerColour> For(ThemeDefinition? look, ThemeDefinition? school, bool forFill)
    {
        var theme = ReportTheme.Resolve(look, school);
        var list = new List<DesignerColour>();
        if (forFill) list.Add(new DesignerColour("none", "No colour", DesignerColourKind.None, SKColors.Transparent));
        list.Add(new DesignerColour(string.Empty, "As designed", DesignerColourKind.Default, theme.Muted));
        list.AddRange(Choices.Select(c => new DesignerColour(c.Value, c.Label, c.Kind, theme.Color(c.Value, SKColors.Transparent))));
        return list;
    }
}
