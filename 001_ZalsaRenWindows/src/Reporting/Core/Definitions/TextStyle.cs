/*
 * A text style: every property is optional, so a style can be laid over another and only what it
 * sets shows through. Families may be the theme tokens @heading and @body, colours theme tokens.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>Font, size, weight, colour, alignment and spacing of a run of text.</summary>
public sealed class TextStyle
{
    public string? FontFamily { get; set; }
    public float? FontSize { get; set; }
    public int? FontWeight { get; set; }
    public bool? Italic { get; set; }
    public string? Color { get; set; }
    public HorizontalAlign? Align { get; set; }
    public VerticalAlign? VerticalAlign { get; set; }
    public float? LineHeight { get; set; }
    public float? LetterSpacing { get; set; }
    public bool? Uppercase { get; set; }
}
