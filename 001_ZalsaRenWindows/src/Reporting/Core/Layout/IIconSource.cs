/*
 * A single lookup from icon name to drawable path data. Callers must handle a null result.
 */
namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// Resolves an icon name to the vector path-data a renderer draws; null when
/// no icon has that name. The catalogue behind it ships in the app, not with
/// a template.
/// </summary>
public interface IIconSource
{
    string? GetPathData(string name);
}
