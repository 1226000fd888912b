/*
 * Holds the print dialog's choices and works out what the chosen printer can do. Building it reads
 * the saved preference for the report type, lists the printers and picks one. Choosing a printer
 * starts a background capabilities query, and Fill then rebuilds the paper, colour and tray lists,
 * keeping the earlier choices where they still exist. Accept writes the choices into the shared
 * ticket and saves them as the preference, and Result then hands out that same ticket with the
 * page range. CanPrint gates both the Print command and Accept.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// What the print dialog is showing and doing, without anything that looks at WPF.
/// </summary>
public sealed class PrintSettingsViewModel : ViewModelBase
{
    private readonly IPrinterCatalog _catalog;
    private readonly IThemePersistenceService _preferences;
    private readonly ILocalizationService _localization;
    private readonly string _reportType;
    /// <summary>
    /// Never below 1, so a page count of 0 still gives a one-page range with ToPage starting at 1.
    /// </summary>
    private readonly int _pageCount;
    /// <summary>
    /// Page size in millimetres, used both for the paper-fit warning and for deciding whether the
    /// page must be turned.
    /// </summary>
    private readonly double _pageWidthMm;
    private readonly double _pageHeightMm;

    // The ticket is built once, from the saved preference, and changed when the choices are accepted.
    private PrintTicket _ticket;

    private bool _accepted;
    private bool _cancelled;
    private PrinterInfo? _selectedPrinter;
    private PaperSize? _selectedPaper;
    private ColourMode? _selectedColour;
    private PaperTray? _selectedTray;
    private bool _doubleSided;
    private bool _canChooseDoubleSided;
    private bool _sendAsImages;
    private bool _compatibilityMode;
    private int _toPage;
    private bool _isLoading;
    private int _describeVersion;
    private string? _notice;

    private bool _allPages = true;
    private int _fromPage = 1;
    private int _copies = 1;
    /// <summary>
    /// Stays at 99 until Fill sets it from the printer, so Copies is clamped against this value in
    /// the meantime.
    /// </summary>
    private int _maximumCopies = 99;

    public PrintSettingsViewModel(
        IPrinterCatalog catalog,
        IThemePersistenceService preferences,
        ILocalizationService localization,
        string reportType,
        int pageCount,
        double pageWidthMm,
        double pageHeightMm)
    {
        _catalog = catalog;
        _preferences = preferences;
        _localization = localization;
        _reportType = reportType;
        _pageCount = Math.Max(1, pageCount);
        _pageWidthMm = pageWidthMm;
        _pageHeightMm = pageHeightMm;
        _toPage = _pageCount;

        PrintCommand = new RelayCommand(_ => Accept(), _ => CanPrint);
        CancelCommand = new RelayCommand(_ => Cancelled = true);

        // The ticket must exist before LoadPrinters runs, because choosing a printer starts
        // DescribeSelectedPrinterAsync, and its Fill reads the saved paper, colour, tray, duplex
        // and copy choices from _ticket.
        var saved = _preferences.LoadPrintPreference(_reportType);
        _ticket = PrintTicketSettings.From(saved?.PrintTicketXml);
        _sendAsImages = saved?.SendAsImages ?? false;
        _compatibilityMode = saved?.CompatibilityMode ?? false;

        LoadPrinters(saved?.PrinterName);
    }

    /// <summary>How many pages the window holds. Fixed for the dialog's lifetime.</summary>
    public int PageCount => _pageCount;

    /// <summary>The choices were accepted: print with <see cref="Result"/>.</summary>
    public bool Accepted
    {
        get => _accepted;
        private set => SetField(ref _accepted, value);
    }

    /// <summary>The dialog was cancelled: print nothing.</summary>
    public bool Cancelled
    {
        get => _cancelled;
        private set => SetField(ref _cancelled, value);
    }

    public ICommand PrintCommand { get; }

    public ICommand CancelCommand { get; }

    // ---- Printer -------------------------------------------------------------------

    public ObservableCollection<PrinterInfo> Printers { get; } = [];

    public PrinterInfo? SelectedPrinter
    {
        get => _selectedPrinter;
        set
        {
            // SetFieldChanged returns false when the value did not change, so choosing the same
            // printer again does not start another capabilities query.
            if (!SetFieldChanged(ref _selectedPrinter, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PrinterStatus));
            OnPropertyChanged(nameof(HasPrinterStatus));
            // The task is started and not awaited, so the setter returns at once and the lists
            // keep their old contents until Fill runs after the query.
            _ = DescribeSelectedPrinterAsync();
        }
    }

    /// <summary>What the chosen printer reports about itself.</summary>
    public string? PrinterStatus => SelectedPrinter?.Status;

    public bool HasPrinterStatus => !string.IsNullOrEmpty(PrinterStatus);

    // ---- Paper size ----------------------------------------------------------------

    public ObservableCollection<PaperSize> Papers { get; } = [];

    public PaperSize? SelectedPaper
    {
        get => _selectedPaper;
        set
        {
            if (!SetFieldChanged(ref _selectedPaper, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PaperWarning));
            OnPropertyChanged(nameof(HasPaperWarning));
            OnPropertyChanged(nameof(NeedsLandscape));
        }
    }

    public bool CanChoosePaper => Papers.Count > 0;

    /// <summary>
    /// Says <i>before</i> printing what would otherwise only show up afterwards as a corner of
    /// the page going missing. Null when nothing needs saying.
    /// </summary>
    public string? PaperWarning
    {
        get
        {
            var paper = SelectedPaper;
            // A paper with no selection gives no warning; any other paper gives one only when Fits
            // reports that the page does not fit.
            if (paper == null || paper.Fits(_pageWidthMm, _pageHeightMm))
            {
                return null;
            }

            // Sizes are rounded to whole millimetres, and Math.Round rounds halves to even, so
            // 210.5 mm shows as 210 and 211.5 mm as 212.
            return string.Format(T("PrintSettings_PaperTooSmall",
                    "This page is {0} × {1} mm, which is bigger than {2}. Part of it will not be printed."),
                Round(_pageWidthMm), Round(_pageHeightMm), paper.Display);
        }
    }

    public bool HasPaperWarning => !string.IsNullOrEmpty(PaperWarning);

    /// <summary>
    /// Whether the page has to be turned on this paper — derived from <i>which</i> paper is chosen.
    /// </summary>
    public bool NeedsLandscape
    {
        get
        {
            // Without a reported paper size, the page's own shape decides.
            var paper = SelectedPaper;
            // When the paper reports no width or height, a 297 × 210 page counts as landscape and
            // a 210 × 297 page does not.
            if (paper is not { WidthMm: not null, HeightMm: not null })
            {
                return _pageWidthMm > _pageHeightMm;
            }

            return paper.NeedsTurning(_pageWidthMm, _pageHeightMm);
        }
    }

    // ---- Colour, tray, duplex ------------------------------------------------------

    public ObservableCollection<ColourMode> Colours { get; } = [];

    public ColourMode? SelectedColour
    {
        get => _selectedColour;
        set => SetField(ref _selectedColour, value);
    }

    public bool CanChooseColour => Colours.Count > 1;

    public ObservableCollection<PaperTray> Trays { get; } = [];

    public PaperTray? SelectedTray
    {
        get => _selectedTray;
        set => SetField(ref _selectedTray, value);
    }

    public bool CanChooseTray => Trays.Count > 1;

    /// <summary>Whether to print on one side or both.</summary>
    public bool DoubleSided
    {
        get => _doubleSided;
        set => SetField(ref _doubleSided, value);
    }

    public bool CanChooseDoubleSided
    {
        get => _canChooseDoubleSided;
        private set => SetField(ref _canChooseDoubleSided, value);
    }

    public int Copies
    {
        get => _copies;
        // Clamped against the current maximum: with MaximumCopies at 99, 0 becomes 1 and 150
        // becomes 99.
        set => SetField(ref _copies, Math.Clamp(value, 1, MaximumCopies));
    }

    /// <summary>What the driver says it can do.</summary>
    public int MaximumCopies
    {
        get => _maximumCopies;
        // A driver reporting 0 or a negative maximum still allows one copy.
        private set => SetField(ref _maximumCopies, Math.Max(1, value));
    }

    /// <summary>Sends the pages as images.</summary>
    public bool SendAsImages
    {
        get => _sendAsImages;
        set => SetFieldChanged(ref _sendAsImages, value);
    }

    public bool CompatibilityMode
    {
        get => _compatibilityMode;
        set => SetFieldChanged(ref _compatibilityMode, value);
    }

    // ---- Pages ---------------------------------------------------------------------

    public bool AllPages
    {
        get => _allPages;
        set
        {
            if (!SetFieldChanged(ref _allPages, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PageRangeChosen));
            RaiseCanPrintChanged();
        }
    }

    /// <summary>…and the "from/to" spinners. Exactly one of the two is on.</summary>
    public bool PageRangeChosen
    {
        // This is the inverse of AllPages and has no field of its own, so setting either one flips
        // the other and announces both through the AllPages setter.
        get => !AllPages;
        set => AllPages = !value;
    }

    public int FromPage
    {
        get => _fromPage;
        set
        {
            // Clamped into 1 to the page count, so on a 4-page window 7 becomes 4; FromPage may
            // still end up after ToPage, and CanPrint catches that.
            SetField(ref _fromPage, Math.Clamp(value, 1, _pageCount));
            RaiseCanPrintChanged();
        }
    }

    public int ToPage
    {
        get => _toPage;
        set
        {
            SetField(ref _toPage, Math.Clamp(value, 1, _pageCount));
            RaiseCanPrintChanged();
        }
    }

    public bool CanChoosePages => _pageCount > 1;

    // ---- Loading and feedback -------------------------------------------------------

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (!SetFieldChanged(ref _isLoading, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsNotLoading));
            RaiseCanPrintChanged();
        }
    }

    public bool IsNotLoading => !IsLoading;

    /// <summary>
    /// One line above the options when something needs saying — no printers installed, a
    /// printer that saves a file instead, a saved choice that is no longer there.
    /// </summary>
    public string? Notice
    {
        get => _notice;
        private set
        {
            // HasNotice is announced on every assignment, whether or not SetField saw a change.
            SetField(ref _notice, value);
            OnPropertyChanged(nameof(HasNotice));
        }
    }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>A printer is chosen and, if pages are being picked, the range runs forwards.</summary>
    public bool CanPrint => !IsLoading
                            && SelectedPrinter != null
                            && (AllPages || FromPage <= ToPage);

    private void RaiseCanPrintChanged()
    {
        OnPropertyChanged(nameof(CanPrint));

        // Only on a thread that has a dispatcher.
        if (System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread) == null)
        {
            return;
        }

        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Work ----------------------------------------------------------------------

    private void LoadPrinters(string? savedPrinter)
    {
        foreach (var printer in _catalog.List())
        {
            Printers.Add(printer);
        }

        if (Printers.Count == 0)
        {
            Notice = T("PrintSettings_NoPrinters",
                "This computer has no printers set up, so there is nothing to print to.");
            return;
        }

        // An empty or missing saved name skips the lookup and produces no notice. Otherwise the
        // name is matched without regard to case.
        var saved = savedPrinter is { Length: > 0 }
            ? Printers.FirstOrDefault(p => string.Equals(p.Name, savedPrinter, StringComparison.OrdinalIgnoreCase))
            : null;

        if (saved == null && savedPrinter is { Length: > 0 })
        {
            Notice = string.Format(T("PrintSettings_SavedPrinterGone",
                    "The printer used last time, {0}, is not available. {1} has been chosen instead."),
                savedPrinter, FallBackTo()?.Name ?? Printers[0].Name);
        }

        // The order is the saved printer, then FallBackTo's choice, then simply the first printer
        // listed.
        SelectedPrinter = saved ?? FallBackTo() ?? Printers[0];

        if (SelectedPrinter?.WritesAFile == true)
        {
            Notice = string.Format(T("PrintSettings_WritesAFile",
                    "{0} saves a file instead of printing. Choose a printer if you want paper."),
                SelectedPrinter.Name);
        }
    }

    private PrinterInfo? FallBackTo()
    {
        // The default printer wins unless it writes a file. Next comes the first printer that does
        // not write a file, then the default even if it writes one. The result is null when there
        // is no default and every printer writes a file.
        var preferred = Printers.FirstOrDefault(p => p.IsDefault);
        if (preferred is { WritesAFile: false })
        {
            return preferred;
        }

        return Printers.FirstOrDefault(p => !p.WritesAFile) ?? preferred;
    }

    private async Task DescribeSelectedPrinterAsync()
    {
        // The printer is captured before the await, so the query and Fill both work from the
        // printer that was selected when the query started.
        var version = ++_describeVersion;
        var printer = SelectedPrinter;
        if (printer == null)
        {
            IsLoading = false;
            return;
        }

        IsLoading = true;
        try
        {
            // The capabilities query runs on the thread pool. After the await, Fill and the
            // collection changes run on the context that made the call, when that thread has one.
            var capabilities = await Task.Run(() => _catalog.Capabilities(printer.Name));

            if (version == _describeVersion)
            {
                Fill(capabilities);
            }
        }
        finally
        {
            // The latest query clears the flag even if Capabilities throws, so a failed query
            // does not leave CanPrint false for good.
            if (version == _describeVersion)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Rebuilds every list from what the <b>newly chosen</b> printer says, keeping the choice
    /// the user made last time wherever the printer still offers it.
    /// </summary>
    private void Fill(PrinterCapabilities capabilities)
    {
        // The saved names come from _ticket, which holds the loaded preference or the last
        // accepted choices, so switching printers keeps those choices wherever the new printer
        // still offers the same names.
        var saved = PrintTicketSettings.Read(_ticket);

        Papers.Clear();
        foreach (var paper in capabilities.PaperSizes)
        {
            Papers.Add(paper);
        }

        Colours.Clear();
        foreach (var colour in capabilities.ColourModes)
        {
            Colours.Add(colour);
        }

        Trays.Clear();
        foreach (var tray in capabilities.Trays)
        {
            Trays.Add(tray);
        }

        // This is set before Copies below, so the saved copy count is clamped against the new
        // printer's limit and not the old one.
        MaximumCopies = capabilities.MaximumCopies ?? 99;
        CanChooseDoubleSided = capabilities.SupportsDuplex;

        SelectedPaper = Papers.FirstOrDefault(p => p.Name == saved.PaperName) ?? BestPaperForThisPage();
        SelectedColour = Colours.FirstOrDefault(c => c.Name == saved.ColourName) ?? Colours.FirstOrDefault();
        SelectedTray = Trays.FirstOrDefault(t => t.Name == saved.TrayName) ?? Trays.FirstOrDefault();

        // A saved duplex value of null counts as single-sided, and so does any printer that cannot
        // print on both sides.
        DoubleSided = capabilities.SupportsDuplex && saved.DoubleSided == true;
        Copies = saved.Copies ?? 1;

        // The CanChoose properties come from the collection counts and are announced here by hand.
        // The paper-derived properties are announced again in case the SelectedPaper setter saw no
        // change and returned early.
        OnPropertyChanged(nameof(CanChoosePaper));
        OnPropertyChanged(nameof(CanChooseColour));
        OnPropertyChanged(nameof(CanChooseTray));
        OnPropertyChanged(nameof(PaperWarning));
        OnPropertyChanged(nameof(HasPaperWarning));
        OnPropertyChanged(nameof(NeedsLandscape));
    }

    /// <summary>
    /// The smallest paper the driver offers that still fits the page — which falls back to the
    /// largest one, with the mismatch warning saying so, rather than picking nothing.
    /// </summary>
    private PaperSize? BestPaperForThisPage()
    {
        // Among papers that fit, the smallest area wins, and sizes that are not reported count as
        // largest. For a 210 × 297 page with A4 (210 × 297) and A3 (297 × 420) both fitting, A4's
        // 62,370 beats A3's 124,740.
        var fits = Papers.Where(p => p.Fits(_pageWidthMm, _pageHeightMm)).ToList();
        if (fits.Count > 0)
        {
            return fits.OrderBy(p => (p.WidthMm ?? double.MaxValue) * (p.HeightMm ?? double.MaxValue)).First();
        }

        // When nothing fits, the largest reported paper is chosen instead, with unknown sizes
        // counting as zero; the result is null only when the list is empty.
        return Papers.OrderByDescending(p => (p.WidthMm ?? 0) * (p.HeightMm ?? 0)).FirstOrDefault();
    }

    /// <summary>Builds the finished ticket and remembers the choices; <see cref="Result"/> reads it.</summary>
    private void Accept()
    {
        // This repeats the command's CanExecute check, because Accept can run even when CanExecute
        // has not been re-queried.
        if (!CanPrint)
        {
            return;
        }

        var ticket = _ticket;

        // Options the printer does not let the user choose are passed as null: a single colour, a
        // single tray, or no duplex. Apply receives the same ticket object that Result hands out.
        PrintTicketSettings.Apply(
            ticket,
            SelectedPaper,
            CanChooseColour ? SelectedColour : null,
            CanChooseTray ? SelectedTray : null,
            CanChooseDoubleSided ? DoubleSided : null,
            Copies,
            NeedsLandscape);

        // The choices are saved per report type, so the next dialog for the same report starts
        // from this printer and ticket. The `!` relies on CanPrint having already required a
        // printer.
        _preferences.SavePrintPreference(_reportType, new PrintPreference
        {
            PrinterName = SelectedPrinter!.Name,
            PrintTicketXml = PrintTicketSettings.ToXml(ticket),
            SendAsImages = SendAsImages,
            CompatibilityMode = CompatibilityMode
        });

        Accepted = true;
    }

    /// <summary>The chosen printer, ticket and page range.</summary>
    public PrintJob? Result => new(
        SelectedPrinter?.Name ?? string.Empty,
        _ticket,
        AllPages ? null : FromPage,
        AllPages ? null : ToPage,
        SendAsImages,
        CompatibilityMode);

    /// <summary>
    /// Each key has English fallback text that is used by the localisation service.
    /// </summary>
    private string T(string key, string fallback) => _localization.Translate(key, fallback);

    private static int Round(double mm) => (int)Math.Round(mm);
}
