/*
 * Base view model for a module page that lists its sub-modules and hosts the chosen one's page.
 * The list comes from the navigation catalog, filtered to pages the navigation service has
 * registered, and is rebuilt when the catalog raises CatalogChanged. Each reload, catalog event
 * and language event is marshalled onto the captured dispatcher. Choosing a sub-module resolves
 * its page into HostedContent and starts that page's navigation hook in the background. A page
 * that fails to resolve is replaced by a generated error panel.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalsaRen.Windows.ViewModels.Pages;

/// <summary>
/// Base for module pages that list their sub-modules and host the
/// selected one's page.
/// </summary>
public abstract class ModulePageViewModelBase : ViewModelBase, INavigable
{
    private readonly INavigationCatalog _catalog;
    private readonly INavigationService _navigationService;
    private readonly ILocalizationService _localization;
    private readonly Dispatcher _dispatcher;
    private readonly string _titleKey;
    private readonly string _subtitleKey;
    private readonly object _submodulesLock = new();
    private SubmoduleNavItem? _selectedSubmodule;
    private UserControl? _hostedContent;

    protected ModulePageViewModelBase(
        INavigationCatalog catalog,
        INavigationService navigationService,
        ILocalizationService localization,
        string titleKey,
        string subtitleKey)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        // When no Application exists, the dispatcher of the constructing thread is used instead.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _titleKey = titleKey;
        _subtitleKey = subtitleKey;
        Submodules = new ObservableCollection<SubmoduleNavItem>();
        // Once this is registered, WPF's collection views take the same lock when they touch
        // Submodules, which ReloadSubmodules holds while it rebuilds the list.
        BindingOperations.EnableCollectionSynchronization(Submodules, _submodulesLock);
        // Both handlers only queue work on the dispatcher, so these events may be raised from any
        // thread.
        _catalog.CatalogChanged += OnCatalogChanged;
        _localization.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// This is the key passed to GetSubmodulesFor, and it decides which sub-modules this page
    /// lists.
    /// </summary>
    protected abstract string ModulePageName { get; }

    public string Title => _localization.Translate(_titleKey, null);
    public string Subtitle => _localization.Translate(_subtitleKey, null);

    public ObservableCollection<SubmoduleNavItem> Submodules { get; }

    public bool HasSubmodules => Submodules.Count > 0;

    public SubmoduleNavItem? SelectedSubmodule
    {
        get => _selectedSubmodule;
        set
        {
            // Re-selecting the same item returns early, so the hosted page is not resolved a
            // second time.
            if (_selectedSubmodule == value) return;
            _selectedSubmodule = value;
            OnPropertyChanged(nameof(SelectedSubmodule));
            LoadSelectedSubmoduleContent();
        }
    }

    public UserControl? HostedContent
    {
        get => _hostedContent;
        set => SetField(ref _hostedContent, value);
    }

    /// <summary>
    /// The returned task completes at once, before the queued reload and selection have run on the
    /// dispatcher.
    /// </summary>
    public virtual Task OnNavigatedToAsync(object? parameter)
    {
        _dispatcher.InvokeAsync(() =>
        {
            ReloadSubmodules();
            SelectFirstSubmodule();
        });
        return Task.CompletedTask;
    }

    public virtual Task OnNavigatedFromAsync() => Task.CompletedTask;

    private void OnCatalogChanged(object? sender, EventArgs e)
    {
        _dispatcher.InvokeAsync(() =>
        {
            // The page name and content are captured before the list is cleared and refilled, so
            // the same page instance can be restored.
            var previousPageName = _selectedSubmodule?.PageName;
            var previousContent = _hostedContent;
            ReloadSubmodules();

            // Keep the current page when it survived the reload.
            var match = previousPageName != null
                ? Submodules.FirstOrDefault(s => s.PageName.Equals(previousPageName, StringComparison.OrdinalIgnoreCase))
                : null;
            if (match is not null)
            {
                // The backing fields are set directly to skip the setter's
                // LoadSelectedSubmoduleContent, which would resolve a fresh page and discard its
                // state. The item is matched by page name ignoring case, because the reload
                // creates new item objects.
                _selectedSubmodule = match;
                _hostedContent = previousContent;
                OnPropertyChanged(nameof(SelectedSubmodule));
                OnPropertyChanged(nameof(HostedContent));
                return;
            }
            SelectFirstSubmodule();
        });
    }

    private void OnLanguageChanged(object? sender, Language e)
    {
        _dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
        });
    }

    private void ReloadSubmodules()
    {
        // Catalog entries whose page is not registered are dropped before the lock is taken, so
        // only the swap runs under it.
        var visible = _catalog.GetSubmodulesFor(ModulePageName)
            .Where(s => _navigationService.IsPageRegistered(s.PageName))
            .ToList();
        lock (_submodulesLock)
        {
            Submodules.Clear();
            foreach (var item in visible)
                Submodules.Add(item);
        }
        OnPropertyChanged(nameof(HasSubmodules));
    }

    private void SelectFirstSubmodule()
    {
        SelectedSubmodule = Submodules.FirstOrDefault();
        // With an empty list the setter may return early on null, so the hosted content is cleared
        // explicitly.
        if (SelectedSubmodule is null)
            HostedContent = null;
    }

    private void LoadSelectedSubmoduleContent()
    {
        if (_selectedSubmodule is null)
        {
            HostedContent = null;
            return;
        }

        try
        {
            if (!_navigationService.IsPageRegistered(_selectedSubmodule.PageName))
            {
                HostedContent = null;
                return;
            }

            var page = _navigationService.ResolvePage(_selectedSubmodule.PageName);
            HostedContent = page;

            // The page's DataContext is tried first, then the page itself. A page offering neither
            // gets no navigation call.
            var target = page?.DataContext as INavigable ?? page as INavigable;
            if (target != null && ReferenceEquals(target, page))
            {
                // A page's own hook may touch its elements, so it runs on the page's dispatcher.
                _ = page!.Dispatcher.InvokeAsync(new Func<Task>(async () =>
                {
                    try { await target.OnNavigatedToAsync(null); } catch (Exception) { }
                }));
            }
            else if (target != null)
            {
                // The hook runs on the thread pool and is not awaited, so the page is shown before
                // its own loading finishes, and errors from the hook are swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await target.OnNavigatedToAsync(null).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // A failing page hook must not take down the module page.
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Errors raised while checking or resolving the page replace the content with an error
            // panel instead of escaping to the caller.
            HostedContent = BuildErrorView(_selectedSubmodule.PageName, ex);
        }
    }

    private static UserControl BuildErrorView(string pageName, Exception ex)
    {
        // Errors from a reflection call arrive wrapped, so the inner exception is shown. For
        // example, a wrapped InvalidOperationException displays its own message and stack.
        var error = ex is TargetInvocationException tie && tie.InnerException != null
            ? tie.InnerException
            : ex;

        // The full exception text goes in a read-only, selectable box capped at 360 pixels high.
        var details = new TextBox
        {
            Text = error.ToString(),
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 360
        };

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "Failed to load sub-module '" + pageName + "'",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = error.Message,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(details);

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel
        };

        return new UserControl { Content = scroller };
    }
}
