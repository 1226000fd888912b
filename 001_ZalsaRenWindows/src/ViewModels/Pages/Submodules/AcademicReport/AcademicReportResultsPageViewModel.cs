/*
 * Drives the results page. Choosing a class loads its sessions, choosing a session loads its
 * exams, and choosing an exam loads the broadsheet and looks up that exam's mark deadline. Each
 * load cancels the previous one through the shared `_cts` and applies its results on the
 * dispatcher captured in the constructor. Loaded rows become display rows, which are searched,
 * sorted and cut into pages of 20, with a pass-rate footer worked out over the filtered rows. The
 * preview command sends the chosen report either to the broadsheet preview or to the mark-report
 * view model, using the current session, exam and deadline.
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
using ZalsaRen.Library.Models.DTOs.Broadsheet;
using ZalsaRen.Library.Models.DTOs.ReportCard;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.Broadsheet;
using ZalsaRen.Library.Services.ReportCard;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Reports;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

public class AcademicReportResultsPageViewModel
    : PlaceholderSubmoduleViewModel, INavigable
{
    /// <summary>
    /// Services come in through the constructor, which rejects null for each one, so later code
    /// uses them without null checks.
    /// </summary>
    private readonly IClassRepository _classRepo;
    private readonly IReportCardService _reportCardService;
    private readonly IBroadsheetService _broadsheetService;
    private readonly ZalsaRen.Library.Services.ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly MarkCompletionReportViewModel _markReports;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Result of the last successful broadsheet load, kept so the broadsheet preview can print
    /// exactly what is on screen.
    /// </summary>
    private BroadsheetResult? _result;
    private BroadsheetStudentRowViewModel? _footerRow;
    /// <summary>
    /// Null until `SortBy` is first called, and `ApplySort` then keeps the order the service
    /// returned.
    /// </summary>
    private string? _sortColumn;
    private ListSortDirection _sortDirection;
    public string? SortColumn => _sortColumn;
    public ListSortDirection SortDirection => _sortDirection;
private readonly IMarkDeadlineRepository _markDeadlines;
private readonly ISchoolClock _clock;

/// <summary>
/// Rows per page: with 45 filtered rows, `TotalPages` is ceil(45 / 20) = 3, and the last page holds
/// 5 rows.
/// </summary>
private const int PageSize = 20;
private const string BroadsheetReportCode = "Broadsheet";

/// <summary>Mark-management reports, in the order a registrar moves through them.</summary>
public ObservableCollection<ResultsReportMenuItem> AvailableReports { get; } = new();

/// <summary>
/// Holds a menu item picked by its `Code`, and `BuildReportMenu` uses that code to find the same
/// report again after the menu is rebuilt.
/// </summary>
private ResultsReportMenuItem? _selectedReport;

/// <summary>
/// How far the report should look ahead — teachers owe marks up to this date. Always the real
/// exam deadline when one is set; otherwise a default the registrar may adjust for this run.
/// </summary>
private DateTime _markDeadline;
/// <summary>
/// Holds the deadline used for every report that takes one, not only the reminder letter; the
/// constructor starts it seven days ahead of the school clock's date.
/// </summary>
public DateTime MarkDeadline
{
    get => _markDeadline;
    set => SetField(ref _markDeadline, value);
}

/// <summary>
/// True when <see cref="MarkDeadline"/> came off an exam's recorded deadline and is therefore
/// binding; false when it is only the registrar's typed-in horizon.
/// </summary>
private bool _deadlineIsReal;
/// <summary>
/// The setter raises `DeadlineIsTypedIn` as well, because that property is only its negation and
/// has no field of its own.
/// </summary>
public bool DeadlineIsReal
{
    get => _deadlineIsReal;
    private set
    {
        if (SetFieldChanged(ref _deadlineIsReal, value))
        {
            OnPropertyChanged(nameof(DeadlineIsTypedIn));
        }
    }
}
public bool DeadlineIsTypedIn => !DeadlineIsReal;

/// <summary>
/// Runs without awaiting from the `SelectedExam` setter and after `LoadExamsAndBroadsheetAsync`
/// picks the first exam. When there is no specific exam, no recorded deadline, or the lookup
/// throws, only `DeadlineIsReal` is cleared and `MarkDeadline` keeps whatever value it had before.
/// </summary>
private async Task LoadMarkDeadlineAsync()
{
    try
    {
        var exam = SelectedExam;
        if (exam is null || exam.IsAllExams)
        {
            DeadlineIsReal = false;
            return;
        }

        // Asks for one exam id only and takes the first entry returned, so any further entries
        // would be ignored.
        var found = (await _markDeadlines.GetDeadlinesAsync(_schoolContext.CurrentSchoolId, new[] { exam.Id })).FirstOrDefault();
        if (found is null)
        {
            DeadlineIsReal = false;
            return;
        }

        MarkDeadline = found.ClosesAt;
        DeadlineIsReal = true;
    }
    catch (Exception)
    {
        DeadlineIsReal = false;
    }
    finally
    {
        // The `finally` raises every property tied to the deadline on the UI dispatcher, whichever
        // path ran, so the date, its caption and both flags always update together.
        await _dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(MarkDeadline));
            OnPropertyChanged(nameof(DeadlineIsReal));
            OnPropertyChanged(nameof(DeadlineIsTypedIn));
            OnPropertyChanged(nameof(DeadlineCaption));
        });
    }
}

/// <summary>
/// The caption is chosen by `DeadlineIsReal`, and its wording comes from the localization service
/// with the English text as the fallback.
/// </summary>
public string DeadlineCaption => DeadlineIsReal
    ? _localization.Translate("Results_Deadline_FromExam", "This is the deadline set for the exam. Teachers cannot enter marks after it.")
    : _localization.Translate("Results_Deadline_TypedIn", "No deadline has been set for this exam, so this date is only a request. Set one under Academics to have it enforced.");

/// <summary>True when the date is meaningful to the chosen report — nothing else uses it.</summary>
public bool IsDeadlineRelevant => _selectedReport?.Code == "MarkReminderLetter";
/// <summary>The report the registrar wants built from what is already on file.</summary>
public ResultsReportMenuItem? SelectedReport
{
    get => _selectedReport;
    set
    {
        if (!SetFieldChanged(ref _selectedReport, value)) return;
        OnPropertyChanged(nameof(IsDeadlineRelevant));
        OnPropertyChanged(nameof(CanPreviewReport));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
}

/// <summary>
/// The broadsheet needs loaded rows, because `HasData` is false while busy or empty. The mark
/// reports need only a session, since they are built from the session rather than from the loaded
/// grid.
/// </summary>
public bool CanPreviewReport => !IsBusy && SelectedReport != null
    && (SelectedReport.Code == BroadsheetReportCode ? HasData : SelectedSession != null);
/// <summary>
/// Clears and refills the menu so its labels follow the current language. It then selects the same
/// report code again, or the broadsheet as the first entry when nothing was chosen.
/// </summary>
private void BuildReportMenu()
{
    var keep = SelectedReport?.Code;
    AvailableReports.Clear();
    AvailableReports.Add(new(BroadsheetReportCode, _localization.Translate("Results_Report_Broadsheet", BroadsheetReportCode)));
    AvailableReports.Add(new("MarkCompletion", _localization.Translate("Results_Report_Completion", "Subjects with irregular marks")));
    AvailableReports.Add(new("MarkReminderLetter", _localization.Translate("Results_Report_Letter", "Outstanding marks — notice to teachers")));
    AvailableReports.Add(new("MarkTeacherProgress", _localization.Translate("Results_Report_Progress", "Mark entry progress by teacher")));
    AvailableReports.Add(new("SuspiciousMarks", _localization.Translate("Results_Report_Suspicious", "Marks requiring verification")));
    SelectedReport = AvailableReports.FirstOrDefault(r => r.Code == keep) ?? AvailableReports.FirstOrDefault();
}

/// <summary>
/// Sends the broadsheet code to `PreviewBroadsheetAsync`. Every other code needs a session and is
/// handed to `MarkCompletionReportViewModel.PreviewAsync`. A null exam id there stands for "All
/// exams", so the report covers the whole session.
/// </summary>
private async Task PreviewSelectedReportAsync()
{
    if (SelectedReport is null)
        return;

    if (SelectedReport.Code == BroadsheetReportCode) { await PreviewBroadsheetAsync(); return; }
    if (SelectedSession is null)
        return;
    IsBusy = true;
    try
    {
        var exam = SelectedExam;
        long? examId = exam is null || exam.IsAllExams ? null : exam.Id;
        await _markReports.PreviewAsync(
            SelectedReport.Code,
            SelectedSession.Id,
            SelectedSession.DisplayName,
            MarkDeadline,
            examId);
        // A report that could not be built should say why, not just appear to do nothing.
        ReportStatus = DescribeOutcome(_markReports.Obstacle);
    }
    catch (Exception)
    {
        // Any failure during the mark-report preview is turned into this status text, so nothing
        // is thrown back to the command.
        ReportStatus = _localization.Translate("Results_Report_Failed", "This report could not be built. Nothing has been changed. If it keeps happening, send us the details from Help and support.");
    }
    finally
    {
        IsBusy = false;
    }
}

/// <summary>
/// Names a specific exam when one is chosen and otherwise the session. An obstacle not listed here
/// gives an empty string, which makes `HasReportStatus` false and hides the message.
/// </summary>
private string DescribeOutcome(MarkCompletionReportViewModel.MarkReportObstacle obstacle)
{
    var session = SelectedExam is { IsAllExams: false } exam ? exam.DisplayName : SelectedSession?.DisplayName ?? string.Empty;
    return obstacle switch
    {
        MarkCompletionReportViewModel.MarkReportObstacle.NothingEnrolled => string.Format(_localization.Translate("Results_Report_NothingEnrolled", "No pupil is enrolled for {0} yet, so there is nothing to report on. Register subjects for the classes first."), session),
        MarkCompletionReportViewModel.MarkReportObstacle.NoMarksEntered => string.Format(_localization.Translate("Results_Report_NoMarks", "No marks have been entered for {0} yet. The report will show something once teachers begin entering them."), session),
        MarkCompletionReportViewModel.MarkReportObstacle.NoTeachersAssigned => _localization.Translate("Results_Report_NoTeachers", "No subject has a teacher assigned this year, so there is nobody to write to. Assign teachers to subjects, then run this again."),
        MarkCompletionReportViewModel.MarkReportObstacle.NothingOutstanding => string.Format(_localization.Translate("Results_Report_Nothing", "Nothing to report — every mark for {0} is already in."), session),
        _ => string.Empty,
    };
}

/// <summary>Tells the registrar what the last preview found out, since a report that comes back empty is easy to mistake for a broken button.</summary>
private string _reportStatus = string.Empty;
/// <summary>
/// The setter raises `HasReportStatus` every time, because the flag is read from the backing field
/// and has no notification of its own.
/// </summary>
public string ReportStatus
{
    get => _reportStatus;
    private set
    {
        SetField(ref _reportStatus, value);
        OnPropertyChanged(nameof(HasReportStatus));
    }
}

public bool HasReportStatus => !string.IsNullOrEmpty(_reportStatus);

public AcademicReportResultsPageViewModel(
    ILocalizationService localization,
    IClassRepository classRepo,
    IReportCardService reportCardService,
    IBroadsheetService broadsheetService,
    ZalsaRen.Library.Services.ISchoolContext schoolContext,
    MarkCompletionReportViewModel markReports,
    IMarkDeadlineRepository markDeadlines,
    ISchoolClock clock)
    : base(localization, "Submodule_AcademicReport_Results_Title",
           "Submodule_AcademicReport_Results_Subtitle",
           "ChartBar",
           "academic-report.results")
{
    _localization = localization ?? throw new ArgumentNullException(nameof(localization));
    _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
    _reportCardService = reportCardService ?? throw new ArgumentNullException(nameof(reportCardService));
    _broadsheetService = broadsheetService ?? throw new ArgumentNullException(nameof(broadsheetService));
    _markDeadlines = markDeadlines ?? throw new ArgumentNullException(nameof(markDeadlines));
    _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
    _markReports = markReports ?? throw new ArgumentNullException(nameof(markReports));
    // Captures the dispatcher of the constructing thread, which every later `Invoke` marshals back
    // to, so the view model has to be built on the UI thread.
    _dispatcher = Dispatcher.CurrentDispatcher;
    // The paging commands change the page and re-slice it. Their can-execute checks are re-queried
    // through `NotifyPager`.
    GoToPreviousPageCommand = new RelayCommand(_ => { CurrentPage--; RefreshPage(); },
                                               _ => CanGoPrevious);
    GoToNextPageCommand     = new RelayCommand(_ => { CurrentPage++; RefreshPage(); },
                                               _ => CanGoNext);
    PreviewReportCommand    = new AsyncRelayCommand(_ => PreviewSelectedReportAsync(),
                                                    _ => CanPreviewReport);

    BuildReportMenu();

    // The date runs a week ahead by default.
    MarkDeadline = _clock.Now.Date.AddDays(7);

    // On a language change, the menu is rebuilt and the broadsheet is reloaded without awaiting,
    // so translated headers, footer label and statuses are produced again.
    _localization.LanguageChanged += (_, _) =>
    {
        BuildReportMenu();
        _ = LoadBroadsheetAsync();
    };
}

/// <summary>
/// Arriving at the page only loads the class list; the rest of the chain starts when
/// `LoadFiltersAsync` sets `SelectedClass`.
/// </summary>
public async Task OnNavigatedToAsync(object? parameter)
{
    await LoadFiltersAsync();
}

public Task OnNavigatedFromAsync()
{
    // Leaving the page cancels whichever load currently owns `_cts`, and that load then stops
    // without applying its result.
    _cts.Cancel();
    return Task.CompletedTask;
}

// --- Observable state ---

private bool _isBusy;
/// <summary>
/// Besides its own change, the setter raises `IsEmpty` and `HasData` and asks WPF to re-check
/// command availability, because all of these depend on the busy state.
/// </summary>
public bool IsBusy
{
    get => _isBusy;
    private set
    {
        if (_isBusy == value) return;
        _isBusy = value;
        OnPropertyChanged();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasData));
        CommandManager.InvalidateRequerySuggested();
    }
}

/// <summary>
/// Both flags count the unfiltered `_allRows`, so a search that matches nobody still counts as
/// having data.
/// </summary>
public bool IsEmpty => !IsBusy && _allRows.Count == 0;
public bool HasData => !IsBusy && _allRows.Count > 0;

/// <summary>
/// Shared by all three loaders. Each one cancels the current source and replaces it, so only the
/// newest request can apply its result.
/// </summary>
private CancellationTokenSource _cts = new();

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
        if (!SetFieldChanged(ref _selectedClass, value)) return;
        // Changing the class starts the session, exam and broadsheet chain without awaiting.
        _ = LoadSessionsAndBroadsheetAsync();
    }
}

private ObservableCollection<SessionPickerItem> _sessions = new();
public ObservableCollection<SessionPickerItem> Sessions
{
    get => _sessions;
    private set { SetField(ref _sessions, value); OnPropertyChanged(nameof(HasSessions)); }
}
public bool HasSessions => Sessions.Count > 0;

private SessionPickerItem? _selectedSession;
public SessionPickerItem? SelectedSession
{
    get => _selectedSession;
    set
    {
        if (!SetFieldChanged(ref _selectedSession, value)) return;
        // A session picked by the user reloads the exams and then the broadsheet.
        _ = LoadExamsAndBroadsheetAsync();
    }
}

private ObservableCollection<BroadsheetExamPickerItem> _exams = new();
public ObservableCollection<BroadsheetExamPickerItem> Exams
{
    get => _exams;
    private set { SetField(ref _exams, value); OnPropertyChanged(nameof(HasExams)); }
}
public bool HasExams => Exams.Count > 0;

private BroadsheetExamPickerItem? _selectedExam;
public BroadsheetExamPickerItem? SelectedExam
{
    get => _selectedExam;
    set
    {
        if (!SetFieldChanged(ref _selectedExam, value)) return;
        // The broadsheet and the deadline load in parallel without awaiting, and each updates its
        // own part of the page.
        _ = LoadBroadsheetAsync();
        _ = LoadMarkDeadlineAsync();
    }
}

private string _searchText = string.Empty;
public string SearchText
{
    get => _searchText;
    set
    {
        if (!SetFieldChanged(ref _searchText, value)) return;
        // The search runs again on every keystroke and works on rows already in memory, with no
        // call to the service.
        ApplyFilter();
    }
}

/// <summary>
/// `_allRows` holds the service rows, `_allDisplayRows` their view models in the same order, and
/// `_filteredRows` the searched and sorted subset that paging and the footer read.
/// </summary>
private List<BroadsheetStudentRow> _allRows = new();
private List<BroadsheetStudentRowViewModel> _allDisplayRows = new();
private List<BroadsheetStudentRowViewModel> _filteredRows = new();
private ObservableCollection<BroadsheetSubjectHeaderViewModel> _subjectHeaders = new();
public ObservableCollection<BroadsheetSubjectHeaderViewModel> SubjectHeaders
{
    get => _subjectHeaders;
    private set => SetField(ref _subjectHeaders, value);
}
public IReadOnlyList<BroadsheetMarkCellViewModel>? FooterCells { get; private set; }

private ObservableCollection<BroadsheetStudentRowViewModel> _pagedRows = new();
public ObservableCollection<BroadsheetStudentRowViewModel> PagedRows
{
    get => _pagedRows;
    private set => SetField(ref _pagedRows, value);
}

private int _currentPage = 1;
public int CurrentPage
{
    get => _currentPage;
    // Setting the page through this property also refreshes the pager state. `ApplyFilter` and
    // `SortBy` write `_currentPage` directly and raise the notifications themselves.
    private set { if (_currentPage == value) return; _currentPage = value; OnPropertyChanged(); NotifyPager(); }
}
/// <summary>
/// Never returns less than 1, so an empty list shows "Page 1 of 1" and both paging commands stay
/// off.
/// </summary>
public int TotalPages => Math.Max(1, (int)Math.Ceiling(_filteredRows.Count / (double)PageSize));
public bool CanGoPrevious => CurrentPage > 1;
public bool CanGoNext     => CurrentPage < TotalPages;
public string PagerLabel  => $"{_localization.Translate("Results_Pager_Page", "Page")} {CurrentPage} {_localization.Translate("Results_Pager_Of", "of")} {TotalPages}";

// KPIs
private List<BroadsheetSubjectColumn> _subjects = new();
private string _totalStudentsText = "—";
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

public ICommand GoToPreviousPageCommand { get; }
public ICommand GoToNextPageCommand     { get; }
public ICommand PreviewReportCommand    { get; }

// --- Load ---

private async Task LoadFiltersAsync()
{
    // Nothing loads until the school context is initialized. A class is picked automatically only
    // when none is selected yet, so a choice made earlier survives a return to the page.
    if (!_schoolContext.IsInitialized) return;
    try
    {
        var classes = await _classRepo.GetClassesAsync(_schoolContext.CurrentSchoolId);
        _dispatcher.Invoke(() =>
        {
            Classes = new ObservableCollection<Class>(classes);
            if (Classes.Count > 0 && SelectedClass is null)
                SelectedClass = Classes[0];
        });
    }
    catch (Exception) { }
}

/// <summary>
/// Loads the current year's sessions for the school. It drops the "All Sessions" entry, empties the
/// exam list and selects the first session.
/// </summary>
private async Task LoadSessionsAndBroadsheetAsync()
{
    if (!_schoolContext.IsInitialized || SelectedClass is null) return;
    _cts.Cancel();
    _cts = new CancellationTokenSource();
    var ct = _cts.Token;
    try
    {
        var allLabel = _localization.Translate("ReportCards_Filter_AllSessions", "All Sessions");
        var sessions = await _reportCardService.GetSessionPickerItemsAsync(
            _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId, allLabel, ct);
        ct.ThrowIfCancellationRequested();

        _dispatcher.Invoke(() =>
        {
            // Strip the "All Sessions" sentinel.
            var filtered = sessions.Where(s => !s.IsAllSessions).ToList();
            Sessions = new ObservableCollection<SessionPickerItem>(filtered);
            Exams    = new ObservableCollection<BroadsheetExamPickerItem>();
            var prev = _selectedSession;
            // The backing field is written directly and the change raised by hand, so the setter's
            // own load does not start; this method loads the exams itself just after.
            _selectedSession = Sessions.Count > 0 ? Sessions[0] : default;
            if (prev != _selectedSession) OnPropertyChanged(nameof(SelectedSession));
            if (_selectedSession == default) ClearBroadsheet();
        });
        // `LoadExamsAndBroadsheetAsync` cancels and replaces `_cts` again, so the token created
        // above no longer controls what follows.
        await LoadExamsAndBroadsheetAsync();
    }
    catch (OperationCanceledException) { }
    catch (Exception) { /* ignore */ }
}

