/*
 * The navigation entries: a sidebar module of the main window, and the permitted modules and
 * submodules that the navigation catalogue reads from the database. Each carries the page name
 * the navigation service shows.
 */
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Models;

/// <summary>A sidebar module; the title is relabelled in place when the language changes.</summary>
public class NavigationItem : ViewModelBase
{
    private string _title;

    public NavigationItem(string title, string iconKind, string pageName, int order)
    {
        _title = title;
        IconKind = iconKind;
        PageName = pageName;
        Order = order;
    }

    public string Title
    {
        get => _title;
        set => SetField(ref _title, value);
    }

    public string IconKind { get; }
    public string PageName { get; }
    public int Order { get; }
}

/// <summary>A module the signed-in user may open, with its page name and sidebar order.</summary>
public sealed record ModuleNavItem(long Id, string Code, string Label, string IconKind, string PageName, int SortOrder);

/// <summary>A submodule tab of a module; PageName is the page the navigation service shows for it.</summary>
public sealed record SubmoduleNavItem(
    long Id, long ModuleId, string Code, string Label, string IconKind, string PageName, int SortOrder);
