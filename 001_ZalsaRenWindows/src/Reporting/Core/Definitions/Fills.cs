/*
 * Paint and text-line descriptions shared by the elements: solid or gradient fills, strokes,
 * shadows, and the per-line text and conditional highlights used by table cells. Colours are hex
 * strings, and the initializers fill in whatever a design omits, such as a black stroke 0.5 wide.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>One colour along a gradient, positioned along its axis.</summary>
public sealed class GradientStop
{
    /// <summary>
    /// Position along the gradient, 0 being the start and 1 being the end of
    /// the gradient.
    /// </summary>
    public float Offset { get; set; }

    public string Color { get; set; } = "#000000";
}

public sealed class Gradient
{
    public GradientKind Kind { get; set; }

    /// <summary>
    /// The direction for <see cref="GradientKind.Linear" />, in degrees.
    /// Ignored for <see cref="GradientKind.Radial" />.
    /// </summary>
    public float Angle { get; set; }

    public List<GradientStop> Stops { get; set; } = new();
}

/// <summary>
/// What the inside of a shape or text frame is painted with: a solid colour,
/// or a gradient.
/// </summary>
public sealed class Fill
{
    /// <summary>
    /// Hex colour such as #1a1a1a or #1a1a1a80.
    /// </summary>
    public string? Color { get; set; }

    /// <summary>
    /// Any fill built by TemplatePatcher carries only Color, so Gradient stays null on it.
    /// </summary>
    public Gradient? Gradient { get; set; }
}

public sealed class Stroke
{
    public string Color { get; set; } = "#000000";
    /// <summary>
    /// TemplatePatcher uses these defaults when it has to create a stroke the design left out, or
    /// keep a width while recolouring.
    /// </summary>
    public float Width { get; set; } = 0.5f;

    /// <summary>Alternating dash and gap lengths in millimetres.</summary>
    public List<float>? Dash { get; set; }
}

public sealed class Shadow
{
    public string Color { get; set; } = "#40000000";
    public float OffsetX { get; set; }
    public float OffsetY { get; set; } = 0.6f;
    public float Blur { get; set; } = 0.8f;
}

public sealed class CellLine
{
    public string Text { get; set; } = string.Empty;
    public TextStyle? Font { get; set; }
}

/// <summary>Conditional styling for a table cell, row or column.</summary>
public sealed class CellHighlight
{
    public string When { get; set; } = string.Empty;
    public TextStyle? Font { get; set; }
    public Fill? Fill { get; set; }
}