/// <summary>
/// Loads the exam list for the selected session, including an "All Exams" entry with the given
/// label. It selects the first exam through the field, without calling the setter, and then loads
/// that exam's deadline and the broadsheet itself.
/// </summary>
private async Task LoadExamsAndBroadsheetAsync()
{
    if (!_schoolContext.IsInitialized || SelectedSession == default) return;
    _cts.Cancel();
    _cts = new CancellationTokenSource();
    var ct = _cts.Token;
    try
    {
        var allExamsLabel = _localization.Translate("Results_Filter_AllExams", "All Exams (Session Avg)");
        var exams = await _broadsheetService.GetExamPickerItemsAsync(
            _schoolContext.CurrentSchoolId, SelectedSession.Id, allExamsLabel, ct);
        ct.ThrowIfCancellationRequested();

        _dispatcher.Invoke(() =>
        {
            Exams = new ObservableCollection<BroadsheetExamPickerItem>(exams);
            var prev = _selectedExam;
            _selectedExam = Exams.Count > 0 ? Exams[0] : default;
            if (prev != _selectedExam) OnPropertyChanged(nameof(SelectedExam));
        });
        _ = LoadMarkDeadlineAsync();
        await LoadBroadsheetAsync();
    }
    catch (OperationCanceledException) { }
    catch (Exception)
    {
        if (!ct.IsCancellationRequested) _dispatcher.Invoke(ShowBroadsheetFailed);
    }
}

