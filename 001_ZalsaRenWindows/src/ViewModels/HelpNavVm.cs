/*
 * View models for a two-level help navigation tree: top-level groups carry an icon name and a list
 * of child entries, and each node has an anchor and a label. Only IsCurrent and IsExpanded change
 * after construction, and both are set through SetField.
 */
namespace ZalsaRen.Windows.ViewModels;

using System.Collections.Generic;

/// <summary>One child entry in the help topic navigation tree.</summary>
public sealed class HelpNavEntryVm : ViewModelBase
{
    private bool _isCurrent;

    public HelpNavEntryVm(string anchor, string label)
    {
        Anchor = anchor;
        Label = label;
    }

    public string Anchor { get; }
    public string Label { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetField(ref _isCurrent, value);
    }
}

/// <summary>One top-level group in the help topic navigation tree.</summary>
public sealed class HelpNavGroupVm : ViewModelBase
{
    private bool _isCurrent;
    private bool _isExpanded;

    public HelpNavGroupVm(
        string anchor,
        string label,
        string iconKind,
        IReadOnlyList<HelpNavEntryVm> children)
    {
        Anchor = anchor;
        Label = label;
        IconKind = iconKind;
        // The list is stored as given, without copying.
        Children = children;
        // Groups start expanded, so their entries are visible without a click.
        _isExpanded = true;
    }

    public string Anchor { get; }
    public string Label { get; }
    public string IconKind { get; }
    public IReadOnlyList<HelpNavEntryVm> Children { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetField(ref _isCurrent, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }
}
