/*
 * A page is an ordered list of drawing ops plus the disposable resources those ops use. Builders
 * register paths, paints and even whole pages with Own or Adopt. Dispose releases them in
 * registration order and then empties both lists.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// A finished page: the Render stage's output and every later stage's input — imposition
/// composes pages into sheets out of these, and the encoders emit from them.
/// </summary>
public sealed class RenderPage : IDisposable
{
    private readonly List<IDisposable> _owned = new();

    public RenderPage(float widthPt, float heightPt, float bleedPt, string name = "")
    {
        Width = widthPt;
        Height = heightPt;
        Bleed = bleedPt;
        Name = name;
    }

    /// <summary>Including the bleed margin around every edge.</summary>
    public float Width { get; }

    public float Height { get; }

    public float Bleed { get; }

    public string Name { get; }

    public List<RenderOp> Ops { get; } = new();

    /// <summary>
    /// Width and Height include bleed on every side, so a 100 × 60 page with 3 bleed trims to (3,
    /// 3)–(97, 57).
    /// </summary>
    public SKRect TrimBox => new(Bleed, Bleed, Width - Bleed, Height - Bleed);

    /// <summary>
    /// Takes ownership of a resource (paint, path, picture) built for this page; it is disposed
    /// with the page.
    /// </summary>
    public T Own<T>(T resource) where T : IDisposable
    {
        _owned.Add(resource);
        return resource;
    }

    /// <summary>
    /// Takes ownership of another page, which is then disposed with this one.
    /// </summary>
    internal void Adopt(RenderPage page)
    {
        _owned.Add(page);
    }

    public void Dispose()
    {
        foreach (var resource in _owned)
            resource.Dispose();

        // Clearing makes a second Dispose do nothing and leaves no ops pointing at freed
        // resources.
        _owned.Clear();
        Ops.Clear();
    }
}