/// <summary>
/// Does nothing until a class and a session are chosen. It passes a null exam id when no exam is
/// chosen or "All Exams" is chosen. For example, `_selectedExam` null gives `null == false`, which
/// is false, so the id is null.
/// </summary>
private async Task LoadBroadsheetAsync()
{
    if (!_schoolContext.IsInitialized || SelectedClass is null || SelectedSession == default)
        return;
    _cts.Cancel();
    _cts = new CancellationTokenSource();
    var ct = _cts.Token;
    IsBusy = true;
    // Lets the window paint the busy state before the broadsheet request starts.
    await ZalsaRen.Windows.Infrastructure.UiPause.LetTheWindowPaintAsync();
    try
    {
        var result = await _broadsheetService.GetBroadsheetAsync(
            _schoolContext.CurrentSchoolId,
            _schoolContext.CurrentAcademicYearId,
            SelectedClass.Id,
            SelectedSession.Id,
            _selectedExam?.IsAllExams == false ? _selectedExam.Id : null,
            ct);
        ct.ThrowIfCancellationRequested();

        // Everything built from the result is swapped in one dispatcher call, in order: the raw
        // data, then headers, KPIs, display rows, and finally filter and paging, which read them.
        _dispatcher.Invoke(() =>
        {
            _result   = result;
            _subjects = result.Subjects.ToList();
            _allRows  = result.Rows.ToList();
            SubjectHeaders = new ObservableCollection<BroadsheetSubjectHeaderViewModel>(
                _subjects.Select(s => new BroadsheetSubjectHeaderViewModel
                {
                    SubjectId      = s.SubjectId,
                    SubjectCode    = s.SubjectCode,
                    SubjectTitle   = s.SubjectTitle,
                    CoefficientText = $"×{s.Coefficient}",
                }));
            UpdateKpis(result.Kpis);
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasData));
            RebuildDisplayRows();
            ApplyFilter();
            if (_broadsheetFailed) { _broadsheetFailed = false; ReportStatus = string.Empty; }
        });
    }
    catch (OperationCanceledException) { }
    catch (Exception)
    {
        if (!ct.IsCancellationRequested) _dispatcher.Invoke(ShowBroadsheetFailed);
    }
    finally { IsBusy = false; }
}

