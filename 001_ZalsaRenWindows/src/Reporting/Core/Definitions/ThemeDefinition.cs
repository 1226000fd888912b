namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>Palette and default fonts shared by every <see cref="TextBlock"/> in a template.</summary>
/// <remarks>
/// Five colours and two default fonts, nothing else. Anything finer — orientation,
/// margins — belongs on <see cref="ReportTemplate"/>, not here.
/// </remarks>
public sealed class ThemeDefinition
{
    /// <summary>Brand colour.</summary>
    public string? Primary { get; set; }

    /// <summary>Accent colour.</summary>
    public string? Accent { get; set; }

    /// <summary>Default text colour.</summary>
    public string Text { get; set; }

    /// <summary>Secondary text.</summary>
    public string Muted { get; set; }

    /// <summary>Background behind cells and boxes that want one.</summary>
    public string Surface { get; set; }

    /// <summary>Default heading family.</summary>
    public string HeadingFont { get; set; }

    /// <summary>Default body family.</summary>
    public string BodyFont { get; set; }
}
