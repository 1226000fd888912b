/*
 * Three fits for an image item. Cover is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// How an image item fills its box.
/// </summary>
public enum ImageFit
{
    Cover,
    Contain,
    Stretch,
}
