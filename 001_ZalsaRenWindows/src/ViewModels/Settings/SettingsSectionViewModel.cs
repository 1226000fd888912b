/*
 * Holds one Settings section: the text it is searched by and a loader that builds its controls.
 * EnsureLoadedAsync runs the loader only until it has succeeded once, and Invalidate clears that
 * state so it runs again. IsLoading stays true for the whole run, including the pause that lets
 * the window paint.
 */
namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// One section on the Settings page, with its title and the words it can be found by.
/// </summary>
public sealed class SettingsSectionViewModel : ViewModelBase
{
    /// <summary>
    /// Null for a section with nothing to build; EnsureLoadedAsync then returns at once.
    /// </summary>
    private readonly Func<Task>? _load;
    /// <summary>
    /// Set only after the loader completes without throwing, so a failed load is tried again the
    /// next time the section is shown.
    /// </summary>
    private bool _loaded;
    private string _title = string.Empty;
    private bool _isLoading;
    private bool _hasUnsavedChanges;

    public string Key { get; }

    public string IconKind { get; }

    public string Title
    {
        get => _title;
        private set => SetField(ref _title, value);
    }

    /// <summary>What the teacher can type to find this section.</summary>
    public string Keywords { get; private set; } = string.Empty;

    /// <summary>
    /// True while this section is laying itself out. The content area shows the busy panel
    /// instead of the blank one while it is.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetField(ref _isLoading, value);
    }

    /// <summary>
    /// True when there are changes not yet saved. The navigation marks the section.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set => SetField(ref _hasUnsavedChanges, value);
    }

    public SettingsSectionViewModel(string key, string iconKind, Func<Task>? load = null)
    {
        Key = key;
        IconKind = iconKind;
        _load = load;
    }

    /// <summary>Sets the two pieces of text the page works with.</summary>
    public void SetText(string title, string keywords)
    {
        Title = title;
        // Matches searches both texts, ignoring case under the current culture; a blank query
        // matches every section.
        Keywords = keywords;
    }

    /// <summary>True when the text matches the search.</summary>
    public bool Matches(string query) =>
        string.IsNullOrWhiteSpace(query)
        || Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || Keywords.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Builds the section's controls the first time it is shown, and again only after
    /// <see cref="Invalidate"/>.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        // A second call made while the first is still awaiting the loader also passes this check,
        // because _loaded is set only after the loader finishes.
        if (_loaded || _load is null) return;

        IsLoading = true;

        // Let the window paint the content area as 'loading' before it lays out the items.
        await Infrastructure.UiPause.LetTheWindowPaintAsync();

        try
        {
            // An exception is swallowed, and the finally block still clears IsLoading.
            await _load();
            _loaded = true;
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>The items are laid out again next time the section is shown.</summary>
    public void Invalidate() => _loaded = false;
}