/// <summary>
/// Rows are built in the order the service returned them, and that position fixes each row's accent
/// colour.
/// </summary>
private void RebuildDisplayRows()
{
    _allDisplayRows = _allRows
        .Select((r, i) => BuildDisplayRow(r, i))
        .ToList();
}

private void ClearBroadsheet()
{
    _result   = null;
    _subjects = new();
    _allRows  = new();
    SubjectHeaders = new ObservableCollection<BroadsheetSubjectHeaderViewModel>();
    TotalStudentsText = "—";
    ClassAverageText  = "—";
    PassRateValue     = 0;
    PassRateText      = "—";
    TopScoreText      = "—";
    OnPropertyChanged(nameof(IsEmpty));
    OnPropertyChanged(nameof(HasData));
    RebuildDisplayRows();
    ApplyFilter();
}

/// <summary>
/// True while `ReportStatus` says the broadsheet failed to load, so the next load that succeeds
/// takes the note back.
/// </summary>
private bool _broadsheetFailed;

private void ShowBroadsheetFailed()
{
    ClearBroadsheet();
    _broadsheetFailed = true;
    ReportStatus = _localization.Translate("Results_Broadsheet_Failed", "The broadsheet could not be loaded for this selection.");
}

private static readonly string[] _palette =
{
    "#2196F3", "#4CAF50", "#FF9800", "#9C27B0",
    "#F44336", "#00BCD4", "#E91E63", "#607D8B"
};

