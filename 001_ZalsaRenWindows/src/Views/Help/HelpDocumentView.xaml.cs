/*
 * Section tracking for the help document. After loading, the direct children of DocPanel whose
 * names start with "sec_" are collected in order. Each scroll then finds the last visible section
 * whose top is at or above a 96 px line, and SectionReached is raised only when that section
 * changes. ScrollToElement sets the current section itself and turns off tracking until its scroll
 * has finished, so a jump does not produce intermediate section reports.
 */
using System.Linq;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Views.Help;

/// <summary>
/// Provides the in-depth help document as a scrollable user control. It tracks
/// the scroll position so the parent can surface a "where am I?" indicator and
/// jump to a named section via <see cref="ScrollToElement"/>.
///
/// Sections are the {x:Name}-marked Border elements (names start with "sec_")
/// declared in HelpDocumentView.xaml.
/// </summary>
public partial class HelpDocumentView : UserControl
{
    /// <summary>
    /// Raised when the currently visible section changes while the user scrolls.
    /// The argument is the section element's x:Name.
    /// </summary>
    public event System.EventHandler<string>? SectionReached;

    // The recognised anchors in document order, paired with their element name
    // and the element itself. Built once on first Loaded so we only query the
    // visual tree a single time.
    private readonly System.Collections.Generic.List<(string Name, System.Windows.FrameworkElement Element)> _sections = new();

    // Last section name that was reported, to avoid raising duplicate events.
    private string _current = string.Empty;

    public HelpDocumentView()
    {
        InitializeComponent();

        Loaded += (_, _) => FindSections();
        DocScrollViewer.ScrollChanged += OnScrolled;
    }

    /// <summary>
    /// Scrolls the document host so the named section element is brought into
    /// view. While the scroll is in progress, scroll events do not report sections.
    /// </summary>
    /// <param name="elementName">The {x:Name} of a section element.</param>
    public void ScrollToElement(string elementName)
    {
        // Unknown names do nothing: no scroll, no state change, no event.
        var named = FindName(elementName);
        if (named is not System.Windows.FrameworkElement element)
            return;

        // Setting _current before the scroll means that, once tracking resumes, landing on this
        // same section raises no duplicate event.
        _current = elementName;
        _scrollingToSection = true;
        // BringIntoView is queued at Loaded priority so it runs after any pending layout. The flag
        // is then cleared at the lower Background priority, after the layout and scroll events
        // that the jump causes have been handled.
        Dispatcher.InvokeAsync(() =>
        {
            element.BringIntoView();
            Dispatcher.InvokeAsync(() => _scrollingToSection = false, System.Windows.Threading.DispatcherPriority.Background);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Collects every child of the document host that has an x:Name starting
    /// with "sec_" into the ordered section list.
    /// </summary>
    private void FindSections()
    {
        // The list is filled only once, so later Loaded events, such as the control being
        // re-attached, do not add duplicate sections.
        if (_sections.Count > 0) return;

        // Only direct children of DocPanel are checked; sections nested deeper are not found.
        foreach (var child in DocPanel.Children.OfType<System.Windows.FrameworkElement>())
        {
            if (!string.IsNullOrEmpty(child.Name) && child.Name.StartsWith("sec_", System.StringComparison.Ordinal))
                _sections.Add((child.Name, child));
        }

        // Report the initial state so the indicator isn't empty at cold start.
        // The first section is taken as current.
        if (_sections.Count > 0 && _current.Length == 0)
        {
            _current = _sections[0].Name;
            SectionReached?.Invoke(this, _current);
        }
    }

    private bool _scrollingToSection;     // true while ScrollToElement is driving

    /// <summary>
    /// When the user scrolls we work out which section's top edge is closest to
    /// (but at or above) the top of the viewport, and report it - but only when
    /// it has actually changed, so we don't spam the UI.
    /// </summary>
    private void OnScrolled(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // Ignore pure layout passes that don't reflect real scrolling.
        if (e.VerticalChange == 0 && e.ExtentHeightChange == 0)
            return;

        // Scroll events that arrive before Loaded, when no sections have been collected yet, are
        // also ignored.
        if (_scrollingToSection || _sections.Count == 0)
            return;

        // Walk the sections: the one nearest (or at) the top of the viewport wins.
        string? best = null;
        // The loop assumes sections are in top-to-bottom order: it stops at the first visible
        // section below the line. For example, with tops at -400, -20, 50 and 300, best becomes
        // the third section and the loop stops at 300.
        foreach (var (name, element) in _sections)
        {
            // Hidden sections are skipped: they neither become current nor stop the loop.
            if (!element.IsVisible) continue;
            // The Y value is measured from the viewer's top edge, so it is negative for sections
            // already scrolled above the viewport.
            var topEdge = element.TransformToAncestor(DocScrollViewer).Transform(new System.Windows.Point(0, 0)).Y;
            // A section counts as reached once its top edge is within 96 px of the viewport top.
            if (topEdge > 96) break;
            best = name;
        }

        // Within 1 px of the bottom, the last section wins even if its top never reached the 96 px
        // line, because a short final section could otherwise never be reported.
        if (DocScrollViewer.VerticalOffset >= DocScrollViewer.ScrollableHeight - 1.0 && _sections.Count > 0)
            best = _sections[^1].Name;

        // If no section has reached the line, such as near the top of the document, the first
        // section is reported.
        best ??= _sections[0].Name;
        if (best == _current) return;
        _current = best;
        SectionReached?.Invoke(this, best);
    }
}
