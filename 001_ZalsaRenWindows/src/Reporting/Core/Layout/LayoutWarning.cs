/*
 * A problem met while laying a report out that did not stop it: the element it concerns and what
 * went wrong.
 */
namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>A layout problem that left part of a page blank instead of failing the report.</summary>
public sealed record LayoutWarning(string? Element, string Message);