/// <summary>
/// Turns a service row into its display form. Average and position show a dash when the pupil has
/// no marks, and the pass percentage shows a dash when no paper was written.
/// </summary>
private BroadsheetStudentRowViewModel BuildDisplayRow(BroadsheetStudentRow row, int index)
{
    var markCells = row.Marks.Select(m => new BroadsheetMarkCellViewModel
    {
        MarkText      = m.MarkText,
        IsFailingMark = m.IsFailingMark,
        HasMark       = m.HasMark,
    }).ToList();

    return new BroadsheetStudentRowViewModel
    {
        StudentId         = row.StudentId,
        Position          = row.Position,
        Initials          = ComputeInitials(row.FullName),
        AccentBrush       = _palette[index % _palette.Length],
        FullName          = row.FullName,
        StudentCode       = row.StudentCode,
        ClassCode         = row.ClassCode,
        AverageValue      = row.Average,
        AverageText       = row.HasMarks ? $"{row.Average:F2}" : "—",
        PositionText      = row.HasMarks ? row.Position.ToString() : "—",
        IsFailingAverage  = row.IsFailingAverage,
        PapersWrittenText = row.PapersWritten.ToString(),
        PapersPassedText  = row.PapersPassed.ToString(),
        PassPercentageText = row.PapersWritten > 0 ? $"{row.PassPercentage:F1}%" : "—",
        MarkCells         = markCells,
    };
}

