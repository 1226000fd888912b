using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Core;

/// <summary>A single problem found while checking a template.</summary>
public sealed record TemplateDiagnostic(DiagnosticSeverity Severity, string Element, string? Property, string Message)
{
    /// <summary>The property the problem sits on, or empty for an element-level one.</summary>
    public string? Property { get; init; } = Property;

    /// <summary>A one-line rendering for logs or a validation panel.</summary>
    public override string ToString() => $"{this.Severity}: {this.Element}.{this.Property}: {this.Message}";
}
