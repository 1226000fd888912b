/*
 * Links the help document, the navigation tree and the view model in both directions. Choosing a
 * tree item asks the view model to scroll to its anchor, and the view model answers through
 * ScrollRequested, which scrolls DocumentView. Scrolling the document reports each section reached
 * back to the view model, and CurrentEntryChanged then brings the matching tree item into view.
 */
using System.Windows;
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels;
using ZalsaRen.Windows.Views.Help;

namespace ZalsaRen.Windows.Views;

/// <summary>
/// Help viewer window.
/// </summary>
public partial class HelpWindow : Window
{
    private readonly HelpWindowViewModel _vm;

    public HelpWindow(HelpWindowViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = _vm;

        _vm.ScrollRequested += OnScrollRequested;
        _vm.CurrentEntryChanged += OnCurrentEntryChanged;
        DocumentView.SectionReached += OnSectionReached;
    }

    /// <summary>Navigate to the section carrying <paramref name="anchor"/>.</summary>
    public void ScrollToAnchor(string anchor)
    {
        // Before the window has loaded, the anchor is stored in the view model as pending instead
        // of scrolling; Window_Loaded later calls OnWindowLoaded on the view model.
        if (IsLoaded) _vm.ScrollToAnchor(anchor);
        else _vm.SetPendingAnchor(anchor);
    }

    private void OnScrollRequested(object? sender, string elementName) =>
        DocumentView.ScrollToElement(elementName);

    // keep the reader's tree selection in step with scrolling
    private void OnSectionReached(object? sender, string elementName) => _vm.OnSectionReached(elementName);

    // bring the current tree item into view
    private void OnCurrentEntryChanged(object? sender, HelpNavEntryVm entry)
    {
        // Background priority runs this after pending layout work, giving the tree a chance to
        // create the item's container first.
        Dispatcher.InvokeAsync(() =>
            FindContainer(NavTree, entry)?.BringIntoView(),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    // find the realised TreeViewItem whose DataContext is the given item
    private static TreeViewItem? FindContainer(DependencyObject parent, object item)
    {
        // Searches the visual tree depth first. Items in collapsed or not yet generated branches
        // have no container, so the result is null and nothing scrolls.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is TreeViewItem tvi && tvi.DataContext == item)
                return tvi;

            TreeViewItem? found = FindContainer(child, item);
            if (found != null) return found;
        }
        return null;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => _vm.OnWindowLoaded();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void NavTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Groups and entries both carry an anchor; a null selection or any other item type does
        // nothing.
        if (e.NewValue is HelpNavEntryVm entry)
            _vm.ScrollToAnchor(entry.Anchor);
        else if (e.NewValue is HelpNavGroupVm group)
            _vm.ScrollToAnchor(group.Anchor);
    }
}