/// <summary>
/// Takes the first letters of the first and last words, so "ada  k lovelace" gives "AL". A single
/// word gives its first letter, and a blank name gives "?".
/// </summary>
private static string ComputeInitials(string fullName)
{
    if (string.IsNullOrWhiteSpace(fullName)) return "?";
    var parts = fullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length < 2) return parts[0][0].ToString().ToUpper();
    return $"{parts[0][0]}{parts[^1][0]}".ToUpper();
}

/// <summary>
/// Matches the search text anywhere in the name or the student code, ignoring case. It then sorts,
/// goes back to page 1 and rebuilds the footer, because the footer's pass rates count only the rows
/// that pass the search.
/// </summary>
private void ApplyFilter()
{
    var source = string.IsNullOrWhiteSpace(_searchText)
        ? _allDisplayRows.AsEnumerable()
        : _allDisplayRows.Where(r =>
            r.FullName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
            r.StudentCode.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
    _filteredRows = ApplySort(source.ToList());
    _currentPage = 1;
    OnPropertyChanged(nameof(CurrentPage));
    NotifyPager();
    // The footer is left null when the broadsheet has no subjects, which also makes `FooterCells`
    // null.
    _footerRow  = _subjects.Count > 0 ? BuildFooterRow() : null;
    FooterCells = _footerRow?.MarkCells;
    OnPropertyChanged(nameof(FooterCells));
    RefreshPage();
}

/// <summary>
/// Clicking the same column again reverses the direction, while a new column starts ascending. Only
/// the order of the current filtered rows changes, so the footer stays as it is.
/// </summary>
public void SortBy(string column)
{
    if (_sortColumn == column)
        _sortDirection = _sortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
    else { _sortColumn = column; _sortDirection = ListSortDirection.Ascending; }
    _filteredRows = ApplySort(_filteredRows);
    _currentPage  = 1;
    OnPropertyChanged(nameof(CurrentPage));
    NotifyPager();
    RefreshPage();
}

/// <summary>
/// Position 0 goes last in both directions: ascending maps it to `int.MaxValue` and descending to
/// `int.MinValue`. Positions 3, 0, 1 therefore sort to 1, 3, 0 ascending and to 3, 1, 0 descending.
/// An unknown column leaves the rows in their current order.
/// </summary>
private List<BroadsheetStudentRowViewModel> ApplySort(List<BroadsheetStudentRowViewModel> rows) =>
    _sortColumn switch
    {
        "Position" => _sortDirection == ListSortDirection.Ascending
            ? rows.OrderBy(r => r.Position == 0 ? int.MaxValue : r.Position).ToList()
            : rows.OrderByDescending(r => r.Position == 0 ? int.MinValue : r.Position).ToList(),
        "Name"     => _sortDirection == ListSortDirection.Ascending
            ? rows.OrderBy(r => r.FullName).ToList()
            : rows.OrderByDescending(r => r.FullName).ToList(),
        "Average"  => _sortDirection == ListSortDirection.Ascending
            ? rows.OrderBy(r => r.AverageValue).ToList()
            : rows.OrderByDescending(r => r.AverageValue).ToList(),
        _          => rows,
    };

/// <summary>
/// Takes one page out of the filtered rows: page 3 skips 40 rows and takes the next 20, or fewer at
/// the end.
/// </summary>
private void RefreshPage()
{
    var page = _filteredRows.Skip((_currentPage - 1) * PageSize).Take(PageSize).ToList();
    PagedRows = new ObservableCollection<BroadsheetStudentRowViewModel>(page);
}

/// <summary>
/// For each subject column, counts the filtered pupils who have a mark and how many of those marks
/// are not failing. It rounds the share to one decimal and marks the column as passing at 50 % or
/// more. For example, 7 passes out of 13 marks gives 53.8 %, a pass, and 6 out of 13 gives 46.2 %,
/// a fail.
/// </summary>
private BroadsheetStudentRowViewModel BuildFooterRow()
{
    var passRateLabel = _localization.Translate("Results_Footer_PassRate_Label", "Pass Rate");
    var markCells = new List<BroadsheetMarkCellViewModel>(_subjects.Count);
    for (int col = 0; col < _subjects.Count; col++)
    {
        int passed = 0, total = 0;
        foreach (var student in _filteredRows)
        {
            // Rows with fewer mark cells than there are subjects are skipped for the missing
            // columns, so they are not counted.
            if (col >= student.MarkCells.Count) continue;
            var cell = student.MarkCells[col];
            if (!cell.HasMark) continue;
            total++;
            if (!cell.IsFailingMark) passed++;
        }
        double pct  = total > 0 ? Math.Round(passed * 100.0 / total, 1) : 0;
        bool pass   = total > 0 && pct >= 50;
        markCells.Add(new BroadsheetMarkCellViewModel
        {
            MarkText       = total > 0 ? $"{pct:F1}%" : "—",
            IsFailingMark  = total > 0 && !pass,
            HasMark        = total > 0,
            IsFooterCell   = pass,
        });
    }
    // Text columns are left empty so only the label and the per-subject percentages appear in the
    // footer row.
    return new BroadsheetStudentRowViewModel
    {
        IsFooterRow       = true,
        FullName          = passRateLabel,
        AverageText       = string.Empty,
        PapersWrittenText = string.Empty,
        PapersPassedText  = string.Empty,
        PassPercentageText = string.Empty,
        MarkCells         = markCells,
    };
}

/// <summary>
/// Raises every pager property and asks WPF to re-check the paging commands, since all of them
/// depend on `CurrentPage` and the filtered count.
/// </summary>
private void NotifyPager()
{
    OnPropertyChanged(nameof(TotalPages));
    OnPropertyChanged(nameof(CanGoPrevious));
    OnPropertyChanged(nameof(CanGoNext));
    OnPropertyChanged(nameof(PagerLabel));
    CommandManager.InvalidateRequerySuggested();
}

// --- Preview ---

private async Task PreviewBroadsheetAsync()
{
    // Previews the `_result` from the last load, with the class names, the session and the exam
    // title. "All Exams" gives an empty exam title.
    if (_result == null || SelectedClass == null) return;
    IsBusy = true;
    try
    {
        var examTitle = _selectedExam is { IsAllExams: false } exam ? exam.DisplayName : string.Empty;
        await BroadsheetReports.PreviewAsync(
            App.Services,
            _result,
            SelectedClass.ClassName,
            SelectedClass.ClassCode,
            _selectedSession?.DisplayName ?? string.Empty,
            examTitle);
    }
    catch (Exception ex)
    {
        // Shows the exception's message in an error box titled with the preview action.
        System.Windows.MessageBox.Show(ex.Message, _localization.Translate("Results_Action_Preview", "Preview Report"),
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
    finally { IsBusy = false; }
}

/// <summary>
/// Class average and top score are shown out of 20. `PassRate` is formatted with "P1", so it is a
/// fraction: 0.625 prints as 62.5 % in the current culture's percent format. When no pupil is
/// ranked, everything except the pupil count shows a dash.
/// </summary>
private void UpdateKpis(BroadsheetKpis kpis)
{
    TotalStudentsText = kpis.TotalStudents.ToString();
    ClassAverageText  = kpis.RankedStudents > 0 ? $"{kpis.ClassAverage:F2} / 20" : "—";
    PassRateValue     = kpis.PassRate;
    PassRateText      = kpis.RankedStudents > 0 ? $"{kpis.PassRate:P1}" : "—";
    TopScoreText      = kpis.RankedStudents > 0 ? $"{kpis.TopScore:F2} / 20" : "—";
}
}
