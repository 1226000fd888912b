/*
 * Callout kinds for help pages. Tip is the value used when none is set, as it is the zero member.
 */
namespace ZalsaRen.Windows.Views.Help;

/// <summary>
/// The three kinds of callout a help page can carry — a plain tip, a
/// neutral note, or a warning. The window resolves the kind to its
/// display colour in XAML, so this type only needs to name the kind,
/// not how it looks.
/// </summary>
public enum HelpTipKind
{
    Tip,
    Note,
    Warning
}
