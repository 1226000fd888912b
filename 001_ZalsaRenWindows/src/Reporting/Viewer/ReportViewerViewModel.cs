/*
 * Takes a preview request and a compiled template, lays every document out off the UI thread, and
 * turns the result into a flat list of ReportPageItem entries. There is one entry per document
 * page, or, when ganging is on, one per A4 sheet built by Imposition.NUp. Choosing a page or
 * changing zoom draws a bitmap on a worker thread, and every bitmap, thumbnail and most exports
 * pass through one semaphore, so only one backend call runs at a time. Layout and exports share a
 * busy state: BeginBusy hands out the cancellation source that CancelCommand cancels and EndBusy
 * clears. Receipt templates come as a pair, so picking an orientation can swap the template and
 * lay out again. LayoutAsync must run once before anything shows, and Dispose cancels the work and
 * frees the pages and sheets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Core;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Reporting.Printing;
using ZalsaRen.Windows.Reporting.Renderers.Excel;
using ZalsaRen.Windows.Reporting.Renderers.Image;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Reporting.Viewer;

/// <summary>Drives the document viewer one preview at a time.</summary>
public sealed class ReportViewerViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Loads templates, including the other half of a receipt pair and the letterhead, and is
    /// handed to ReportRenderer and asked for the string table.
    /// </summary>
    private readonly IReportEngineHost _host;
    /// <summary>
    /// Not readonly because the receipt pair swaps it; layout, exports and CanExportExcel all read
    /// whichever template is current at the time of the call.
    /// </summary>
    private CompiledTemplate _template;
    /// <summary>Which of the template's two shapes is on display, and on which to print.</summary>
    private string CurrentTemplatePath { get; set; } = string.Empty;
    /// <summary>
    /// Carries the documents, titles, file name, alternate and letterhead paths and language; it is
    /// never replaced for the life of the viewer.
    /// </summary>
    private readonly ReportPreviewRequest _request;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Remembers the sheet orientation per card shape and the last export folder, which every save
    /// and folder dialog starts from.
    /// </summary>
    private readonly IThemePersistenceService _preferences;

    /// <summary>
    /// Kept from the last layout; only its warnings are read here, and Dispose clears it.
    /// </summary>
    private FixedLayoutEngine? _engine;
    /// <summary>
    /// Owns the laid-out documents; it is disposed when a new layout replaces it or the viewer is
    /// disposed, so _documents must not outlive it.
    /// </summary>
    private RenderedReport? _rendered;
    /// <summary>
    /// Empty until the first layout finishes, which is why UseSheets and orientation changes skip
    /// rebuilding before then.
    /// </summary>
    private IReadOnlyList<LaidOutDocument> _documents = Array.Empty<LaidOutDocument>();
    /// <summary>
    /// Ganged A4 pages built by RebuildPages, null when sheets are off; they are owned here and
    /// disposed before each rebuild, each new layout and on Dispose.
    /// </summary>
    private List<RenderPage>? _sheets;
    /// <summary>
    /// The source of the running operation that the Cancel command stops; a newer BeginBusy
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _busyCts;
    /// <summary>
    /// Cancelled each time a new preview render starts, so only the latest selection or zoom
    /// produces an image.
    /// </summary>
    private CancellationTokenSource? _renderCts;
    /// <summary>
    /// Checked after layout returns and again inside the render gate, so work that finishes after
    /// disposal neither installs pages nor draws.
    /// </summary>
    private bool _disposed;

    // The gate is held only around a backend call, so only one page image or export runs at a time.
    private readonly SemaphoreSlim _renderGate = new(1, 1);

    /// <summary>The pages of the report, one entry per side and per ticket.</summary>
    public ObservableCollection<ReportPageItem> Pages { get; } = new();

    /// <summary>Observations made while laying the report out.</summary>
    public ObservableCollection<string> Warnings { get; } = new();

    /// <summary>Magnification, where 1 is real size.</summary>
    private double _zoom = 1.0;

    /// <summary>Device pixels per device-independent pixel, so text stays crisp on hi-dpi displays.</summary>
    public double DeviceScale { get; set; } = 1.0;

    /// <summary>
    /// Text for the busy indicator, set by BeginBusy and by Print.
    /// </summary>
    private string _busyMessage = string.Empty;
    /// <summary>
    /// Last outcome for the status line: counts after a rebuild, the saved file name, a
    /// cancellation or an error message.
    /// </summary>
    private string _status = string.Empty;

    /// <summary>Creates the view-model, building every command up front.</summary>
    public ReportViewerViewModel(IReportEngineHost host, CompiledTemplate template, ReportPreviewRequest request, ILocalizationService localization, IThemePersistenceService preferences)
    {
        _host = host;
        _template = template;
        _request = request;
        _localization = localization;
        _preferences = preferences;

        // The page size of the template handed in decides whether sheets are possible and which
        // card shape the saved orientation belongs to.
        var page = template.Template.Page;
        // Probed in portrait, then in landscape; a null layout means this page size cannot be
        // ganged either way, and the orientation actually used for cards comes later from
        // _sheetOrientation.
        var layout = SheetLayout.For(page.Width, page.Height, SheetOrientation.Portrait)
                     ?? SheetLayout.For(page.Width, page.Height, SheetOrientation.Landscape);
        CanUseSheets = layout is not null;
        // With no layout, Cards is only a placeholder; CanUseSheets being false keeps it from ever
        // being used for ganging.
        _sheetItems = layout?.Items ?? SheetItems.Cards;
        // Key under which the orientation is saved: slips and receipts have one key each, and
        // cards split by aspect, so a square page counts as a landscape card.
        _cardShape = _sheetItems == SheetItems.Slips ? "Slips"
            : _sheetItems == SheetItems.Receipts ? "Receipts"
            : page.Width >= page.Height ? "LandscapeCards" : "PortraitCards";
        // A missing or unrecognised saved value falls back to portrait.
        _sheetOrientation = Enum.TryParse<SheetOrientation>(preferences.LoadCardSheetOrientation(_cardShape), out var saved)
            ? saved : SheetOrientation.Portrait;
        // Starts on sheets only when the request asks for it and the page size allows it.
        _useSheets = CanUseSheets && request.StartWithSheets;
        CurrentTemplatePath = request.TemplatePath;
        // Receipts come as a pair of templates; start with the one that matches the saved orientation.
        if (_sheetItems == SheetItems.Receipts && request.AlternateTemplatePath is not null
            && (_sheetOrientation == SheetOrientation.Landscape) != (page.Height > page.Width))
        {
            // The page taller than wide is the one paired with landscape sheets: with landscape
            // saved and a wide page handed in, true differs from false and the alternate is
            // loaded.
            try
            {
                _template = host.LoadTemplate(request.AlternateTemplatePath);
                CurrentTemplatePath = request.AlternateTemplatePath;
            }
            catch (Exception)
            {
                // Fall back to the template handed in; the preview reports its own failures.
            }
        }

        // Can-execute checks read CurrentIndex and Pages.Count; GoTo also ignores any index out of
        // range.
        FirstPageCommand = new RelayCommand(_ => GoTo(0), _ => CurrentIndex > 0);
        PreviousPageCommand = new RelayCommand(_ => GoTo(CurrentIndex - 1), _ => CurrentIndex > 0);
        NextPageCommand = new RelayCommand(_ => GoTo(CurrentIndex + 1), _ => CurrentIndex < Pages.Count - 1);
        LastPageCommand = new RelayCommand(_ => GoTo(Pages.Count - 1), _ => CurrentIndex < Pages.Count - 1);
        // Each step multiplies or divides by 1.25 and rounds to two places within 0.25 to 4: from
        // 1.0, zooming in gives 1.25, 1.56, 1.95, and zooming out gives 0.8, 0.64.
        ZoomInCommand = new RelayCommand(_ => Zoom = Math.Min(4.0, Math.Round(Zoom * 1.25, 2)));
        ZoomOutCommand = new RelayCommand(_ => Zoom = Math.Max(0.25, Math.Round(Zoom / 1.25, 2)));
        // PDF, print and image commands wait for CanAct, which is false while busy or with no
        // pages; the separate-PDF export is gated by CanSplit instead.
        ExportPdfCommand = new AsyncRelayCommand(_ => ExportPdfAsync(pdfA: false), _ => CanAct);
        ExportPdfArchiveCommand = new AsyncRelayCommand(_ => ExportPdfAsync(pdfA: true), _ => CanAct);
        ExportSeparatePdfsCommand = new AsyncRelayCommand(_ => ExportSeparatePdfsAsync(), _ => CanSplit);
        ExportImageCommand = new AsyncRelayCommand(_ => ExportImageAsync(), _ => CanAct && SelectedPage is not null);
        ExportExcelCommand = new AsyncRelayCommand(_ => ExportExcelAsync(), _ => CanAct && CanExportExcel);
        PrintCommand = new RelayCommand(_ => Print(), _ => CanAct);
        // Cancels the source from the latest BeginBusy; the preview render has its own source and
        // is not touched.
        CancelCommand = new RelayCommand(_ => _busyCts?.Cancel(), _ => IsBusy);
    }

    /// <summary>Window title, from the report definition.</summary>
    public string Title => _request.Title;
    /// <summary>Set once the report has been laid out with observations.</summary>
    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>Whether this template's pages can be ganged onto sheets.</summary>
    public bool CanUseSheets { get; }

    /// <summary>Whether the preview is the cards laid out in A4 ganged rows.</summary>
    private bool _useSheets;
    /// <inheritdoc cref="_useSheets" />
    public bool UseSheets
    {
        get => _useSheets;
        set
        {
            // ShowSheetOrientation and CanSplit depend on the flag; pages are re-ganged from the
            // existing layout without laying out again, and before the first layout only the flag
            // changes.
            if (!SetFieldChanged(ref _useSheets, value)) return;
            OnPropertyChanged(nameof(ShowSheetOrientation));
            OnPropertyChanged(nameof(CanSplit));
            if (_documents.Count > 0) RebuildPages();
        }
    }

    /// <summary>
    /// Fixed at construction from the first template's page, so swapping the receipt template keeps
    /// the same preference key.
    /// </summary>
    private readonly string _cardShape;
    /// <summary>
    /// What the page size gangs as; Receipts turns on the template pair and the one-ticket-per-slot
    /// ganging in RebuildPages.
    /// </summary>
    private readonly SheetItems _sheetItems;

    /// <summary>Which orientation the sheets are laid out in; remembered per card shape.</summary>
    private SheetOrientation _sheetOrientation;

    /// <summary>Whether to offer the choice of sheet orientation.</summary>
    public bool ShowSheetOrientation => CanUseSheets && UseSheets
                                        && (_sheetItems != SheetItems.Receipts || _request.AlternateTemplatePath is not null);

    /// <summary>Portrait or landscape sheets; the two are mutually exclusive.</summary>
    public bool IsPortraitSheet
    {
        get => _sheetOrientation == SheetOrientation.Portrait;
        // Only a true value acts; false is ignored, so clearing one of the pair never changes the
        // orientation and the other's true value decides.
        set { if (value) SetSheetOrientation(SheetOrientation.Portrait); }
    }

    /// <inheritdoc cref="IsPortraitSheet" />
    public bool IsLandscapeSheet
    {
        get => _sheetOrientation == SheetOrientation.Landscape;
        set { if (value) SetSheetOrientation(SheetOrientation.Landscape); }
    }

    /// <summary>Shows and saves the other orientation's sheets.</summary>
    private void SetSheetOrientation(SheetOrientation orientation)
    {
        // Returns early so choosing the current orientation again neither saves nor redraws.
        if (_sheetOrientation == orientation) return;
        _sheetOrientation = orientation;
        // Saved before redrawing, so the choice is remembered even if the redraw then fails.
        _preferences.SaveCardSheetOrientation(_cardShape, orientation.ToString());
        OnPropertyChanged(nameof(IsPortraitSheet));
        OnPropertyChanged(nameof(IsLandscapeSheet));
        // Receipt sheets are always ganged on a portrait layout, so for receipts the orientation
        // comes only from which template of the pair is loaded; the task is not awaited and
        // reports errors in Status.
        if (_sheetItems == SheetItems.Receipts && _request.AlternateTemplatePath is not null)
        {
            _ = RedrawInOtherShapeAsync();
        }
        else if (UseSheets && _documents.Count > 0)
        {
            // Cards and slips keep the same layout and are only ganged again on the new
            // orientation.
            RebuildPages();
        }
    }

    /// <summary>
    /// Lays the report out again with the other template of the pair, where the one on
    /// display does not match the orientation just picked.
    /// </summary>
    private async Task RedrawInOtherShapeAsync()
    {
        // isLandscape is true for a page taller than wide, the same rule the constructor uses;
        // when the template on display already fits, nothing is reloaded.
        var wantLandscape = _sheetOrientation == SheetOrientation.Landscape;
        var isLandscape = _template.Template.Page.Height > _template.Template.Page.Width;
        if (wantLandscape == isLandscape) return;
        // Toggles between the request's two paths, compared without regard to case; the caller has
        // already checked that the alternate path is present.
        var path = string.Equals(_request.TemplatePath, CurrentTemplatePath, StringComparison.OrdinalIgnoreCase)
            ? _request.AlternateTemplatePath!
            : _request.TemplatePath;
        // LayoutAsync catches its own failures, so this catch sees loader errors, and after one of
        // those the old template and path stay in place.
        try
        {
            _template = _host.LoadTemplate(path);
            CurrentTemplatePath = path;
            await LayoutAsync();
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }

    /// <summary>The page on display, if there are any.</summary>
    private ReportPageItem? _selectedPage;
    /// <inheritdoc cref="_selectedPage" />
    public ReportPageItem? SelectedPage
    {
        get => _selectedPage;
        set
        {
            // Each change starts a render that is not awaited; rapid changes cancel each other
            // inside RenderCurrentAsync.
            if (!SetFieldChanged(ref _selectedPage, value)) return;
            OnPropertyChanged(nameof(CurrentIndex));
            OnPropertyChanged(nameof(PageLabel));
            _ = RenderCurrentAsync();
        }
    }

    /// <summary>Zero-based index of the current page; -1 when there is none.</summary>
    public int CurrentIndex => SelectedPage?.Index ?? -1;
    /// <summary>"Page 1 of 3" style label.</summary>
    public string PageLabel => Pages.Count == 0 ? string.Empty
        : string.Format(T("ReportViewer_PageOf", "Page {0} of {1}"), CurrentIndex + 1, Pages.Count);

    /// <inheritdoc cref="_zoom" />
    public double Zoom
    {
        get => _zoom;
        set
        {
            // Clamped to the same 25% to 400% range as the zoom commands; a changed value updates
            // the displayed size and renders again.
            value = Math.Clamp(value, 0.25, 4.0);
            if (!SetFieldChanged(ref _zoom, value)) return;
            OnPropertyChanged(nameof(ZoomLabel));
            OnPropertyChanged(nameof(PageWidth));
            OnPropertyChanged(nameof(PageHeight));
            _ = RenderCurrentAsync();
        }
    }

    /// <summary>Zoom as a percentage for the status line.</summary>
    public string ZoomLabel => $"{Zoom:P0}";

    /// <summary>Displayed width of the current page in device-independent pixels.</summary>
    public double PageWidth => SelectedPage is { } item
        ? DisplayArea(item.Page).Width * 96.0 / 72.0 * Zoom : 0.0;
    /// <inheritdoc cref="PageWidth" />
    public double PageHeight => SelectedPage is { } item
        ? DisplayArea(item.Page).Height * 96.0 / 72.0 * Zoom : 0.0;

    // ---- Page image ----

    private ImageSource? _pageImage;
    /// <summary>The current page, magnified, for the preview.</summary>
    public ImageSource? PageImage { get => _pageImage; private set => SetField(ref _pageImage, value); }

    private bool _isBusy;
    /// <summary>
    /// A fraction from 0 to 1, set by the Progress&lt;int&gt; callbacks that divide work done by
    /// the total.
    /// </summary>
    private double _progress;

    /// <summary>Set while an export, print or lay-out is under way.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // CanAct and command availability follow this flag, so a requery is forced whenever it
        // flips.
        private set { if (SetFieldChanged(ref _isBusy, value)) { OnPropertyChanged(nameof(CanAct)); CommandManager.InvalidateRequerySuggested(); } }
    }

    /// <summary>Whether the toolbar may act: a report is loaded and nothing is running.</summary>
    public bool CanAct => !IsBusy && Pages.Count > 0;
    /// <inheritdoc cref="_busyMessage" />
    public string BusyMessage { get => _busyMessage; private set => SetField(ref _busyMessage, value); }
    /// <inheritdoc cref="_progress" />
    public double Progress { get => _progress; private set => SetField(ref _progress, value); }
    /// <inheritdoc cref="_status" />
    public string Status { get => _status; private set => SetField(ref _status, value); }

    /// <summary>Jumps to the first page.</summary>
    public System.Windows.Input.ICommand FirstPageCommand { get; }
    /// <summary>Steps back one page.</summary>
    public System.Windows.Input.ICommand PreviousPageCommand { get; }
    /// <summary>Steps forward one page.</summary>
    public System.Windows.Input.ICommand NextPageCommand { get; }
    /// <summary>Jumps to the last page.</summary>
    public System.Windows.Input.ICommand LastPageCommand { get; }
    /// <summary>Magnifies the preview.</summary>
    public System.Windows.Input.ICommand ZoomInCommand { get; }
    /// <summary>Shrinks the preview.</summary>
    public System.Windows.Input.ICommand ZoomOutCommand { get; }
    /// <summary>Writes the whole report as one PDF.</summary>
    public System.Windows.Input.ICommand ExportPdfCommand { get; }
    /// <summary>Writes the whole report as one archival PDF.</summary>
    public System.Windows.Input.ICommand ExportPdfArchiveCommand { get; }
    /// <summary>Writes each document as its own file.</summary>
    public System.Windows.Input.ICommand ExportSeparatePdfsCommand { get; }
    /// <summary>Writes the current page as an image.</summary>
    public System.Windows.Input.ICommand ExportImageCommand { get; }
    /// <summary>Writes the report as a spreadsheet.</summary>
    public System.Windows.Input.ICommand ExportExcelCommand { get; }
    /// <summary>Whether the template uses only features a spreadsheet can carry.</summary>
    public bool CanExportExcel => ExcelExporter.CanExport(_template);
    /// <summary>Whether each document could become its own file: not on sheets, and only where every document has a name.</summary>
    public bool CanSplit => !UseSheets && _documents.Count > 1 && _documents.All(d => !string.IsNullOrWhiteSpace(d.FileName ?? d.Title));
    /// <summary>Prints one copy.</summary>
    public System.Windows.Input.ICommand PrintCommand { get; }
    /// <summary>Stops whatever is running.</summary>
    public System.Windows.Input.ICommand CancelCommand { get; }

    /// <summary>Looks up interface text by key.</summary>
    private string T(string key, string fallback) => _localization.Translate(key, fallback);

    /// <summary>The letterhead template where the page has bands and the request names one; null otherwise.</summary>
    private CompiledTemplate? LetterheadFor(CompiledTemplate template) =>
        template.Template.Page.Bands && _request.LetterheadTemplatePath is { } path
            ? _host.LoadTemplate(path)
            : null;

    // ---- Layout ----

    /// <summary>Runs the engine over the loaded documents and puts the first page on screen.</summary>
    public async Task LayoutAsync()
    {
        // The using disposes this source when the method ends, after the finally below has run
        // EndBusy.
        using var cts = BeginBusy(T("ReportViewer_Preparing", "Preparing pages…"));
        try
        {
            var token = cts.Token;
            // Progress<T> posts its callback back to the thread that created it, so Progress is
            // set on the UI thread; with no documents it stays at 0.
            var total = _request.Documents.Count;
            var progress = new Progress<int>(done => Progress = total == 0 ? 0 : (double)done / total);

            // Layout can take a while for long documents, so it runs off the UI thread.
            var context = new ReportContext(
                new ReportInfo { Language = _request.Language, PrintedBy = _request.PrintedBy, PrintedOn = DateTime.Now }, _host.Strings) { SchoolTheme = _request.SchoolTheme, Letterhead = LetterheadFor(_template) };
            // The token goes to Task.Run as well, so a cancel before the task starts skips the
            // rendering entirely.
            var rendered = await Task.Run(() => ReportRenderer.Render(
                _host, _template, _request.Documents, context,
                _request.TitleOf, _request.FileNameOf, progress, token), token);

            // If the viewer was disposed while laying out, the new result is freed and dropped
            // instead of installed.
            if (_disposed) { rendered.Dispose(); return; }

            // The old sheets and the old rendered report are released before the new one is
            // installed and freed once the render gate is free, the sheets first, since they were
            // built from the old pages.
            var oldSheets = _sheets;
            _sheets = null;
            _ = DisposeSheetsGatedAsync(oldSheets, _rendered);
            Warnings.Clear();
            _rendered = rendered;
            var engine = rendered.Engine;
            _engine = engine;
            _documents = rendered.Documents;
            // Identical warnings are merged by element and message, and at most 50 groups are
            // listed: three identical warnings become one line ending in (×3).
            foreach (var warning in engine.Warnings
                         .GroupBy(w => (w.Element, w.Message))
                         .Take(50))
            {
                Warnings.Add(warning.Count() > 1
                    ? $"{warning.Key.Element}: {warning.Key.Message} (×{warning.Count()})"
                    : $"{warning.Key.Element}: {warning.Key.Message}");
            }
            OnPropertyChanged(nameof(HasWarnings));
            // RebuildPages selects a page again, which starts the first preview render.
            RebuildPages();
        }
        catch (OperationCanceledException)
        {
            // Cancelling keeps whatever layout was on screen before.
            Status = T("ReportViewer_Cancelled", "Cancelled.");
        }
        catch (Exception exception)
        {
            // Any other failure also leaves the previous layout in place and is shown in a message
            // box as well as the status line.
            Status = exception.Message;
            MessageBox.Show(exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { EndBusy(cts); }
    }

    /// <summary>Physical sheets: a front and its back count as one where the documents have backs.</summary>
    private int SheetCount => _sheets is null ? 0
        : _sheetItems == SheetItems.Receipts || !_documents.Any(d => d.Pages.Count > 1)
            ? _sheets.Count
            : (_sheets.Count + 1) / 2;

    /// <summary>Lays the pages out in what is currently on screen, keeping the page in view selected where it still exists.</summary>
    private void RebuildPages()
    {
        // Captured before the list is cleared so the same position can be selected again; -1
        // before the first build becomes 0 after clamping.
        var previous = CurrentIndex;
        // Only sheets are freed here; document pages belong to _rendered and are not disposed by a
        // rebuild. They are freed once the render gate is free, so no drawing or export uses them.
        var oldSheets = _sheets;
        _sheets = null;
        _ = DisposeSheetsGatedAsync(oldSheets);
        Pages.Clear();

        // The first page of each document that has pages; with none, neither sheet branch runs and
        // the plain listing produces an empty list.
        var singles = _documents.Where(d => d.Pages.Count > 0).Select(d => d.Pages[0]).ToList();
        if (UseSheets && CanUseSheets && _sheetItems == SheetItems.Receipts && singles.Count > 0)
        {
            // Every page of every receipt, original and duplicate, goes onto the sheets in order.
            var ticket = _documents.SelectMany(d => d.Pages).ToList();
            // The first document's first page sets the size for all; bleed is removed from both
            // sides before points become millimetres, so the probe sees the trimmed size.
            var basis = singles[0];
            var sheetLayout = SheetLayout.For(Units.PtToMm(basis.Width - 2 * basis.Bleed),
                                              Units.PtToMm(basis.Height - 2 * basis.Bleed),
                                              SheetOrientation.Portrait)
                              ?? throw new InvalidOperationException("These pages cannot be ganged onto sheets.");
            // Receipts are ganged with no rotation, every page in document order, so an original
            // and its duplicate land next to each other.
            _sheets = Imposition.NUp(ticket, sheetLayout, mirrorColumns: false, adoptPages: false);
            // Labels count from 1, and Index is the position in Pages, which CurrentIndex relies
            // on.
            for (var i = 0; i < _sheets.Count; i++)
                Pages.Add(new ReportPageItem(this, Pages.Count, _sheets[i],
                                             $"{T("ReportViewer_Sheet", "Sheet")} {i + 1}"));
        }
        else if (UseSheets && CanUseSheets && singles.Count > 0)
        {
            // The backs are the second pages of the documents that have them.
            var backs = _documents.Where(d => d.Pages.Count > 1).Select(d => d.Pages[1]).ToList();

            // Same trimmed-size probe as for receipts, but with the chosen orientation.
            var basis = singles[0];
            var sheetLayout = SheetLayout.For(Units.PtToMm(basis.Width - 2 * basis.Bleed),
                                              Units.PtToMm(basis.Height - 2 * basis.Bleed),
                                              _sheetOrientation)
                              ?? throw new InvalidOperationException("These pages cannot be ganged onto sheets.");

            // Backs are ganged with their columns mirrored and fronts without, so the back sheet at
            // each index pairs with the front sheet at the same index.
            var fronts = Imposition.NUp(singles, sheetLayout, mirrorColumns: false, adoptPages: false);
            var sheetBacks = Imposition.NUp(backs, sheetLayout, mirrorColumns: true, adoptPages: false);
            _sheets = new List<RenderPage>();
            // Fronts and backs alternate in both lists: with three front sheets and two back
            // sheets the order is front 1, back 1, front 2, back 2, front 3.
            for (var i = 0; i < fronts.Count; i++)
            {
                _sheets.Add(fronts[i]);
                Pages.Add(new ReportPageItem(this, Pages.Count, fronts[i],
                                             $"{T("ReportViewer_Sheet", "Sheet")} {i + 1} · {T("ReportViewer_Fronts", "fronts")}"));
                if (i < sheetBacks.Count)
                {
                    _sheets.Add(sheetBacks[i]);
                    Pages.Add(new ReportPageItem(this, Pages.Count, sheetBacks[i],
                                                 $"{T("ReportViewer_Sheet", "Sheet")} {i + 1} · {T("ReportViewer_Backs", "backs")}"));
                }
            }
        }
        else
        {
            // Without sheets every page of every document is listed in order, each labelled by
            // SideLabel.
            foreach (var document in _documents)
            foreach (var page in document.Pages)
                Pages.Add(new ReportPageItem(this, Pages.Count, page, SideLabel(document, page)));
        }

        // The wording depends on receipts, slips or cards, singular or plural by SheetCount, and
        // the orientation; the plain view reports documents and pages.
        Status = UseSheets && _sheetItems == SheetItems.Receipts
            ? string.Format(SheetCount == 1
                ? T("ReportViewer_ReceiptSheetsStatusOne", "Original and duplicate on {0} A4 {1} sheet, cut along the dashed line")
                : T("ReportViewer_ReceiptSheetsStatus", "Original and duplicate on {0} A4 {1} sheets, cut along the dashed line"),
                SheetCount, _sheetOrientation == SheetOrientation.Landscape
                    ? T("ReportViewer_Landscape", "landscape") : T("ReportViewer_Portrait", "portrait"))
            : UseSheets
            ? string.Format(SheetCount == 1
                ? _sheetItems == SheetItems.Slips
                    ? T("ReportViewer_SlipSheetsStatusOne", "{0} slips on {1} A4 {2} sheet, with cut guides")
                    : T("ReportViewer_SheetsStatusOne", "{0} cards on {1} A4 {2} sheet, with cut guides")
                : _sheetItems == SheetItems.Slips
                    ? T("ReportViewer_SlipSheetsStatus", "{0} slips on {1} A4 {2} sheets, with cut guides")
                    : T("ReportViewer_SheetsStatus", "{0} cards on {1} A4 {2} sheets, with cut guides"),
                _documents.Count, SheetCount,
                _sheetOrientation == SheetOrientation.Landscape
                    ? T("ReportViewer_Landscape", "landscape") : T("ReportViewer_Portrait", "portrait"))
            : string.Format(T("ReportViewer_DocumentsStatus", "{0} document(s), {1} page(s)"), _documents.Count, Pages.Count);
        // CanAct depends on Pages.Count, which has just changed.
        OnPropertyChanged(nameof(CanAct));
        OnPropertyChanged(nameof(CanSplit));
        // Clamped to the new count: on the seventh entry of a list that shrinks to four, the
        // fourth is shown.
        SelectedPage = Pages.Count == 0 ? null : Pages[Math.Clamp(previous, 0, Pages.Count - 1)];
        // Raised again because the label depends on Pages.Count even when the selection itself
        // does not change, as when an empty list stays empty.
        OnPropertyChanged(nameof(PageLabel));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Which side of which ticket a page shows, for the thumbnail and the save dialog.</summary>
    private string SideLabel(LaidOutDocument document, RenderPage page)
    {
        // A one-page document whose only page is the front is labelled by its title alone.
        if (document.Pages.Count == 1 && page.Name == "front" && !string.IsNullOrEmpty(document.Title))
            return document.Title;
        var side = page.Name switch
        {
            "front" => T("ReportViewer_Front", "Front"),
            "back" => T("ReportViewer_Back", "Back"),
            "original" => T("ReportViewer_Original", "Original"),
            "duplicate" => T("ReportViewer_Duplicate", "Duplicate"),
            _ => page.Name,
        };
        // Counts the pages sharing this name; only a repeated name gets an ordinal, so the second
        // of three originals becomes Original (2/3).
        var index = document.Pages.Count(p => p.Name == page.Name);
        if (index > 1)
        {
            var ordinal = 1;
            foreach (var pg in document.Pages)
            {
                // Compared by reference so the ordinal is this page's own position among pages
                // with the same name.
                if (ReferenceEquals(pg, page)) break;
                if (pg.Name == page.Name) ordinal++;
            }
            side = $"{side} ({ordinal}/{index})";
        }
        // With a title the label reads Title · Side, for example Title · Back.
        return string.IsNullOrEmpty(document.Title) ? side : $"{document.Title} · {side}";
    }

    /// <summary>Shows the page at the given index, if there is one.</summary>
    private void GoTo(int index)
    {
        // Out-of-range requests are ignored, so First on an empty list does nothing.
        if (index >= 0 && index < Pages.Count) SelectedPage = Pages[index];
    }

    // ---- Rendering ----

    /// <summary>Chooses a zoom that shows the whole page in the given viewport.</summary>
    public void FitTo(double viewportWidth, double? viewportHeight = null)
    {
        // Nothing happens without a page or with a viewport of zero width, which would give a zero
        // zoom.
        if (SelectedPage is null || viewportWidth <= 0) return;
        var area = DisplayArea(SelectedPage.Page);
        // The zoom that makes the width in device-independent pixels match the viewport: a 595 pt
        // page is 793.3 DIPs at 100%, so an 800-wide viewport gives 1.01.
        var zoom = viewportWidth / (area.Width * 96.0 / 72.0);
        if (viewportHeight is > 0)
        {
            // With a height too, the smaller ratio wins so the whole page fits both ways.
            zoom = Math.Min(zoom, viewportHeight.Value / (area.Height * 96.0 / 72.0));
        }
        // Rounded to two places here and then clamped by the Zoom setter.
        Zoom = Math.Round(zoom, 2);
    }

    /// <summary>The part of the page that is shown: the trimmed paper when there is bleed, all of it otherwise.</summary>
    private SkiaSharp.SKRect DisplayArea(RenderPage page) => page.Bleed > 0 ? page.TrimBox : SkiaSharp.SKRect.Create(0, 0, page.Width, page.Height);

    /// <summary>Renders the selected page at the current zoom, after a short delay so fast stepping does not queue redraws.</summary>
    private async Task RenderCurrentAsync()
    {
        // Captured first so a later change of selection can be detected after the awaits.
        var item = SelectedPage;
        // Size notifications go out at once, before any drawing, so the frame resizes straight
        // away, down to zero when there is no page.
        OnPropertyChanged(nameof(PageWidth));
        OnPropertyChanged(nameof(PageHeight));
        if (item is null) { PageImage = null; return; }

        // Cancels the previous pending render, which then either stops in its delay or has its
        // result discarded.
        _renderCts?.Cancel();
        var cts = _renderCts = new CancellationTokenSource();
        // At 100% zoom a point is shown at 96 dpi, the display's own resolution.
        var pixelsPerPoint = 96.0 / 72.0 * Zoom * DeviceScale;
        try
        {
            // The 40 ms delay lets rapid steps cancel one another before any bitmap is drawn.
            await Task.Delay(40, cts.Token);
            var bitmap = await RenderGatedAsync(item.Page, pixelsPerPoint, cts.Token);
            // The result is shown only if no newer request cancelled this one and the same page is
            // still selected.
            if (!cts.IsCancellationRequested && ReferenceEquals(item, SelectedPage))
                PageImage = bitmap;
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Renders a page's strip of the sidebar in the background, once per page.</summary>
    internal async void RequestThumbnail(ReportPageItem item)
    {
        try
        {
            // Thumbnails are drawn 110 device-independent pixels on the longer side, times
            // DeviceScale: a 595 by 842 pt page uses 110/842 pixels per point.
            var area = DisplayArea(item.Page);
            var pixelsPerPoint = 110.0 / Math.Max(area.Width, area.Height) * DeviceScale;
            // No token is used, so page changes never cancel a queued thumbnail; after Dispose the
            // gate check throws ObjectDisposedException, which ends it quietly.
            item.Thumbnail = await RenderGatedAsync(item.Page, pixelsPerPoint, CancellationToken.None);
        }
        catch (ObjectDisposedException) { }
        catch (Exception)
        {
            // A thumbnail that fails simply stays blank.
        }
    }

    /// <summary>Produces a bitmap on a worker thread, one at a time across the whole window.</summary>
    // Bleed sits outside the wanted area; the view shows the central part of the page as it will be cut.
    private async Task<ImageSource> RenderGatedAsync(RenderPage page, double pixelsPerPoint, CancellationToken token)
    {
        // The wait itself is cancellable, so a superseded preview gives up its place in the queue.
        await _renderGate.WaitAsync(token);
        try
        {
            // Checked after entering the gate, so work queued before Dispose stops here instead of
            // drawing freed pages.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Pages with bleed are drawn trimmed, the same area DisplayArea measures, so the
            // bitmap and the displayed size agree.
            var trim = page.Bleed > 0;
            // The gate stays held until the background drawing finishes, because the finally runs
            // only after this await completes.
            return await Task.Run(() => PageBitmapRenderer.Render(page, pixelsPerPoint, trim), token);
        }
        finally { _renderGate.Release(); }
    }

    /// <summary>What is laid out right now, one sheet per page where the cards go onto sheets.</summary>
    private IReadOnlyList<LaidOutDocument> CurrentDocuments()
    {
        // With sheets off, or no sheets built, the laid-out documents go to the exporters as they
        // are; otherwise each A4 sheet is wrapped as its own one-page document.
        if (!UseSheets || _sheets is null) return _documents;
        return _sheets.Select(s => new LaidOutDocument(null, new[] { s })).ToList();
    }

    // ---- Export ----

    /// <summary>Writes the whole report to one PDF, then offers to open it.</summary>
    private async Task ExportPdfAsync(bool pdfA)
    {
        // The suggested name gets _archive for PDF/A, _sheets when ganged and nothing otherwise: a
        // request file name Term1 on sheets suggests Term1_sheets.pdf.
        var path = AskSavePath("PDF|*.pdf", ".pdf", pdfA ? "_archive" : UseSheets ? "_sheets" : "");
        if (path is null) return;

        using var cts = BeginBusy(T("ReportViewer_ExportingPdf", "Writing PDF…"));
        try
        {
            var token = cts.Token;
            var documents = CurrentDocuments();
            // Progress counts pages here, where layout counts documents.
            var total = documents.Sum(d => d.Pages.Count);
            var progress = new Progress<int>(done => Progress = total == 0 ? 0 : (double)done / total);
            // Bookmarks are requested only when pages are real documents, not sheets carrying
            // several documents each.
            var options = new PdfExportOptions
            {
                Title = _request.Title,
                Author = _request.PrintedBy,
                Subject = _template.Template.Name,
                PdfA = pdfA,
                Bookmarks = !UseSheets,
            };

            // Holds the render gate for the whole export, so previews and thumbnails wait until
            // the file is written.
            await _renderGate.WaitAsync(token);
            try
            {
                await Task.Run(() => PdfExporter.Export(documents, path, options, progress, token), token);
            }
            finally { _renderGate.Release(); }
            // The folder is remembered only after success; PNG and spreadsheet exports share the
            // same preference.
            _preferences.SaveLastPdfExportFolder(Path.GetDirectoryName(path));
            Status = string.Format(T("ReportViewer_Saved", "Saved {0}"), Path.GetFileName(path));
            // Opening is best effort, since OpenFile swallows every failure.
            OpenFile(path);
        }
        catch (OperationCanceledException) { Status = T("ReportViewer_Cancelled", "Cancelled."); }
        catch (Exception exception) { MessageBox.Show(exception.Message, T("ReportViewer_ExportFailed", "Export failed"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { EndBusy(cts); }
    }

    /// <summary>Writes each document as its own small file, in a folder named for the report.</summary>
    private async Task ExportSeparatePdfsAsync()
    {
        // The user picks a parent folder; a new subfolder named after the report receives the
        // files, so existing files are not overwritten.
        var parent = AskFolder();
        if (parent is null) return;
        // Characters not allowed in names become underscores, and a taken name gets (2), (3) and
        // so on.
        var folder = UniqueFolder(parent, SafeFileName(_request.FileName));

        using var cts = BeginBusy(T("ReportViewer_ExportingPdfs", "Writing PDFs…"));
        try
        {
            var token = cts.Token;
            var documents = CurrentDocuments();
            // Progress counts documents here, one file each.
            var total = documents.Count;
            var progress = new Progress<int>(done => Progress = total == 0 ? 0 : (double)done / total);
            // PdfA and Bookmarks are left unset, so they keep the options' defaults.
            var options = new PdfExportOptions { Title = _request.Title, Author = _request.PrintedBy, Subject = _template.Template.Name };

            await _renderGate.WaitAsync(token);
            SplitExportResult result;
            try
            {
                result = await Task.Run(() => PdfExporter.ExportSeparate(documents, folder, options, progress, token), token);
            }
            finally { _renderGate.Release(); }
            // The parent, not the new subfolder, becomes the next starting folder.
            _preferences.SaveLastPdfExportFolder(parent);
            Status = string.Format(T("ReportViewer_SavedMany", "Saved {0} files to {1}"), result.FileCount, Path.GetFileName(folder));
            // Opens the new folder through the shell.
            OpenFile(folder);
        }
        catch (OperationCanceledException) { Status = T("ReportViewer_Cancelled", "Cancelled."); }
        catch (Exception exception) { MessageBox.Show(exception.Message, T("ReportViewer_ExportFailed", "Export failed"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { EndBusy(cts); }
    }

    /// <summary>Writes the report as a spreadsheet, the data as cells and the decoration behind it.</summary>
    private async Task ExportExcelAsync()
    {
        // No suffix, so the suggested name is the request's file name plus .xlsx.
        var path = AskSavePath("Excel|*.xlsx", ".xlsx", "");
        if (path is null) return;

        using var cts = BeginBusy(T("ReportViewer_ExportingExcel", "Writing spreadsheet…"));
        try
        {
            var token = cts.Token;
            // A fresh context without the letterhead the layout used; the spreadsheet is built
            // from the template and the request's documents, not from the laid-out pages.
            var context = new ReportContext(new ReportInfo
            {
                Language = _request.Language,
                PrintedBy = _request.PrintedBy,
                PrintedOn = DateTime.Now,
            }, _host.Strings) { SchoolTheme = _request.SchoolTheme };

            // This export does not take the render gate and does not read the sheets, so ganging
            // on screen has no effect on the spreadsheet.
            await Task.Run(() => ExcelExporter.Export(_template, _request.Documents, context, path), token);
            _preferences.SaveLastPdfExportFolder(Path.GetDirectoryName(path));
            Status = string.Format(T("ReportViewer_Saved", "Saved {0}"), Path.GetFileName(path));
            OpenFile(path);
        }
        catch (OperationCanceledException) { Status = T("ReportViewer_Cancelled", "Cancelled."); }
        catch (Exception exception) { MessageBox.Show(exception.Message, T("ReportViewer_ExportFailed", "Export failed"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { EndBusy(cts); }
    }

    /// <summary>Writes the current page as a PNG at 300 dpi.</summary>
    private async Task ExportImageAsync()
    {
        // Exports what is on screen, which is a whole sheet when the pages are ganged.
        if (SelectedPage is not { } item) return;
        // The suffix is the one-based page number: index 2 saves as Name_p3.png.
        var path = AskSavePath("PNG|*.png", ".png", $"_p{item.Index + 1}");
        if (path is null) return;

        using var cts = BeginBusy(T("ReportViewer_ExportingImage", "Writing image…"));
        try
        {
            var token = cts.Token;
            await _renderGate.WaitAsync(token);
            try
            {
                // Encoded at 300 dpi and trimmed when the page has bleed, as on screen; a trimmed
                // width of 595 pt becomes about 2479 pixels.
                var bytes = await Task.Run(() => ImageExporter.Encode(
                    item.Page, 300f, ImageFormat.Png, item.Page.Bleed > 0), token);
                // Written while the gate is still held; it is released only in the finally below.
                await File.WriteAllBytesAsync(path, bytes, token);
            }
            finally { _renderGate.Release(); }
            _preferences.SaveLastPdfExportFolder(Path.GetDirectoryName(path));
            Status = string.Format(T("ReportViewer_Saved", "Saved {0}"), Path.GetFileName(path));
            OpenFile(path);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { MessageBox.Show(exception.Message, T("ReportViewer_ExportFailed", "Export failed"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { EndBusy(cts); }
    }

    /// <summary>Prints the whole report on the printer chosen in the print dialog.</summary>
    private void Print()
    {
        // Prints what is listed, so ganged sheets print as sheets and plain pages as pages.
        var pages = Pages.Select(p => p.Page).ToList();
        if (pages.Count == 0) return;
        // The first page's trim box, in millimetres, is the paper size the dialog is told about.
        var trim = pages[0].TrimBox;
        var dialog = new PrintSettingsViewModel(new PrinterCatalog(), _preferences, _localization,
                                                _template.Template.ReportType, pages.Count,
                                                Units.PtToMm(trim.Width), Units.PtToMm(trim.Height));
        // The dialog's owner is the active visible window, or none; a null choice means the user
        // cancelled.
        var choice = PrintSettingsWindow.Choose(System.Windows.Application.Current?.Windows
            .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive && w.IsVisible), dialog);
        if (choice is null) return;

        // A range applies only when both ends are given; clamping makes From 0 To 99 on 5 pages
        // print 1 to 5, and To below From print From alone.
        if (choice.FromPage is { } first && choice.ToPage is { } last)
        {
            var from = Math.Clamp(first, 1, pages.Count);
            var to = Math.Clamp(last, from, pages.Count);
            // GetRange takes a zero-based start and a count: pages 2 to 4 are start 1, count 3.
            pages = pages.GetRange(from - 1, to - from + 1);
        }

        try
        {
            // Printing runs on the UI thread; IsBusy and the wait cursor mark it, and the finally
            // always restores both.
            IsBusy = true;
            BusyMessage = T("ReportViewer_Printing", "Sending to the printer…");
            Mouse.OverrideCursor = Cursors.Wait;
            // The job is named after the request's file name, or a fixed name when that is empty.
            var outcome = ReportPrinter.Send(pages,
                new PrintRequest(
                    choice.PrinterName, choice.Ticket,
                    string.IsNullOrEmpty(_request.FileName) ? "ZalsaRen report" : _request.FileName,
                    choice.AsImages, choice.Compatibility));
            Report(outcome);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, T("ReportViewer_PrintFailed", "Printing failed"), MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally { Mouse.OverrideCursor = null; IsBusy = false; }
    }

    /// <summary>Says what has been printed, or warns where the printer reported trouble.</summary>
    private void Report(PrintOutcome outcome)
    {
        // Non-empty trouble text takes the place of the normal summary and is also shown in a
        // message box.
        if (outcome.Trouble is { Length: > 0 } trouble)
        {
            Status = trouble;
            // The {1}{1} leaves a blank line between the sentence naming the printer and the
            // trouble text.
            MessageBox.Show(string.Format(T("ReportViewer_PrintTrouble", "{0} took the job, but it may not print.{1}{1}{2}"), outcome.PrinterName, Environment.NewLine, trouble), T("ReportViewer_PrintFailed", "Printing failed"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Status = string.Format(T("ReportViewer_Printed", "Sent {0} page(s) to {1}"), outcome.Pages, outcome.PrinterName);
        // FellBack appends a note that the job went the compatible way.
        if (outcome.FellBack) Status += " " + T("ReportViewer_PrintFellBack", "(sent the compatible way)");
    }

    // ---- Save dialogs ----

    /// <summary>Asks where to save, starting in the folder last used and pre-filling the suggested name.</summary>
    private string? AskSavePath(string filter, string extension, string suffix)
    {
        // A saved folder that no longer exists falls back to the Documents folder.
        var start = _preferences.LoadLastPdfExportFolder();
        // The suffix is added before cleaning the name, and the extension after.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = filter,
            DefaultExt = extension,
            FileName = SafeFileName(_request.FileName + suffix) + extension,
            InitialDirectory = start is not null && Directory.Exists(start)
                ? start : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool; anything but true, including closing the dialog,
        // gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>Asks for an existing folder to put the split files in.</summary>
    private string? AskFolder()
    {
        var start = _preferences.LoadLastPdfExportFolder();
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = T("ReportViewer_ChooseFolder", "Choose where to put the files"),
            InitialDirectory = start is not null && Directory.Exists(start)
                ? start : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // The chosen folder, or null when cancelled.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <summary>A folder that does not exist yet, beside the existing ones; never overwrites.</summary>
    private static string UniqueFolder(string parent, string name)
    {
        // Tries the plain name first, then (2) up to (999).
        var folder = Path.Combine(parent, name);
        if (!Directory.Exists(folder)) return folder;
        for (var i = 2; i < 1000; i++)
        {
            folder = Path.Combine(parent, $"{name} ({i})");
            if (!Directory.Exists(folder)) return folder;
        }
        // After every numbered name is taken, a suffix from the current local time to the second
        // is used.
        return Path.Combine(parent, $"{name} ({DateTime.Now:yyyyMMdd_HHmmss})");
    }

    /// <summary>Replaces characters Windows will not accept in a file name.</summary>
    private static string SafeFileName(string name)
        => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>Opens a file with its registered application.</summary>
    private static void OpenFile(string path)
    {
        // UseShellExecute lets Windows choose the program by file type, or open a folder in
        // Explorer.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { /* Nothing is registered, or there is nothing to gain by saying so. */ }
    }

    // ---- Busy tracking ----

    /// <summary>Marks the viewer busy and returns the cancellation source to hang work on.</summary>
    private CancellationTokenSource BeginBusy(string message)
    {
        // Each operation gets a fresh source; the previous one is replaced without being
        // cancelled.
        var cts = new CancellationTokenSource();
        _busyCts = cts;
        BusyMessage = message;
        // Progress starts again from zero for each operation.
        Progress = 0;
        IsBusy = true;
        return cts;
    }

    /// <summary>Clears the busy flag, but only for the source it was begun with.</summary>
    private void EndBusy(CancellationTokenSource cts)
    {
        // The cancel target is cleared only if no later BeginBusy replaced it; the busy flag is
        // cleared either way.
        if (ReferenceEquals(_busyCts, cts)) _busyCts = null;
        IsBusy = false;
    }

    /// <summary>
    /// Sheets are owned here, unlike document pages; once they are freed, _sheets is null, so
    /// CurrentDocuments falls back to the documents.
    /// </summary>
    private void DisposeSheets()
    {
        if (_sheets is null) return;
        foreach (var sheet in _sheets) sheet.Dispose();
        _sheets = null;
    }

    /// <summary>Frees sheets, and the report they were built from, that are no longer listed once
    /// the render gate is free.</summary>
    private async Task DisposeSheetsGatedAsync(List<RenderPage>? sheets, RenderedReport? rendered = null)
    {
        if (sheets is null && rendered is null) return;
        await _renderGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (sheets is not null)
                foreach (var sheet in sheets) sheet.Dispose();
            rendered?.Dispose();
        }
        finally { _renderGate.Release(); }
    }

    /// <summary>Cancels background work; safe to call more than once.</summary>
    public void Dispose()
    {
        // The flag is set first so that layout and render paths checking it stop as soon as they
        // can.
        if (_disposed) return;
        _disposed = true;
        // Cancelling lets waiting renders and the busy operation end early.
        _busyCts?.Cancel();
        _renderCts?.Cancel();
        // Waits a bounded time for a running render or export to let go of the gate.
        _renderGate.Wait(TimeSpan.FromSeconds(10));
        // Sheets are freed before the rendered report, since they were built from its pages.
        DisposeSheets();
        _rendered?.Dispose();
        _rendered = null;
        // Emptied so any later rebuild or split sees no documents.
        _documents = Array.Empty<LaidOutDocument>();
        _engine = null;
        // Cleared last; thumbnail requests still waiting on the gate end at its disposed check.
        Pages.Clear();
    }
}
