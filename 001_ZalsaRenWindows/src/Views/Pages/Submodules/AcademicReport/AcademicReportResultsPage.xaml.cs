/*
 * Code-behind for the results broadsheet grid. The grid's columns are split in two: the first six
 * stay as they are, and one mark column per subject is added after them. The subject columns are
 * rebuilt whenever the view model raises a change for SubjectHeaders. Header clicks on the first
 * three columns are passed to the view model's SortBy, and the other columns never sort. A
 * separate footer ScrollViewer follows the grid's horizontal scrolling.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

namespace ZalsaRen.Windows.Views.Pages.Submodules.AcademicReport;

public partial class AcademicReportResultsPage : UserControl
{
    private readonly AcademicReportResultsPageViewModel _vm;
    private static readonly SolidColorBrush FailingBrush = new((Color)ColorConverter.ConvertFromString("#F44336")!);
    private static readonly SolidColorBrush FooterBrush  = new((Color)ColorConverter.ConvertFromString("#4CAF50")!);

    /// <summary>
    /// Freezing the two shared static brushes makes them immutable, so every generated column style
    /// can use the same instances.
    /// </summary>
    static AcademicReportResultsPage()
    {
        FailingBrush.Freeze();
        FooterBrush.Freeze();
    }

    public AcademicReportResultsPage(AcademicReportResultsPageViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Only SubjectHeaders changes are acted on here; all other data reaches the grid through
        // bindings.
        vm.PropertyChanged += OnViewModelPropertyChanged;
        // The grid's inner ScrollViewer only exists once its template has been applied, so the
        // search waits for Loaded.
        BroadsheetGrid.Loaded += (_, _) => AttachFooterScrollSync();
    }

    private void AttachFooterScrollSync()
    {
        var sv = FindDescendantScrollViewer(BroadsheetGrid!);
        if (sv == null) return;
        sv.ScrollChanged += (_, e) =>
        {
            // Only horizontal movement is copied to the footer, so it keeps its columns lined up
            // with the grid while vertical scrolling leaves it alone.
            if (Math.Abs(e.HorizontalChange) > 0)
                FooterScrollViewer!.ScrollToHorizontalOffset(e.HorizontalOffset);
        };
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, checking each child before
    /// going into that child's own subtree; returns null if none exists.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer sv) return sv;
            var found = FindDescendantScrollViewer(child);
            if (found != null) return found;
        }
        return null;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AcademicReportResultsPageViewModel.SubjectHeaders))
            RebuildSubjectColumns();
    }

    private void OnDataGridSorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the DataGrid's own sorting, so row order comes only from
        // the view model.
        e.Handled = true;
        int colIndex = BroadsheetGrid!.Columns.IndexOf(e.Column);
        // Maps column positions to property names: 0 is Position, 1 is Name, 2 is Average. Any
        // other column returns here without changing the sort arrows.
        string? sortProp = colIndex switch { 0 => "Position", 1 => "Name", 2 => "Average", _ => null };
        if (sortProp == null) return;

        // The arrow direction comes from the column's previous arrow. A column that is unsorted or
        // descending becomes ascending, and an ascending column becomes descending.
        var direction = e.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        _vm.SortBy(sortProp);

        // All arrows are cleared first so that only the clicked column shows one.
        foreach (var col in BroadsheetGrid.Columns) col.SortDirection = null;
        e.Column.SortDirection = direction;
    }

    private void RebuildSubjectColumns()
    {
        if (BroadsheetGrid == null) return;
        // Removes everything from index 6 onward, which leaves the fixed leading columns untouched
        // and prevents duplicate subject columns on repeated rebuilds.
        while (BroadsheetGrid.Columns.Count > 6)
            BroadsheetGrid.Columns.RemoveAt(6);

        var headerTemplate = (DataTemplate)Resources["SubjectHeaderTemplate"];
        // Column i binds to MarkCells[i] on each row. If SubjectHeaders has 4 entries, columns 6
        // to 9 read MarkCells[0] to MarkCells[3], so each row needs at least that many cells.
        for (int i = 0; i < _vm.SubjectHeaders.Count; i++)
        {
            int cellIdx = i;
            var baseStyle = (Style)Resources["MarkCellBaseStyle"];
            var style = new Style(typeof(TextBlock), baseStyle);
            var failTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"MarkCells[{cellIdx}].IsFailingMark"),
                Value   = true
            };
            failTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, FailingBrush));
            style.Triggers.Add(failTrigger);
            var footerTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"MarkCells[{cellIdx}].IsFooterCell"),
                Value   = true
            };
            footerTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, FooterBrush));
            // When both triggers are true, the footer trigger wins because it is added later, so
            // footer cells stay green even when their value is failing.
            style.Triggers.Add(footerTrigger);

            var textFactory = new FrameworkElementFactory(typeof(TextBlock));
            textFactory.SetBinding(TextBlock.TextProperty,
                new System.Windows.Data.Binding($"MarkCells[{cellIdx}].MarkText"));
            textFactory.SetValue(TextBlock.StyleProperty, style);
            var cellTemplate = new DataTemplate { VisualTree = textFactory };

            // Subject columns are fixed at 90 wide and can be resized by the user. Sorting is
            // turned off, which matches the sort handler ignoring columns past index 2.
            var col = new DataGridTemplateColumn
            {
                Header         = _vm.SubjectHeaders[cellIdx],
                HeaderTemplate = headerTemplate,
                Width          = new DataGridLength(90),
                CellTemplate   = cellTemplate,
                CanUserResize  = true,
                CanUserSort    = false
            };
            BroadsheetGrid.Columns.Add(col);
        }
    }
}
