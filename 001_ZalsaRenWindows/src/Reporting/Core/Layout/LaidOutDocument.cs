namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// A fully laid-out document, ready for the encoders. Ownership of the pages is the
/// caller's once this is returned.
/// </summary>
public sealed record LaidOutDocument(
    string Title,
    IReadOnlyList<RenderPage> Pages,
    string? FileName = null);
