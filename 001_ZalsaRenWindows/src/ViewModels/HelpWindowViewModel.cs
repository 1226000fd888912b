/*
 * Builds the help window's sidebar from HelpSectionRegistry, translating every label through the
 * localization service and rebuilding it on language change or search. A scroll request or a
 * reported section marks the matching sidebar entry, updates the breadcrumb and raises events for
 * the view. The view handles ScrollRequested by scrolling to an element name and calls
 * OnSectionReached when a section comes into view. An anchor set before the window loads is held
 * until OnWindowLoaded runs.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels;

public class HelpWindowViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private string _searchText = string.Empty;
    private string _breadcrumb = string.Empty;
    private string _currentAnchor = string.Empty;
    /// <summary>
    /// Holds an anchor until OnWindowLoaded consumes it once.
    /// </summary>
    private string? _pendingAnchor;

    public ObservableCollection<HelpNavGroupVm> Groups { get; } = new();
    public ICommand ScrollToAnchorCommand { get; }

    /// <summary>
    /// Raised after ScrollToAnchor resolves the richText element name and marks the
    /// sidebar entry.
    /// </summary>
    public event EventHandler<string>? ScrollRequested;

    public string SearchText
    {
        get => _searchText;
        // Refilters on every assignment, even when the value is unchanged.
        set { SetField(ref _searchText, value); FilterGroups(value); }
    }

    public string Breadcrumb
    {
        get => _breadcrumb;
        private set => SetField(ref _breadcrumb, value);
    }

    public event EventHandler<HelpNavEntryVm?>? CurrentEntryChanged;

    /// <summary>
    /// Raised only from FilterGroups, so it is not re-evaluated after a language-change rebuild.
    /// </summary>
    public bool HasNoMatch => Groups.Count == 0 && !string.IsNullOrWhiteSpace(_searchText);

    public HelpWindowViewModel(ILocalizationService localization)
    {
        _localization = localization;
        ScrollToAnchorCommand = new RelayCommand<string>(anchor => ScrollToAnchor(anchor ?? string.Empty));
        localization.LanguageChanged += (_, _) => RefreshGroups();
        RefreshGroups();
    }

    public void OnWindowLoaded()
    {
        if (_pendingAnchor is { } anchor)
        {
            _pendingAnchor = null;
            // The anchor is cleared first, so a second load does not scroll again.
            ScrollToAnchor(anchor);
        }
    }

    public void ScrollToAnchor(string anchor)
    {
        if (!HelpSectionRegistry.AnchorToElementName.TryGetValue(anchor, out var elementName))
            elementName = "sec_overview";
        Mark(anchor);
        ScrollRequested?.Invoke(this, elementName);
    }

    public void OnSectionReached(string elementName)
    {
        // Find the anchor whose element name matches and mark it as current.
        var anchor = HelpSectionRegistry.Groups
            .SelectMany(g => g.Children.Select(c => c.Anchor).Append(g.Anchor))
            .FirstOrDefault(a => HelpSectionRegistry.AnchorToElementName.TryGetValue(a, out var en) && en == elementName);
        // Within each group the children are checked before the group's own anchor, and the first
        // match across all groups wins.
        if (anchor is not null) Mark(anchor);
    }

    /// <summary>
    /// Only entries currently in Groups can be highlighted, so entries hidden by the search stay
    /// unmarked.
    /// </summary>
    private void Mark(string anchor)
    {
        _currentAnchor = anchor;
        HelpNavEntryVm? found = null;
        foreach (var g in Groups)
        {
            var groupHit = g.Anchor == anchor;
            foreach (var c in g.Children)
            {
                c.IsCurrent = c.Anchor == anchor;
                // A child hit marks and expands its parent group too.
                if (c.IsCurrent) { groupHit = true; found = c; }
            }
            g.IsCurrent = groupHit;
            if (groupHit) g.IsExpanded = true;
        }
        UpdateBreadcrumb(anchor);
        // Raised only for a child match, never when only a group anchor matches.
        if (found is not null) CurrentEntryChanged?.Invoke(this, found);
    }

    public void SetPendingAnchor(string anchor) => _pendingAnchor = anchor;

    /// <summary>
    /// Reads the registry rather than Groups, so the trail stays correct while the sidebar is
    /// filtered.
    /// </summary>
    private void UpdateBreadcrumb(string anchor)
    {
        foreach (var group in HelpSectionRegistry.Groups)
        {
            if (group.Anchor == anchor) { Breadcrumb = T(group.LabelKey); return; }
            var child = group.Children.FirstOrDefault(c => c.Anchor == anchor);
            if (child is not null) { Breadcrumb = T(group.LabelKey) + "  ›  " + T(child.LabelKey); return; }
        }
        Breadcrumb = T("Help_Nav_Overview");
    }

    private void RefreshGroups()
    {
        Groups.Clear();
        foreach (var g in HelpSectionRegistry.Groups)
        {
            var children = g.Children.Select(e => new HelpNavEntryVm(e.Anchor, T(e.LabelKey))).ToList();
            Groups.Add(new HelpNavGroupVm(g.Anchor, T(g.LabelKey), g.IconKind, children));
        }
        // Rebuilding creates new entry objects, so the current anchor is marked again to keep the
        // highlight.
        if (_currentAnchor.Length > 0) Mark(_currentAnchor);
    }

    private void FilterGroups(string filter)
    {
        filter = filter.Trim();
        // Whitespace-only text restores the full list.
        if (filter.Length == 0) { RefreshGroups(); OnPropertyChanged(nameof(HasNoMatch)); return; }
        Groups.Clear();
        foreach (var g in HelpSectionRegistry.Groups)
        {
            var filtered = g.Children
                .Where(e => T(e.LabelKey).Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(e => new HelpNavEntryVm(e.Anchor, T(e.LabelKey)))
                .ToList();
            var groupLabel = T(g.LabelKey);
            // A match on the group label keeps all its children. Otherwise only matching children
            // stay, and a group with none is dropped. For example, a filter matching one child
            // label keeps that group with just that child.
            if (groupLabel.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                var all = g.Children.Select(e => new HelpNavEntryVm(e.Anchor, T(e.LabelKey))).ToList();
                Groups.Add(new HelpNavGroupVm(g.Anchor, groupLabel, g.IconKind, all));
            }
            else if (filtered.Count > 0)
            {
                Groups.Add(new HelpNavGroupVm(g.Anchor, groupLabel, g.IconKind, filtered));
            }
        }
        if (_currentAnchor.Length > 0) Mark(_currentAnchor);
        OnPropertyChanged(nameof(HasNoMatch));
    }

    /// <summary>
    /// Passes the key as both arguments to Translate.
    /// </summary>
    private string T(string key) => _localization.Translate(key, key);
}
