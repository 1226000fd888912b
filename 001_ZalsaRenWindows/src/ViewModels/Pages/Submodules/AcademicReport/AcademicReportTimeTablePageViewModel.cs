/*
 * Drives a teacher timetable report page. On navigation it loads the school's timetable types, and
 * selecting a type loads every published timetable of that type for the current academic year. The
 * combined grid entries feed both the KPI counts and one summary row per teacher. Those rows pass
 * through a search filter into fixed-size pages for display. The raw entries are kept so a single
 * teacher's timetable can be previewed through a report overlay. Loaded results are applied on the
 * dispatcher captured in the constructor, and a fresh cancellation source per load makes an older
 * load stop at its next check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

public class AcademicReportTimeTablePageViewModel : ViewModelBase, INavigable
{
    private readonly ILocalizationService _localization;
    private readonly ISchoolContext _schoolContext;
    private readonly ITimetableService _timetableService;
    private readonly ITimetableTypeRepository _timetableTypeRepo;
    private readonly IReportOverlayService _reportOverlay;
    /// <summary>
    /// Dispatcher of the thread that built the view model; loaded data is applied through it.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Number of teacher rows per page. With 45 filtered rows, TotalPages is ceil(45 / 20) = 3.
    /// </summary>
    private const int PageSize = 20;

    private bool _isBusy;
    private TimetableTypePickerItem? _selectedType;
    private double _subjectsWithTeachersValue;
    /// <summary>
    /// Replaced on every LoadReportAsync. Cancelling it, which also happens when leaving the page,
    /// stops an older load at its next token check.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>
    /// _allRows holds every teacher from the last load, _filteredRows holds those matching
    /// SearchText, and PagedRows holds the slice for CurrentPage.
    /// </summary>
    private List<TeacherTimetableRowViewModel> _allRows = [];
    private List<TeacherTimetableRowViewModel> _filteredRows = [];
    /// <summary>
    /// Raw grid entries of the last load, kept so a preview can be built from one teacher's entries
    /// without fetching again.
    /// </summary>
    private List<TimetableEntryDetailDto> _entries = [];

    private ObservableCollection<TimetableTypePickerItem> _timetableTypes = [];
    private string _searchText = string.Empty;
    private string _scheduledSubjectsText = "—";
    private string _subjectsWithTeachersText = "—";
    private string _subjectsWithTeachersRate = "0 / 0";
    private string _totalPeriodsText = "—";
    private ObservableCollection<TeacherTimetableRowViewModel> _pagedRows = [];
    private int _currentPage = 1;

    public AcademicReportTimeTablePageViewModel(
        ILocalizationService localization,
        ISchoolContext schoolContext,
        ITimetableService timetableService,
        ITimetableTypeRepository timetableTypeRepo,
        IReportOverlayService reportOverlay)
    {
        _localization     = localization     ?? throw new ArgumentNullException(nameof(localization));
        _schoolContext    = schoolContext    ?? throw new ArgumentNullException(nameof(schoolContext));
        _timetableService = timetableService ?? throw new ArgumentNullException(nameof(timetableService));
        _timetableTypeRepo = timetableTypeRepo ?? throw new ArgumentNullException(nameof(timetableTypeRepo));
        _reportOverlay    = reportOverlay    ?? throw new ArgumentNullException(nameof(reportOverlay));
        _dispatcher       = Dispatcher.CurrentDispatcher;

        // The CurrentPage setter raises the pager notifications, and RefreshPage then rebuilds the
        // visible slice. The CanExecute predicates keep the page within 1..TotalPages.
        GoToPreviousPageCommand   = new RelayCommand(_ => { CurrentPage--; RefreshPage(); }, _ => CanGoPrevious);
        GoToNextPageCommand       = new RelayCommand(_ => { CurrentPage++; RefreshPage(); }, _ => CanGoNext);
        PreviewTeacherTimetableCommand = new RelayCommand(param =>
        {
            // Only a boxed long parameter starts a preview, and the task is not awaited. The
            // CanExecute predicate blocks a second preview while the overlay is showing.
            if (param is long id) PreviewTeacherTimetableAsync(id);
        }, _ => HasData && !_reportOverlay.IsVisible);

        // Re-raises the properties built from translated text, including PagerLabel, so bindings
        // pick up the new language.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(PagerLabel));
        };

        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("academic-report.timetable"));
    }

    // ── Navigation ────────────────────────────────────────────────────────────

    public async Task OnNavigatedToAsync(object? parameter) => await LoadTimetableTypesAsync();
    /// <summary>
    /// Cancels any load still in progress when the user leaves the page.
    /// </summary>
    public Task OnNavigatedFromAsync()                       { _cts.Cancel(); return Task.CompletedTask; }

    // ── Page header ───────────────────────────────────────────────────────────

    public string Title    => _localization.Translate("Submodule_AcademicReport_TimeTable_Title",    "Time Table");
    public string Subtitle => _localization.Translate("Submodule_AcademicReport_TimeTable_Subtitle", "View teacher timetables, scheduled subjects and period statistics.");

    // ── State ─────────────────────────────────────────────────────────────────

    public bool IsBusy
    {
        get => _isBusy;
        // IsEmpty and HasData depend on IsBusy, so both are re-raised. Commands are requeried
        // because the preview command checks HasData.
        private set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(HasData)); CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// While loading, both flags are false, so neither the empty state nor the data view shows.
    /// They reflect _allRows, not the search result.
    /// </summary>
    public bool IsEmpty => !IsBusy && _allRows.Count == 0;
    public bool HasData => !IsBusy && _allRows.Count > 0;

    // ── Filters ───────────────────────────────────────────────────────────────

    public ObservableCollection<TimetableTypePickerItem> TimetableTypes
    {
        get => _timetableTypes;
        private set => SetField(ref _timetableTypes, value);
    }

    public TimetableTypePickerItem? SelectedType
    {
        get => _selectedType;
        // A new selection starts a report reload without awaiting it; assigning the same item
        // again does nothing.
        set { if (!SetFieldChanged(ref _selectedType, value)) return; LoadReportAsync(); }
    }

    public string SearchText
    {
        get => _searchText;
        // Every change filters again from _allRows and returns to page 1.
        set { if (!SetFieldChanged(ref _searchText, value)) return; ApplyFilter(); }
    }

    // ── KPIs ──────────────────────────────────────────────────────────────────

    public string ScheduledSubjectsText
    {
        get => _scheduledSubjectsText;
        private set => SetField(ref _scheduledSubjectsText, value);
    }

    public string SubjectsWithTeachersText
    {
        get => _subjectsWithTeachersText;
        private set => SetField(ref _subjectsWithTeachersText, value);
    }

    public string SubjectsWithTeachersRate
    {
        get => _subjectsWithTeachersRate;
        private set => SetField(ref _subjectsWithTeachersRate, value);
    }

    public double SubjectsWithTeachersValue
    {
        get => _subjectsWithTeachersValue;
        private set => SetField(ref _subjectsWithTeachersValue, value);
    }

    public string TotalPeriodsText
    {
        get => _totalPeriodsText;
        private set => SetField(ref _totalPeriodsText, value);
    }

    // ── Paging ────────────────────────────────────────────────────────────────

    public ObservableCollection<TeacherTimetableRowViewModel> PagedRows
    {
        get => _pagedRows;
        private set => SetField(ref _pagedRows, value);
    }

    public int CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (_currentPage == value) return;
            _currentPage = value;
            OnPropertyChanged();
            NotifyPager();
        }
    }

    /// <summary>
    /// Never below 1, so an empty result reads "Page 1 of 1": 0 rows gives Max(1, 0) = 1.
    /// </summary>
    public int TotalPages     => Math.Max(1, (int)Math.Ceiling(_filteredRows.Count / (double)PageSize));
    public bool CanGoPrevious => CurrentPage > 1;
    public bool CanGoNext     => CurrentPage < TotalPages;
    public string PagerLabel  =>
        $"{_localization.Translate("TimetableReport_Pager_Page", "Page")} {CurrentPage} {_localization.Translate("TimetableReport_Pager_Of", "of")} {TotalPages}";

    /// <summary>
    /// Counts the teachers matching the search, not all loaded teachers.
    /// </summary>
    public int TeacherCount => _filteredRows.Count;

    // ── Commands ──────────────────────────────────────────────────────────────

    public ICommand GoToPreviousPageCommand             { get; }
    public ICommand GoToNextPageCommand                 { get; }
    public ICommand PreviewTeacherTimetableCommand      { get; }
    public ICommand OpenHelpCommand                     { get; }

    // ── Teacher timetable preview ─────────────────────────────────────────────

    private async Task PreviewTeacherTimetableAsync(long teacherId)
    {
        // A teacherId of 0 is treated as no teacher.
        if (!HasData || teacherId == 0) return;

        // Breaks are left out, so a teacher with only break entries gets no preview and no
        // overlay.
        var teacherEntries = _entries.Where(e => e.TeacherId == teacherId && !e.IsBreak).ToList();
        if (teacherEntries.Count == 0) return;

        // Uses the first non-blank name across the teacher's entries, falling back to the
        // translated unknown label.
        var teacherName = teacherEntries.Select(e => e.TeacherName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
            ?? _localization.Translate("Common_UnknownTeacher", "(unknown teacher)");

        _reportOverlay.Show(_localization.Translate("TimetableReport_Preview_Building", "Building timetable report…"));
        try
        {
            // Passes the selected type's name, or an empty string when no type is selected.
            await TimetableReports.PreviewTeacherAsync(App.Services, _selectedType?.Name ?? string.Empty, teacherName, teacherEntries);
        }
        catch (Exception ex)
        {
            // The overlay is hidden before the message box so the warning is not shown beneath it;
            // the finally block hides it on the success path too.
            _reportOverlay.Hide();
            MessageBox.Show(ex.Message, _localization.Translate("TimetableReport_Preview_Tooltip", "Preview"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _reportOverlay.Hide();
        }
    }

    // ── Loading ───────────────────────────────────────────────────────────────

    private async Task LoadTimetableTypesAsync()
    {
        // Nothing is loaded until the school context is initialised.
        if (!_schoolContext.IsInitialized) return;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var types = await _timetableTypeRepo.GetAllAsync(schoolId);
            // Runs on the captured dispatcher because the setters below raise change notifications
            // and may start a report load.
            _dispatcher.Invoke(() =>
            {
                TimetableTypes = new ObservableCollection<TimetableTypePickerItem>(
                    types.Select(t => new TimetableTypePickerItem(t.Id, t.Name)));
                // The first type is selected only when nothing is selected yet. An existing
                // selection is kept, and no reload starts here.
                if (TimetableTypes.Count > 0 && SelectedType == null)
                    SelectedType = TimetableTypes[0];
                else if (TimetableTypes.Count == 0)
                {
                    // With no types, the row and entry lists are cleared and the state flags
                    // raised so the empty state shows. The KPI texts and PagedRows keep their
                    // previous values.
                    _allRows = [];
                    _entries = [];
                    OnPropertyChanged(nameof(IsEmpty));
                    OnPropertyChanged(nameof(HasData));
                }
            });
        }
        catch { }
    }

    private async Task LoadReportAsync()
    {
        if (!_schoolContext.IsInitialized || SelectedType == null) return;

        // Cancels the previous load before creating a fresh source, so only the newest load can
        // reach the dispatcher step.
        _cts.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId   = _schoolContext.CurrentAcademicYearId;
            var typeId   = SelectedType.Id;

            // Fetch all published timetables for the selected type + year
            var timetables = (await _timetableService.ListAsync(schoolId, yearId, null, typeId))
                             .Where(t => t.IsPublished).ToList();
            // A load cancelled during the list call stops here, before any grid is fetched.
            ct.ThrowIfCancellationRequested();

            // Gather all grid entries
            var allEntries = new List<TimetableEntryDetailDto>();
            foreach (var tt in timetables)
            {
                ct.ThrowIfCancellationRequested();
                // Grids are fetched one timetable at a time. The token is checked before each
                // fetch, not inside it.
                var grid = await _timetableService.GetGridAsync(schoolId, tt.Id);
                allEntries.AddRange(grid);
            }
            ct.ThrowIfCancellationRequested();

            // Shared state is replaced together on the dispatcher: entries first, then KPIs, then
            // rows and the filtered page. ApplyFilter reads the rows that BuildTeacherRows
            // produces, so their order matters.
            _dispatcher.Invoke(() =>
            {
                _entries = allEntries;
                UpdateKpis(allEntries);
                BuildTeacherRows(allEntries);
                ApplyFilter();
            });
        }
        catch (OperationCanceledException) { return; }
        catch (Exception)
        {
            // Surface a friendly state — the empty-state UI shows when IsEmpty is true.
            if (ct.IsCancellationRequested) return;
            _dispatcher.Invoke(() =>
            {
                _entries = [];
                _allRows = [];
                UpdateKpis(_entries);
                ApplyFilter();
            });
        }
        finally
        {
            // Cleared on every outcome, including cancellation and failure.
            IsBusy = false;
        }
    }

    // ── KPI ───────────────────────────────────────────────────────────────────

    private void UpdateKpis(List<TimetableEntryDetailDto> entries)
    {
        // Break entries count toward none of the KPIs.
        var nonBreak = entries.Where(e => !e.IsBreak).ToList();
        var scheduledSubjects  = nonBreak.Where(e => e.SubjectId.HasValue).Select(e => e.SubjectId!.Value).Distinct().Count();
        // A subject counts as taught if at least one of its periods has a teacher. Subject 1 with
        // a teacher in one period and none in another, plus subject 2 with none, gives 2 scheduled
        // and 1 with a teacher.
        var subjectsWithTeacher = nonBreak.Where(e => e.SubjectId.HasValue && e.TeacherId.HasValue).Select(e => e.SubjectId!.Value).Distinct().Count();
        // Periods include non-break entries that have no subject.
        var totalPeriods       = nonBreak.Count;

        ScheduledSubjectsText   = scheduledSubjects.ToString();
        SubjectsWithTeachersText = subjectsWithTeacher.ToString();
        SubjectsWithTeachersRate = $"{subjectsWithTeacher} / {scheduledSubjects}";
        // A fraction in 0..1, rounded to two places. The example above gives 1 / 2 = 0.5, and with
        // no scheduled subjects the value is 0 instead of a division by zero.
        SubjectsWithTeachersValue = scheduledSubjects > 0
            ? Math.Round((double)subjectsWithTeacher / scheduledSubjects, 2)
            : 0;
        TotalPeriodsText = totalPeriods.ToString();
    }

    // ── Teacher rows ──────────────────────────────────────────────────────────

    private void BuildTeacherRows(List<TimetableEntryDetailDto> entries)
    {
        // Only non-break entries with a teacher form rows, so a teacher's counts never include
        // unassigned periods.
        var nonBreak = entries.Where(e => !e.IsBreak && e.TeacherId.HasValue).ToList();
        var unknown  = _localization.Translate("Common_UnknownTeacher", "(unknown teacher)");

        // Grouping by teacher id keeps two teachers with the same name as separate rows. Rows are
        // sorted by name before the index picks the accent colour. TotalPeriods counts the
        // teacher's entries, and TotalGroups counts distinct TeachingGroupId values.
        _allRows = nonBreak
            .GroupBy(e => e.TeacherId!.Value)
            .Select(g => new
            {
                TeacherId   = g.Key,
                Name        = g.Select(e => e.TeacherName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? unknown,
                Entries     = g
            })
            .OrderBy(g => g.Name)
            .Select((g, i) => new TeacherTimetableRowViewModel
            {
                TeacherId     = g.TeacherId,
                TeacherName   = g.Name,
                Initials      = ComputeInitials(g.Name),
                AccentBrush   = _palette[i % _palette.Length],
                TotalSubjects = g.Entries
                                 .Where(e => e.SubjectId.HasValue)
                                 .Select(e => e.SubjectId!.Value)
                                 .Distinct().Count(),
                TotalGroups   = g.Entries.Select(e => e.TeachingGroupId).Distinct().Count(),
                TotalPeriods  = g.Entries.Count(),
            })
            .ToList();
    }

    /// <summary>
    /// Accent colours cycle by row position after sorting: row i uses entry i % 8, so rows 0 and 8
    /// share a colour.
    /// </summary>
    private static readonly string[] _palette =
    [
        "#2196F3","#4CAF50","#FF9800","#9C27B0","#F44336","#00BCD4","#E91E63","#607D8B",
    ];

    // ── Filtering & paging ────────────────────────────────────────────────────

    private void ApplyFilter()
    {
        // Search is a case-insensitive substring match on the teacher name; a blank search keeps
        // all rows.
        IEnumerable<TeacherTimetableRowViewModel> query = _allRows;
        if (!string.IsNullOrWhiteSpace(_searchText))
            query = query.Where(r => r.TeacherName.Contains(_searchText, StringComparison.OrdinalIgnoreCase));

        _filteredRows = query.ToList();
        // Written to the field and not through CurrentPage, because the setter returns early when
        // the page is already 1. TotalPages and TeacherCount may still have changed, so their
        // notifications are raised by hand.
        _currentPage = 1;
        OnPropertyChanged(nameof(CurrentPage));
        NotifyPager();
        RefreshPage();

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasData));
    }

    private void RefreshPage()
    {
        // Page 2 skips 20 rows and takes up to 20; the last page may be shorter.
        var page = _filteredRows
            .Skip((_currentPage - 1) * PageSize)
            .Take(PageSize);
        // A new collection is assigned instead of editing the old one, so PagedRows raises one
        // change notification.
        PagedRows = new ObservableCollection<TeacherTimetableRowViewModel>(page);
    }

    private void NotifyPager()
    {
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(PagerLabel));
        OnPropertyChanged(nameof(TeacherCount));
        // The commands' CanExecute results depend on pager state, so WPF is asked to requery them.
        CommandManager.InvalidateRequerySuggested();
    }

    private static string ComputeInitials(string fullName)
    {
        // A blank name gives "?", which also guarantees at least one part below.
        if (string.IsNullOrWhiteSpace(fullName)) return "?";
        // RemoveEmptyEntries ignores repeated spaces. " ab  cd ef " gives "AE" from the first and
        // last parts, and a single word "ab" gives "A".
        var parts = fullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            ? $"{parts[0][0]}{parts[^1][0]}".ToUpper()
            : $"{parts[0][0]}".ToUpper();
    }
}
