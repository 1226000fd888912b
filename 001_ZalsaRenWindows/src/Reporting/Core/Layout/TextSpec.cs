using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// The typographic style of a run of text — font, size, color, alignment, and the line metrics that
/// the layouter needs.
/// </summary>
public sealed record TextSpec(
    ReportFont Font,
    float Size,
    SKColor Color,
    HorizontalAlign Align = HorizontalAlign.Left,
    VerticalAlign VerticalAlign = VerticalAlign.Top,
    float LineHeight = 1.15f,
    float LetterSpacing = 0f,
    bool Wrap = true,
    int? MaxLines = null);
