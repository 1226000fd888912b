/*
 * Shows a class's students as ranked report-card rows with summary figures, for either one exam
 * session or the whole year, and opens printable report-card previews. Changing the class or the
 * language triggers LoadReportAsync, which cancels any earlier load, fetches the class result and
 * the session picker entries, and then, on the dispatcher thread, resets the selection and
 * rebuilds everything that depends on it. The order is always UpdateSummaryCards,
 * RebuildDisplayRows, then ApplyFilter. ApplyFilter filters and sorts the rows, and RefreshPage
 * cuts them into pages of 20. Raw rows, display rows and filtered rows are held in separate lists,
 * so search, sort and paging never go back to the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.ReportCard;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.ReportCard;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport
{
    /// <summary>
    /// ViewModel for the Academic Report Cards submodule.
    ///
    /// Supports two modes driven by the session picker at the top of the page:
    ///   - Specific session  → one session average column, position per that session.
    ///   - All Sessions      → one column per session plus the annual average.
    /// </summary>
    public class AcademicReportCardsPageViewModel : PlaceholderSubmoduleViewModel, INavigable
    {
        /// <summary>
        /// Injected services, each checked for null in the constructor and never reassigned
        /// afterwards.
        /// </summary>
        private readonly IClassRepository _classRepo;
        private readonly IReportCardService _reportCardService;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        private readonly IReportOverlayService _reportOverlay;
        /// <summary>
        /// Taken from the constructing thread, so the view model must be created on the UI thread
        /// for the Invoke calls in the load methods to update bound collections there.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Replaced on every report load and cancelled both by the next load and by navigating
        /// away; only the newest load's token stays live.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// _result holds the session list used for headers and cells, and _allRows holds the raw
        /// rows from that result. _allDisplayRows holds the view models built from them, and
        /// _filteredRows holds those after search and sort, which is the source for paging.
        /// </summary>
        private ClassReportCardResult? _result;
        private List<StudentReportCardRow> _allRows = new();
        private List<StudentReportCardRowViewModel> _allDisplayRows = new();
        private List<StudentReportCardRowViewModel> _filteredRows = new();

        // ----- Sort tracking -----
        private string? _sortColumn;
        /// <summary>
        /// The sort only takes effect once _sortColumn is set; while it is null, ApplySort leaves
        /// the row order exactly as the service returned it.
        /// </summary>
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;

        /// <summary>
        /// Rows shown per page; TotalPages and RefreshPage both derive their figures from it.
        /// </summary>
        private const int PageSize = 20;

        /// <summary>
        /// The base constructor receives localization keys for the page title and subtitle together
        /// with fixed identifiers; no data is loaded here, only on navigation.
        /// </summary>
        public AcademicReportCardsPageViewModel(
            ILocalizationService localization,
            IClassRepository classRepo,
            IReportCardService reportCardService,
            ISchoolContext schoolContext,
            IReportOverlayService reportOverlay)
            : base(localization, "Submodule_AcademicReport_Cards_Title", "Submodule_AcademicReport_Cards_Subtitle", "CardText", "academic-report.cards")
        {
            _localization       = localization        ?? throw new ArgumentNullException(nameof(localization));
            _classRepo          = classRepo           ?? throw new ArgumentNullException(nameof(classRepo));
            _reportCardService  = reportCardService   ?? throw new ArgumentNullException(nameof(reportCardService));
            _schoolContext      = schoolContext       ?? throw new ArgumentNullException(nameof(schoolContext));
            _reportOverlay      = reportOverlay       ?? throw new ArgumentNullException(nameof(reportOverlay));
            _dispatcher         = Dispatcher.CurrentDispatcher;

            // The SortBy parameter is cast straight to string, so the view must pass one of
            // Position, Name or Average; any other string sets a sort column that ApplySort
            // ignores.
            SortByCommand                  = new RelayCommand(param => SortBy((string)param!), _ => HasData);
            PreviewReportCardCommand       = new RelayCommand(
                _ => _ = PreviewReportCardAsync(),
                _ => HasData && !_reportOverlay.IsVisible);
            // Only a boxed long counts as a student id; any other parameter, including null,
            // becomes null and previews the whole class.
            PreviewStudentReportCardCommand = new RelayCommand(
                param => _ = PreviewReportCardAsync(param is long l ? l : null),
                _ => HasData && !_reportOverlay.IsVisible);
            // Both commands change the page and then redraw it; their guards keep CurrentPage
            // within 1..TotalPages.
            GoToPreviousPageCommand        = new RelayCommand(_ => { CurrentPage--; RefreshPage(); }, _ => CanGoPrevious);
            GoToNextPageCommand            = new RelayCommand(_ => { CurrentPage++; RefreshPage(); }, _ => CanGoNext);

            // Locale flip: reload so subject names and the "All Sessions" label are re-rendered
            // in the new language.
            _localization.LanguageChanged += (_, _) => _ = LoadReportAsync();
        }

        // ----- INavigable -----

        public async Task OnNavigatedToAsync(object? parameter)
        {
            // Only the class list is awaited here; the report itself loads without being awaited,
            // started when the first class is auto-selected.
            await LoadFiltersAsync();
        }

        public Task OnNavigatedFromAsync()
        {
            // Cancelling stops an in-flight report load from applying its result after the page
            // has been left.
            _cts.Cancel();
            return Task.CompletedTask;
        }

        // ----- State flags & metadata -----

        private bool _isBusy;
        /// <summary>
        /// Setting the flag to true or false notifies IsEmpty and HasData too, because both are
        /// derived from it.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(HasData));
                // Preview button gates on HasData — re-evaluate so it greys out while loading
                // and re-enables once data lands.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Empty-state overlay should appear only after a load completes with zero rows.
        /// We never want to flash "no data" during the initial busy spin.
        /// </summary>
        public bool IsEmpty => !IsBusy && _allRows.Count == 0;
        /// <summary>
        /// This gates sorting and both preview commands, so none of them runs during a load or when
        /// the class has no rows.
        /// </summary>
        public bool HasData => !IsBusy && _allRows.Count > 0;

        // ----- Filters -----

        private ObservableCollection<Class> _classes = new();
        public ObservableCollection<Class> Classes
        {
            get => _classes;
            private set => SetField(ref _classes, value);
        }

        private Class? _selectedClass;
        public Class? SelectedClass
        {
            get => _selectedClass;
            set
            {
                // The report reloads only when SetFieldChanged reports a new value, so
                // re-selecting the same class does nothing.
                if (!SetFieldChanged(ref _selectedClass, value)) return;
                _ = LoadReportAsync();  // ClassId changed → re-query both filters
            }
        }

        /// <summary>
        /// Picker entries as returned by the report card service for the active academic year.
        /// Filled by <see cref="LoadReportAsync"/>.
        /// </summary>
        private ObservableCollection<SessionPickerItem> _sessions = new();
        /// <summary>
        /// Assigned as a new collection on each load, and HasSessions is raised alongside so
        /// bindings on the count update.
        /// </summary>
        public ObservableCollection<SessionPickerItem> Sessions
        {
            get => _sessions;
            private set
            {
                SetField(ref _sessions, value);
                OnPropertyChanged(nameof(HasSessions));
            }
        }

        /// <summary>
        /// Currently bound to <c>ComboBox.SelectedItem</c>. Changing it refreshes the summary
        /// cards, rebuilds the display rows and re-applies the filter.
        /// </summary>
        private SessionPickerItem? _selectedSession;
        public SessionPickerItem? SelectedSession
        {
            get => _selectedSession;
            set
            {
                // The summary, rows and filter are rebuilt only on a real change, and in that
                // order, because the filter reads the display rows and the rows read the
                // selection.
                if (!SetFieldChanged(ref _selectedSession, value)) return;
                OnPropertyChanged(nameof(IsAllSessionsSelected));
                OnPropertyChanged(nameof(SessionHeaders));
                UpdateSummaryCards();
                RebuildDisplayRows();
                ApplyFilter();          // re-derive filtered list, snap back to page 1
            }
        }

        /// <summary>
        /// This is false until the first load fills the picker, or when the service returns no
        /// entries.
        /// </summary>
        public bool HasSessions => Sessions.Count > 0;

        /// <summary>
        /// Computed helper for triggers / column visibility. True when the picker's selection
        /// is the synthesized "All Sessions" row; false whenever a real session is chosen.
        /// Null selection is treated as All Sessions (matches the picker's default fallback).
        /// </summary>
        public bool IsAllSessionsSelected => _selectedSession?.IsAllSessions ?? true;

        /// <summary>
        /// Column headers for the session average columns.
        ///
        ///   - Any concrete session selected → 1 column with the session code (or name fallback).
        ///   - All Sessions selected         → 1 column per session.
        ///
        /// No result loaded yet → empty list.
        /// </summary>
        public IReadOnlyList<string> SessionHeaders
        {
            get
            {
                // With no result loaded yet, nothing can be produced, so an empty array is
                // returned.
                if (_result is null) return Array.Empty<string>();
                // A null selection counts as All Sessions, as in IsAllSessionsSelected. A concrete
                // selection keeps only the session whose id matches, so at most one header is
                // produced.
                var sessions = _selectedSession?.IsAllSessions ?? true
                    ? _result.Sessions
                    : _result.Sessions.Where(s => s.SessionId == _selectedSession?.Id);
                // Example: a session with code "S1" gives "S1 Avg / 20", while one with a blank
                // code shows its name instead.
                return sessions
                    .Select(s => (string.IsNullOrWhiteSpace(s.SessionCode) ? s.SessionName : s.SessionCode) + " Avg / 20")
                    .ToList();
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // A change in search text re-filters the rows and always returns to page 1.
                if (!SetFieldChanged(ref _searchText, value)) return;
                ApplyFilter();
            }
        }

        // ----- Paged display rows -----

        private ObservableCollection<StudentReportCardRowViewModel> _pagedRows = new();
        /// <summary>
        /// Each page change replaces the whole collection rather than editing it, so the view
        /// re-binds to the new instance.
        /// </summary>
        public ObservableCollection<StudentReportCardRowViewModel> PagedRows
        {
            get => _pagedRows;
            private set => SetField(ref _pagedRows, value);
        }

        // Legacy name kept so any XAML referencing Rows still works.
        public ObservableCollection<StudentReportCardRowViewModel> Rows => PagedRows;

        private int _currentPage = 1;
        public int CurrentPage
        {
            get => _currentPage;
            private set
            {
                // Equal values are ignored. ApplyFilter and SortBy write the backing field
                // directly and raise the notifications themselves, because the pager must refresh
                // even when the page was already 1.
                if (_currentPage == value) return;
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
                NotifyPager();
            }
        }

        /// <summary>
        /// Example: 45 filtered rows give ceil(2.25) = 3 pages, while 0 rows still give 1, so the
        /// label never reads "Page 1 of 0".
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(_filteredRows.Count / (double)PageSize));

        public bool CanGoPrevious => CurrentPage > 1;
        public bool CanGoNext => CurrentPage < TotalPages;

        public string PagerLabel
        {
            get
            {
                // Translated on every read, so after a language change the label follows once
                // PagerLabel is raised again by NotifyPager.
                var page  = _localization.Translate("ReportCards_Pager_Page", "Page");
                var of    = _localization.Translate("ReportCards_Pager_Of", "of");
                return $"{page} {CurrentPage} {of} {TotalPages}";
            }
        }

        /// <summary>
        /// This counts the search-filtered rows, not the whole class; the summary cards hold the
        /// class-wide count.
        /// </summary>
        public int StudentCount => _filteredRows.Count;

        // ----- Summary cards -----

        private string _totalStudentsText = "—";
        /// <summary>
        /// All four summary strings start as a dash until UpdateSummaryCards runs after the first
        /// load.
        /// </summary>
        public string TotalStudentsText
        {
            get => _totalStudentsText;
            private set => SetField(ref _totalStudentsText, value);
        }

        private string _classAverageText = "—";
        public string ClassAverageText
        {
            get => _classAverageText;
            private set => SetField(ref _classAverageText, value);
        }

        private string _passRateText = "—";
        public string PassRateText
        {
            get => _passRateText;
            private set => SetField(ref _passRateText, value);
        }

        /// <summary>
        /// This holds the pass rate as a fraction from 0 to 1, next to its formatted text, for
        /// bindings that need a number.
        /// </summary>
        private double _passRateValue;
        public double PassRateValue
        {
            get => _passRateValue;
            private set => SetField(ref _passRateValue, value);
        }

        private string _topScoreText = "—";
        public string TopScoreText
        {
            get => _topScoreText;
            private set => SetField(ref _topScoreText, value);
        }

        // ----- Sort indicators (bound from XAML) -----

        public bool IsPositionSorted => _sortColumn == "Position";
        public bool IsNameSorted     => _sortColumn == "Name";
        public bool IsAverageSorted  => _sortColumn == "Average";
        /// <summary>
        /// The icon names are strings the view resolves; only the direction decides between them,
        /// not the sorted column.
        /// </summary>
        public string SortIconKind => _sortDirection == ListSortDirection.Ascending
            ? "ArrowUp"
            : "ArrowDown";

        public ICommand SortByCommand { get; }
        public ICommand PreviewReportCardCommand { get; }
        public ICommand PreviewStudentReportCardCommand { get; }
        // ----- Report card preview -----

        /// <summary>
        /// Fetches the report card print data for the selected class and shows the preview.
        /// </summary>
        /// <param name="studentId">If provided, preview only this student. If null, preview all students.</param>
        private async Task PreviewReportCardAsync(long? studentId = null)
        {
            // The command guard can be skipped by a direct call, so HasData is checked again; it
            // also means SelectedClass has been set.
            if (!HasData) return;

            // A real session passes its id, while All Sessions or no selection passes null, which
            // asks for whole-year cards.
            var sessionId = _selectedSession is { IsAllSessions: false } sel ? sel.Id : (long?)null;
            var count = studentId.HasValue ? 1 : _allRows.Count;

            // Confirmation is asked only for whole-class previews of more than 30 cards; for
            // example, 31 students prompt and 30 do not.
            if (!studentId.HasValue && count > 30)
            {
                var result = MessageBox.Show(
                    string.Format(_localization.Translate("ReportCards_Preview_All_Confirm", "This will generate {0} report cards. Continue?"), count),
                    _localization.Translate("ReportCards_Action_Preview", "Preview Report Card"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            try
            {
                // All calculation (averages, ranking, grade distribution) is done in
                // the Library via IReportCardService.GetReportCardPrintDataAsync.
                var schoolId  = _schoolContext.CurrentSchoolId;
                var yearId    = _schoolContext.CurrentAcademicYearId;
                // The HasData check above means a class has already been loaded, so the
                // null-forgiving operator is backed here.
                var classId   = SelectedClass!.Id;
                // French maps to "fr" and every other language to "en", the same mapping
                // LoadReportAsync uses.
                var lang      = _localization.CurrentLanguage == Language.Fr ? "fr" : "en";

                var data = await _reportCardService.GetReportCardPrintDataAsync(
                    schoolId, yearId, classId, studentId, sessionId, lang);

                if (data.Count == 0)
                {
                    MessageBox.Show(_localization.Translate("ReportCards_Empty_Title", "No Data Available"),
                        _localization.Translate("ReportCards_Action_Preview", "Preview Report Card"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The overlay is shown only after data arrives and hidden in finally, so the
                // preview commands, which check its visibility, become usable again even if the
                // preview throws.
                _reportOverlay.Show(_localization.Translate("ReportCards_Overlay_Building", "Building report card…"));
                try
                {
                    await ReportCardReports.PreviewAsync(App.Services, data,
                        StudentRowViewModel.ResolvePhotoPath);
                }
                finally
                {
                    _reportOverlay.Hide();
                }
            }
            catch (Exception ex)
            {
                // Failures from either the data fetch or the preview itself are shown as a warning
                // with the exception message, and nothing is rethrown.
                MessageBox.Show(ex.Message, _localization.Translate("ReportCards_Action_Preview", "Preview Report Card"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public ICommand GoToPreviousPageCommand { get; }
        public ICommand GoToNextPageCommand { get; }

        // ----- Loading -----

        private async Task LoadFiltersAsync()
        {
            // Without an initialized school context, the picker is left untouched and no load
            // starts.
            if (!_schoolContext.IsInitialized) return;
            try
            {
                var classes = await _classRepo.GetClassesAsync(_schoolContext.CurrentSchoolId);

                // The assignment to SelectedClass inside this block runs on the UI thread and
                // starts LoadReportAsync through the setter.
                _dispatcher.Invoke(() =>
                {
                    Classes = new ObservableCollection<Class>(classes);
                    // Only auto-pick when nothing's already selected. Picking Classes[0]
                    // after the user has chosen something would clobber their choice.
                    if (Classes.Count > 0 && SelectedClass is null)
                        SelectedClass = Classes[0];
                });
            }
            catch (Exception ex)
            {
                // Errors go only to debug output, so a failed fetch leaves the class picker empty
                // with no message to the user.
                System.Diagnostics.Debug.WriteLine($"[AcademicReportCardsPageViewModel.LoadFiltersAsync] {ex}");
            }
        }

        private async Task LoadReportAsync()
        {
            // Both the class-change and language-change triggers end here when no class is chosen
            // or the context is not ready.
            if (!_schoolContext.IsInitialized || SelectedClass is null) return;

            // Cancel any prior in-flight load before starting a new one, so that
            // switching class quickly never lets a stale response overwrite the
            // current selection.
            _cts.Cancel();
            // The new source is created before anything is awaited, so a later call always cancels
            // this one.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            IsBusy = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId   = _schoolContext.CurrentAcademicYearId;
                var classId  = SelectedClass.Id;
                var lang     = _localization.CurrentLanguage == Language.Fr ? "fr" : "en";
                var allLabel = _localization.Translate("ReportCards_Filter_AllSessions", "All Sessions");

                // The class result and the picker entries are fetched one after the other, with
                // the same token.
                var result   = await _reportCardService.GetClassReportCardAsync(
                    schoolId, yearId, classId, lang: lang, ct);

                var sessions = await _reportCardService.GetSessionPickerItemsAsync(
                    schoolId, yearId, allLabel, ct);

                // This checks again after both awaits, so a load that was superseded while the
                // second call ran never reaches the UI.
                ct.ThrowIfCancellationRequested();

                _dispatcher.Invoke(() =>
                {
                    // _allRows is copied into a new list, so later edits to the result's row
                    // collection do not reach the view model.
                    _result         = result;
                    _allRows        = new List<StudentReportCardRow>(result.Rows);
                    Sessions        = new ObservableCollection<SessionPickerItem>(sessions);

                    // Always revert to the first picker entry after a (re)load.
                    // The backing field is set directly, so the dependent refreshes
                    // are done here explicitly.
                    var previous   = _selectedSession;
                    // The field is written here rather than the setter, because the setter's
                    // refresh chain is run below in any case; running both would rebuild
                    // everything twice.
                    _selectedSession = Sessions.Count > 0 ? Sessions[0] : null;

                    // Notifications are raised only when the instance differs by reference.
                    if (!ReferenceEquals(previous, _selectedSession))
                    {
                        OnPropertyChanged(nameof(SelectedSession));
                        OnPropertyChanged(nameof(IsAllSessionsSelected));
                        OnPropertyChanged(nameof(SessionHeaders));
                    }

                    OnPropertyChanged(nameof(IsEmpty));
                    OnPropertyChanged(nameof(HasData));
                    UpdateSummaryCards();
                    RebuildDisplayRows();
                    ApplyFilter();
                });
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer load — safe to discard.
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AcademicReportCardsPageViewModel.LoadReportAsync] {ex}");
            }
            finally
            {
                // This runs even on cancellation or error, so the busy state always clears and the
                // commands are re-evaluated.
                IsBusy = false;
            }
        }

        // ----- Display-row factory -----

        /// <summary>
        /// Converts the raw <see cref="StudentReportCardRow"/> DTOs into UI-ready
        /// <see cref="StudentReportCardRowViewModel"/> instances. Called once per load
        /// (and per session-picker change). Pre-computing for all rows (not just the visible
        /// page) means sorting works on already-materialized VMs — no re-allocation per page.
        /// </summary>
        private void RebuildDisplayRows()
        {
            // The index passed on is the row's position in the service's order, so a student's
            // accent colour stays the same when the view is sorted or filtered.
            _allDisplayRows = _allRows
                .Select((r, i) => BuildDisplayRow(r, i))
                .ToList();
        }

        private StudentReportCardRowViewModel BuildDisplayRow(StudentReportCardRow row, int index)
        {
            // In a specific session, a student with no result for it gets position 0 and average
            // 0, which places them first in an ascending sort by either column. The initial 0 for
            // averageValue is replaced in the specific-session branch below.
            var isAll = _selectedSession?.IsAllSessions ?? true;

            // Position column.
            // Specific session: the DTO's SessionResult.Position.
            // All Sessions: the DTO's AnnualPosition.
            var position = isAll
                ? row.AnnualPosition
                : (row.SessionResults.TryGetValue(_selectedSession!.Id, out var posSr) ? posSr.Position : 0);

            // AverageValue = the student's primary average (shown as leading score + used for sorting).
            // Specific session: that session's Avg; All Sessions: Annual Avg.
            var averageValue = isAll
                ? row.AnnualAverage
                : 0d;

            // Session cells — One per session if "All Sessions" is chosen, otherwise one for the selected session.
            List<SessionCellViewModel> cells;
            // All Sessions builds one cell per session in _result order, and the cell index picks
            // the chip colour, so a given session has the same colour on every row.
            if (isAll)
            {
                cells = (_result?.Sessions ?? Array.Empty<SessionInfo>())
                    .Select((s, i) =>
                    {
                        // A missing session result shows "—", with no remark, no absence flag and
                        // no failing mark; only a present average below 10 out of 20 counts as
                        // failing.
                        row.SessionResults.TryGetValue(s.SessionId, out var sr);
                        var hasResult = sr is not null;
                        var avg = sr?.Average ?? 0d;
                        return new SessionCellViewModel
                        {
                            AverageText     = hasResult ? $"{avg:F2}" : "—",
                            Remark          = sr?.Remark ?? string.Empty,
                            HasAbsentMarks  = sr?.HasAbsentMarks ?? false,
                            IsFailingAverage = hasResult && avg < 10d,
                            ChipColor       = _sessionPalette[i % _sessionPalette.Length]
                        };
                    })
                    .ToList();
            }
            else
            {
                // A concrete session is certain here, because isAll is false only when a selection
                // exists.
                var sid = _selectedSession!.Id;
                row.SessionResults.TryGetValue(sid, out var sr);
                var hasResult = sr is not null;
                var avg = sr?.Average ?? 0d;
                // Example: a session average of 11.5 becomes the row's AverageValue, so sorting by
                // Average uses the session figure and not the annual one.
                averageValue = avg; // Override primary average with session avg
                
                cells = [new SessionCellViewModel
                {
                    AverageText     = hasResult ? $"{avg:F2}" : "—",
                    Remark          = sr?.Remark ?? string.Empty,
                    HasAbsentMarks  = sr?.HasAbsentMarks ?? false,
                    IsFailingAverage = hasResult && avg < 10d,
                    ChipColor       = _sessionPalette[0]
                }];
            }

            // AnnualIsFailingAverage is computed in both modes, while the annual text and remark
            // are blanked outside All Sessions.
            return new StudentReportCardRowViewModel
            {
                StudentId           = row.StudentId,
                Position            = position,
                Initials            = ComputeInitials(row.FullName),
                AccentBrush         = _palette[index % _palette.Length],
                FullName            = row.FullName,
                StudentCode         = row.StudentCode,
                ClassCode           = row.ClassCode,
                AverageValue        = averageValue,
                SessionCells        = cells,
                // ANNUAL column — only meaningful in All Sessions mode.
                AnnualAverageText   = isAll ? $"{row.AnnualAverage:F2}" : string.Empty,
                AnnualRemark        = isAll ? row.AnnualRemark : string.Empty,
                AnnualIsFailingAverage = row.AnnualAverage < 10d,
                IsAllSessions       = isAll
            };
        }

        // ----- Display helpers -----

        /// <summary>
        /// Accent colours for the student rows. Rotates by row index.
        /// </summary>
        private static readonly string[] _palette =
        [
            "#2196F3", "#4CAF50", "#FF9800", "#9C27B0",
            "#F44336", "#00BCD4", "#E91E63", "#607D8B"
        ];

        /// <summary>
        /// Chip colours for the session cells. Separate from <see cref="_palette"/>.
        /// </summary>
        private static readonly string[] _sessionPalette =
        [
            "#1976D2", "#388E3C", "#F57C00", "#7B1FA2",
            "#D32F2F", "#0097A7", "#C2185B", "#455A64"
        ];

        /// <summary>
        /// Builds the avatar letters from the first letter of the first and last words: "Marie
        /// Claire Ngo" gives "MN", while a one-word name gives one letter.
        /// </summary>
        private static string ComputeInitials(string? fullName)
        {
            // An empty name or one made only of spaces yields "?", so parts below always has at
            // least one entry.
            if (string.IsNullOrWhiteSpace(fullName)) return "?";
            var parts = fullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length < 2
                ? parts[0][0].ToString().ToUpper()
                : $"{parts[0][0]}{parts[^1][0]}".ToUpper();
        }

        // ----- Filtering & paging -----

        private void ApplyFilter()
        {
            // The match is case-insensitive, on name or student code; with no search text, the
            // unfiltered list itself is passed on without a copy.
            var filtered = string.IsNullOrWhiteSpace(_searchText)
                ? _allDisplayRows
                : _allDisplayRows.Where(r =>
                    r.FullName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                    r.StudentCode.Contains(_searchText, StringComparison.OrdinalIgnoreCase)).ToList();

            // The current sort is applied again, so a new search or session keeps the column and
            // direction the user chose.
            _filteredRows = ApplySort(filtered);
            // The field is set directly and the notifications raised by hand, because the setter
            // would stay silent if the page was already 1.
            _currentPage = 1;
            OnPropertyChanged(nameof(CurrentPage));
            NotifyPager();
            RefreshPage();
        }

        private void SortBy(string column)
        {
            // Clicking the same column reverses the direction, while a new column always starts
            // ascending.
            if (_sortColumn == column)
                _sortDirection = _sortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            else
            {
                _sortColumn    = column;
                _sortDirection = ListSortDirection.Ascending;
            }

            // Only the rows already filtered are re-sorted; the search is not run again.
            _filteredRows = ApplySort(_filteredRows);
            _currentPage = 1;
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(IsPositionSorted));
            OnPropertyChanged(nameof(IsNameSorted));
            OnPropertyChanged(nameof(IsAverageSorted));
            OnPropertyChanged(nameof(SortIconKind));
            NotifyPager();
            RefreshPage();
        }

        /// <summary>
        /// OrderBy is stable, so rows with equal keys keep their previous relative order. Names
        /// compare with the default string comparer, which follows the current culture.
        /// </summary>
        private List<StudentReportCardRowViewModel> ApplySort(List<StudentReportCardRowViewModel> rows) =>
            _sortColumn switch
            {
                "Position" => _sortDirection == ListSortDirection.Ascending
                    ? rows.OrderBy(r => r.Position).ToList()
                    : rows.OrderByDescending(r => r.Position).ToList(),
                "Name" => _sortDirection == ListSortDirection.Ascending
                    ? rows.OrderBy(r => r.FullName).ToList()
                    : rows.OrderByDescending(r => r.FullName).ToList(),
                "Average" => _sortDirection == ListSortDirection.Ascending
                    ? rows.OrderBy(r => r.AverageValue).ToList()
                    : rows.OrderByDescending(r => r.AverageValue).ToList(),
                _ => rows
            };

        private void RefreshPage()
        {
            // Example: page 3 skips 40 rows and takes up to 20, so 45 filtered rows leave 5 on
            // that page.
            var page = _filteredRows
                .Skip((_currentPage - 1) * PageSize)
                .Take(PageSize);
            // A new collection is assigned each time, which raises PagedRows, while Rows, an alias
            // for it, is not raised.
            PagedRows = new ObservableCollection<StudentReportCardRowViewModel>(page);
        }

        private void NotifyPager()
        {
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(PagerLabel));
            OnPropertyChanged(nameof(StudentCount));
            // Pager commands are registered with CommandManager — explicit invalidation is
            // required because CanGoPrevious / CanGoNext are computed properties, not bound deps.
            CommandManager.InvalidateRequerySuggested();
        }

        // ----- Summary computation -----

        /// <summary>
        /// Recomputes the four stats above the table. Picker mode decides which scope drives
        /// Total/Avg/Pass/Top: "All Sessions" → annual averages over all rows; specific
        /// session → figures for that session only. No results → dashes.
        /// </summary>
        private void UpdateSummaryCards()
        {
            // With no loaded result or no rows, the count shows "0" and the other cards show
            // dashes.
            if (_result is null || _allRows.Count == 0)
            {
                TotalStudentsText = "0";
                ClassAverageText = "—";
                PassRateText = "—";
                PassRateValue = 0;
                TopScoreText = "—";
                return;
            }

            IReadOnlyList<double> avgs;
            // A null selection is handled as All Sessions here, as it is in the row builder.
            if (_selectedSession is null || _selectedSession.IsAllSessions)
            {
                avgs = _allRows.Select(r => r.AnnualAverage).ToList();
            }
            else
            {
                // Only students with a result for the chosen session count here. For example, if
                // 22 of 25 have one, the card shows 22 and the figures cover only them.
                avgs = _allRows
                    .Where(r => r.SessionResults.ContainsKey(_selectedSession.Id))
                    .Select(r => r.SessionResults[_selectedSession.Id].Average)
                    .ToList();
            }

            // The count can be zero in session mode when no one has a result for that session, and
            // then the other cards fall back to dashes.
            TotalStudentsText = avgs.Count.ToString();
            if (avgs.Count == 0)
            {
                ClassAverageText = "—";
                PassRateText     = "—";
                PassRateValue    = 0;
                TopScoreText     = "—";
                return;
            }

            double avg         = avgs.Average();
            // A pass means an average of at least 10 out of 20. For example, averages of 12, 8 and
            // 15 give 2 out of 3, about 0.667, shown as 66.7 percent; the class average is 11.67
            // and the top score is 15.00.
            double passPercent = (double)avgs.Count(a => a >= 10d) / avgs.Count;
            double top         = avgs.Max();

            ClassAverageText = $"{avg:F2} / 20";
            PassRateValue    = passPercent;
            // The P1 format multiplies by 100 and follows the current culture's percent style.
            PassRateText     = $"{passPercent:P1}";
            TopScoreText     = $"{top:F2} / 20";
        }
    }
}
