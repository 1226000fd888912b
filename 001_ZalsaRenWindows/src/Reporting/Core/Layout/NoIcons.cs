/*
 * An IIconSource whose lookups all return null, for drawing without icons.
 */
namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>An icon source that has no icons.</summary>
public sealed class NoIcons : IIconSource
{
    public static readonly NoIcons Instance = new();

    public string? GetPathData(string name) => null;
}
