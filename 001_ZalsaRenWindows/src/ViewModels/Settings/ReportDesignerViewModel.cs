/*
 * Opens a report design draft through the designer service and turns its editable elements and
 * named text styles into section and style view models, each bound to an entry in the draft's
 * patch dictionaries. Every edit comes back through the MarkDirty callback, which marks the page
 * unsaved, re-runs the service's check to rebuild Warnings and Changed, and schedules a delayed,
 * cancellable redraw of the preview bitmap. LoadAsync must succeed first: until it sets the draft,
 * refresh, redraw, preview, save and revert all return without doing anything. IsBusy is set
 * around each long operation and, together with CommandManager requery, enables or disables the
 * commands. Close cancels any pending redraw and ends a preview.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// Lets a school change the words, spacing, sizes and colours of a report design
/// it has chosen, and see the result before it is used for real.
///
/// Checking, drawing, saving and reverting are left to <see cref="IReportDesignerService"/>.
/// The view only reports what the school typed, draws the preview and lists
/// the changes the service could not apply.
/// </summary>
public sealed class ReportDesignerViewModel : ViewModelBase
{
    private readonly IReportDesignerService _designer;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Optional callback that shows the preview; when it is null, PreviewCommand can never execute.
    /// </summary>
    private readonly Func<Task>? _preview;
    /// <summary>
    /// Stays null until LoadAsync opens a design. Its patch dictionaries are shared with the
    /// element and style view models, so their edits write straight into this draft.
    /// </summary>
    private ReportDesignDraft? _draft;
    private DesignerElementViewModel? _selectedElement;
    private bool _isDirty;
    private bool _isBusy;
    private string _search = string.Empty;
    private string _status = string.Empty;
    private BitmapSource? _previewImage;
    private bool _isRendering;
    private int _previewPageCount;
    /// <summary>
    /// Token source for the most recent redraw request; each new request cancels the one before it.
    /// </summary>
    private CancellationTokenSource? _redraw;

    public ReportDesignerViewModel(
        IReportDesignerService designer,
        ILocalizationService localization,
        Func<Task>? preview = null)
    {
        _designer = designer ?? throw new ArgumentNullException(nameof(designer));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _preview = preview;

        PreviewCommand = new AsyncRelayCommand(_ => PreviewAsync(), _ => _preview is not null && !IsBusy);
        // Save is offered only after an edit has marked the page unsaved and no other operation is
        // running.
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => IsDirty && !IsBusy);
        RevertAllCommand = new AsyncRelayCommand(_ => RevertAllAsync(), _ => !IsBusy);
        ResetElementCommand = new RelayCommand(_ => SelectedElement?.Reset(),
            _ => SelectedElement?.CanEdit == true);
        // A command parameter that is not a string reaches ResetField as null.
        ResetFieldCommand = new RelayCommand(p => SelectedElement?.ResetField(p as string));
        ResetStyleCommand = new RelayCommand(p => (p as DesignerStyleViewModel)?.Reset());
        SelectElementCommand = new RelayCommand(p =>
        {
            if (p is DesignerElementViewModel element) SelectedElement = element;
        });
        // Zoom moves in steps of 0.25 and is clamped to the range 0.5 to 2.0. At 1.75, zooming in
        // gives 2.0; a second click computes Math.Min(2.0, 2.25), which is still 2.0, so the Zoom
        // setter sees no change and does not redraw.
        ZoomInCommand = new RelayCommand(_ => Zoom = Math.Min(2.0, Zoom + 0.25));
        ZoomOutCommand = new RelayCommand(_ => Zoom = Math.Max(0.5, Zoom - 0.25));
    }

    public ObservableCollection<DesignerSection> Sections { get; } = new();
    public ObservableCollection<DesignerStyleViewModel> Styles { get; } = new();
    public ObservableCollection<DesignerElementViewModel> Changed { get; } = new();
    public IReadOnlyList<string> FontChoices { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<DesignerColourOption> ColourOptions { get; private set; } =
        Array.Empty<DesignerColourOption>();
    public IReadOnlyList<DesignerColourOption> TextColourOptions { get; private set; } =
        Array.Empty<DesignerColourOption>();
    /// <summary>
    /// The null entry sits alongside the four alignments, so an element can also hold no alignment
    /// value of its own.
    /// </summary>
    public IReadOnlyList<HorizontalAlign?> AlignChoices { get; } =
    [
        null,
        HorizontalAlign.Left,
        HorizontalAlign.Center,
        HorizontalAlign.Right,
        HorizontalAlign.Justify,
    ];

    public string Title { get; private set; } = string.Empty;

    /// <summary>
    /// 96 pixels per inch divided by 72 points per inch, about 1.333. RedrawAsync multiplies this
    /// by Zoom to get the render scale; for example, a zoom of 1.5 gives a scale of 2.0.
    /// </summary>
    private const double PreviewBaseDpi = 96d / 72d;

    public string Search
    {
        get => _search;
        set
        {
            // Null is stored as an empty string. When SetFieldChanged reports no change, the
            // elements are not filtered again.
            if (!SetFieldChanged(ref _search, value ?? string.Empty, nameof(Search))) return;

            // Searching filters what is shown; it changes nothing the school
            // has entered, so it must not mark the page unsaved.
            foreach (DesignerSection section in Sections)
            {
                foreach (DesignerElementViewModel element in section.Items) element.ApplySearch(_search);
                // Each section is refreshed after its items have applied the search, so its match
                // state reflects the new text.
                section.Refresh();
            }
            OnPropertyChanged(nameof(HasNoSearchMatch));
        }
    }

    /// <summary>
    /// True only when some search text is entered and no section has a match, so an empty search
    /// never shows the no-match state.
    /// </summary>
    public bool HasNoSearchMatch =>
        _search.Length > 0 && !Sections.Any(section => section.HasMatches);

    public DesignerElementViewModel? SelectedElement
    {
        get => _selectedElement;
        set
        {
            // The old element is unflagged before the field is replaced, so at most one element
            // shows as selected.
            if (_selectedElement is not null) _selectedElement.IsSelected = false;
            SetField(ref _selectedElement, value);
            if (_selectedElement is not null) _selectedElement.IsSelected = true;
            OnPropertyChanged(nameof(HasSelection));
            // Forces WPF to re-evaluate CanExecute, because ResetElementCommand depends on the
            // selected element.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasSelection => _selectedElement is not null;
    public bool IsDirty
    {
        get => _isDirty;
        private set { SetField(ref _isDirty, value); CommandManager.InvalidateRequerySuggested(); }
    }
    public bool IsBusy
    {
        get => _isBusy;
        private set { SetField(ref _isBusy, value); CommandManager.InvalidateRequerySuggested(); }
    }
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public bool HasWarnings => Warnings.Count > 0;
    public ObservableCollection<string> Warnings { get; } = new();

    // ---- Preview ------------------------------------------------------------

    private double _zoom = 1.0;

    /// <summary>The rendered page as it will print.</summary>
    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set { SetField(ref _previewImage, value); OnPropertyChanged(nameof(HasPreview)); }
    }

    public bool HasPreview => _previewImage is not null;

    public bool IsRendering
    {
        get => _isRendering;
        private set => SetField(ref _isRendering, value);
    }

    public int PreviewPageCount
    {
        get => _previewPageCount;
        private set { SetField(ref _previewPageCount, value); OnPropertyChanged(nameof(PageLabel)); }
    }

    /// <summary>
    /// Empty for zero or one page; otherwise the label names page 1 of the count, so three pages
    /// gives "Page 1 of 3" with the fallback text.
    /// </summary>
    public string PageLabel => PreviewPageCount <= 1
        ? string.Empty
        : string.Format(T("ReportDesigner_PageOf", "Page 1 of {0}"), PreviewPageCount);

    public double Zoom
    {
        get => _zoom;
        // A redraw is scheduled only when the zoom value actually changes.
        private set { if (SetFieldChanged(ref _zoom, value, nameof(Zoom))) Redraw(); }
    }

    // ---- Commands -----------------------------------------------------------

    public ICommand PreviewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RevertAllCommand { get; }
    public ICommand ResetElementCommand { get; }
    public ICommand ResetFieldCommand { get; }
    public ICommand ResetStyleCommand { get; }
    public ICommand SelectElementCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }

    /// <summary>Raised after a save, so the list below can show the new state.</summary>
    public event EventHandler? Saved;

    // ---- Loading ------------------------------------------------------------

    /// <summary>Opens a design. Returns <c>false</c> when there is no drawing to edit.</summary>
    public async Task<bool> LoadAsync(string reportTypeCode, string designCode, IEnumerable<string>? fontFamilies = null)
    {
        IsBusy = true;
        try
        {
            // A null draft means the design has nothing that can be customised.
            _draft = await _designer.OpenAsync(reportTypeCode, designCode);
            if (_draft is null)
            {
                Status = T("ReportDesigner_NoTemplate", "This design has no drawing that can be customised.");
                return false;
            }

            // The empty string comes first. With null fontFamilies, the list holds only that empty
            // entry.
            FontChoices = [string.Empty, ..fontFamilies ?? []];
            OnPropertyChanged(nameof(FontChoices));

            // The colours offered come from the design's theme and the school's,
            // once for fills and once for text.
            ColourOptions = DesignerPalette
                .For(_draft.Template.Theme, _draft.SchoolTheme, forFill: true)
                .Select(c => new DesignerColourOption(c))
                .ToList();
            TextColourOptions = DesignerPalette
                .For(_draft.Template.Theme, _draft.SchoolTheme, forFill: false)
                .Select(c => new DesignerColourOption(c))
                .ToList();
            OnPropertyChanged(nameof(ColourOptions));
            OnPropertyChanged(nameof(TextColourOptions));

            Title = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("ReportDesigner_Title", "{0} - {1}"), _draft.Template.Name, _draft.DesignName);
            OnPropertyChanged(nameof(Title));

            // Sections are built before the styles and before selection, since the first editable
            // element is chosen from them.
            BuildSections();

            Styles.Clear();
            foreach (string name in _draft.Styles)
            {
                // A style with no patch gets an empty one stored in the draft, so the view model
                // always edits an object that the draft holds and the service saves.
                if (!_draft.Patch.Styles.TryGetValue(name, out TextStyle? patch))
                    _draft.Patch.Styles[name] = patch = new TextStyle();
                Styles.Add(new DesignerStyleViewModel(name, patch, MarkDirty));
            }

            // Picks the first editable element in section order, or null when none can be edited.
            SelectedElement = Sections.SelectMany(s => s.Items).FirstOrDefault(e => e.CanEdit);
            // Building the lists is not an edit, so the page starts out saved.
            IsDirty = false;
            Refresh();
            // Refresh fills the warnings and the changed list immediately; Redraw then schedules
            // the first preview.
            Redraw();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure during loading is reported in Status, and the method returns false
            // rather than throwing.
            Status = string.Format(T("ReportDesigner_LoadFailed", "This design could not be opened: {0}"), ex.Message);
            return false;
        }
        finally { IsBusy = false; }
    }

    private void BuildSections()
    {
        Sections.Clear();
        if (_draft is null) return;

        // Sections follow the order given by EditableElements.SectionsOf. Elements are grouped by
        // their Section value, and patches are keyed by element name, so elements that share a
        // name also share one patch.
        foreach (string name in EditableElements.SectionsOf(_draft.Elements))
        {
            var section = new DesignerSection(name);
            foreach (EditableElement element in _draft.Elements.Where(e => e.Section == name))
            {
                if (!_draft.Patch.Elements.TryGetValue(element.Name, out ElementPatch? patch))
                    _draft.Patch.Elements[element.Name] = patch = new ElementPatch();
                section.Items.Add(new DesignerElementViewModel(element, patch, MarkDirty));
            }
            // Sections that end up with no elements are not shown.
            if (section.Items.Count > 0) Sections.Add(section);
        }
    }

    /// <summary>
    /// Called by every element and style view model after an edit: marks the page unsaved, checks
    /// the draft again and schedules a redraw.
    /// </summary>
    private void MarkDirty()
    {
        IsDirty = true;
        Refresh();
        Redraw();
    }

    /// <summary>
    /// Shows what the entries mean. Anything the service has to leave out is
    /// listed, so the school sees a change it made having no effect.
    /// </summary>
    private void Refresh()
    {
        if (_draft is null) return;
        try
        {
            // Check runs synchronously after every edit. Its rejected messages become the
            // warnings, so a change that has no effect is visible to the school.
            TemplatePatchResult result = _designer.Check(_draft);
            Warnings.Clear();
            foreach (string message in result.Rejected) Warnings.Add(message);
            OnPropertyChanged(nameof(HasWarnings));

            Changed.Clear();
            // The changed list is rebuilt from scratch each time, from the items that report
            // IsChanged.
            foreach (DesignerElementViewModel element in Sections.SelectMany(s => s.Items)
                         .Where(i => i.IsChanged))
                Changed.Add(element);
            OnPropertyChanged(nameof(ChangedCount));
            OnPropertyChanged(nameof(HasChanges));
            // If Check throws, this point is never reached, and Warnings and Changed keep their
            // previous contents.
            foreach (DesignerSection section in Sections) section.Refresh();
        }
        catch (Exception)
        {
            // An entry that cannot be checked yet is left as it is until the
            // next change.
        }
    }

    public int ChangedCount => Changed.Count;
    public bool HasChanges => Changed.Count > 0;

    /// <summary>
    /// Redraws after a short pause, so a school dragging a slider or typing a
    /// spacing does not rebuild the entire page on every intermediate value.
    /// </summary>
    private void Redraw()
    {
        if (_draft is null) return;
        // Cancelling the previous token makes any earlier request stop at its delay or discard its
        // result.
        _redraw?.Cancel();
        _redraw = new CancellationTokenSource();
        var token = _redraw.Token;
        // Fire-and-forget: RedrawAsync handles its own exceptions.
        _ = RedrawAsync(token);
    }

    private async Task RedrawAsync(CancellationToken token)
    {
        try
        {
            // Debounce. For three edits 100 ms apart, the first two requests are cancelled, and
            // only the third renders, 300 ms after the last edit.
            await Task.Delay(TimeSpan.FromMilliseconds(300), token);
            if (token.IsCancellationRequested || _draft is null) return;

            IsRendering = true;
            // The draft is captured in a local, so the background render uses the draft as it was
            // at this moment even if LoadAsync replaces the field.
            ReportDesignDraft draft = _draft;
            double scale = PreviewBaseDpi * _zoom;

            // The render runs on the thread pool. The token only stops it from starting; a render
            // already running completes, and its result is discarded by the check below.
            RenderedPreview? preview = await Task.Run(() => _designer.Render(draft, scale), token);
            if (token.IsCancellationRequested || preview is null) return;

            // After the await, execution continues on the captured WPF context, so the bound
            // properties change on the UI thread.
            PreviewImage = preview.Image;
            PreviewPageCount = preview.PageCount;
        }
        catch (OperationCanceledException)
        {
            // Another change arrived; the newest request will draw instead.
        }
        catch (Exception)
        {
            // A value that cannot be drawn yet is not an error in the school's
            // design. The page keeps what it last had until it can.
        }
        finally
        {
            // A cancelled request leaves IsRendering alone, because the newer request owns the
            // flag and will clear it.
            if (!token.IsCancellationRequested) IsRendering = false;
        }
    }

    // ---- Save and revert ----------------------------------------------------

    private async Task PreviewAsync()
    {
        if (_draft is null || _preview is null) return;
        IsBusy = true;
        try
        {
            // BeginPreview and the EndPreview in finally bracket the callback, so the preview
            // state is ended even when the callback throws.
            _designer.BeginPreview(_draft);
            await _preview();
        }
        catch (Exception ex)
        {
            Status = string.Format(T("ReportDesigner_PreviewFailed", "The preview could not be opened: {0}"), ex.Message);
        }
        finally
        {
            _designer.EndPreview();
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        if (_draft is null) return;
        IsBusy = true;
        try
        {
            await _designer.SaveAsync(_draft);
            IsDirty = false;
            // A saved draft with no customisations is reported as back to the design as supplied,
            // rather than as saved changes.
            Status = _draft.IsCustomised
                ? T("ReportDesigner_Saved", "Saved. This report will print with your changes.")
                : T("ReportDesigner_Reverted", "This report is back to the design as supplied.");
            // Items are told about the save before Refresh rebuilds the changed list from their
            // state.
            foreach (DesignerElementViewModel item in Sections.SelectMany(s => s.Items)) item.OnSaved();
            Refresh();
            // Raised only after a successful save.
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Status = string.Format(T("ReportDesigner_SaveFailed", "Your changes could not be saved: {0}"), ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Puts every element and word back the way it shipped.</summary>
    private async Task RevertAllAsync()
    {
        if (_draft is null) return;
        IsBusy = true;
        try
        {
            // Elements and styles are reset in memory before the service reverts the stored
            // design. If RevertAsync throws, the in-memory resets remain, and the failure is shown
            // as a save failure.
            foreach (DesignerElementViewModel item in Sections.SelectMany(s => s.Items)) item.Reset();
            foreach (DesignerStyleViewModel style in Styles) style.Reset();
            await _designer.RevertAsync(_draft.ReportTypeCode, _draft.DesignCode);
            IsDirty = false;
            Status = T("ReportDesigner_Reverted", "This report is back to the design as supplied.");
            Refresh();
            // A revert changes the page's appearance, so the preview is redrawn.
            Redraw();
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Status = string.Format(T("ReportDesigner_SaveFailed", "Your changes could not be saved: {0}"), ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Cancels a pending redraw when the designer closes, so a preview left
    /// running does not keep working on a window nobody is looking at.
    /// </summary>
    public void Close()
    {
        _redraw?.Cancel();
        // Ends the preview on the service even when no preview was started.
        _designer.EndPreview();
    }

    /// <summary>
    /// Passes the key and its fallback text to the localization service.
    /// </summary>
    private string T(string key, string fallback) => _localization.Translate(key, fallback);
}
