/*
 * Drives a six-step wizard that builds class timetables. It first loads the unlocked timetables,
 * the school's non-break periods and every class's lessons once. The user then narrows the scope,
 * tunes effort and goal weights, and marks periods to avoid. The step number decides which panel
 * is shown and which commands can run. Entering the lesson step rebuilds the filtered lesson grid
 * and asks the generator for a capacity check. A solve run packs the current choices into one
 * GenerationRequest, streams progress, and fills the plan, unplaced list, diagnostics, scores and
 * a per-class week preview, which ApplyAsync then writes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Every collection here is bound by the view, so each one is cleared and refilled in place and
/// never replaced. IsLoading stays true until InitializeAsync has finished, and every command gated
/// on CanRun stays disabled until then.
/// </summary>
public sealed class TimetableGenerateViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the timetables the user can pick from. Locked timetables are dropped when the list
    /// is loaded.
    /// </summary>
    private readonly ZalsaRen.Library.Services.Timetable.ITimetableService _timetables;
    private readonly ITeachingGroupService _groups;
    /// <summary>
    /// Subject registrations give each lesson its title and its default number of weekly periods.
    /// </summary>
    private readonly ISubjectRegistrationRepository _subjectReg;
    /// <summary>
    /// The generator runs the capacity check, solves the timetable and writes the plan.
    /// </summary>
    private readonly ITimetableGenerationService _generator;
    /// <summary>
    /// Used only by BuildAvoidGridAsync, which reads the periods that make up the avoid grid and
    /// the preview rows.
    /// </summary>
    private readonly ITimeSlotRepository _slots;
    private readonly ISchoolScheduleSettingsRepository _scheduleSettings;
    /// <summary>
    /// The current school and academic year ids are read from this at each call and are never
    /// cached.
    /// </summary>
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    /// <summary>Cancels the run started by <see cref="SolveAsync"/>.</summary>
    private CancellationTokenSource? _running;

    /// <summary>
    /// Step indices in wizard order. The Step setter clamps to StepScope..StepResult, so these
    /// values must stay contiguous and in page order.
    /// </summary>
    public const int StepScope = 0;
    public const int StepLessons = 1;
    public const int StepEffort = 2;
    /// <summary>The step with the priority sliders.</summary>
    public const int StepGoals = 3;
    /// <summary>
    /// StepAvoid is the last page that Next can reach. StepResult is entered by a solve run, or by
    /// GoToStepCommand once a result exists.
    /// </summary>
    public const int StepAvoid = 4;
    public const int StepResult = 5;

    /// <summary>
    /// Changed only through Step, so that the visibility flags, the command state and the lesson
    /// filter stay in line with it.
    /// </summary>
    private int _step;

    /// <summary>How many lessons appear on one page of the lesson list.</summary>
    public const int LessonPageSize = 25;

    /// <summary>
    /// Zero-based index into LessonRows. RebuildLessonPage clamps it, so callers may set it out of
    /// range, for example to -1.
    /// </summary>
    private int _lessonPage;
    /// <summary>
    /// The class whose week is drawn in PreviewRows. When it is null, the preview is empty.
    /// </summary>
    private TimetableChoiceVm? _previewOf;
    private bool _isBusy;
    /// <summary>
    /// A value from 0 to 100 as reported by the generator. It is only shown when RunIsIndeterminate
    /// is false.
    /// </summary>
    private int _runPercent;

    public ObservableCollection<TimetableChoiceVm> Timetables { get; } = new();

    /// <summary>
    /// Every lesson row for every loaded timetable, built once by ReloadLessonsAsync. LessonRows is
    /// the subset that belongs to the ticked classes.
    /// </summary>
    private readonly List<LessonRowVm> _allLessons = new();
    /// <summary>
    /// Starts true and is set again whenever a class checkbox changes. ApplyLessonFilter clears it,
    /// so the grid is filtered lazily instead of on every tick.
    /// </summary>
    private bool _lessonFilterStale = true;

    /// <summary>
    /// At most LessonPageSize rows, taken from LessonRows at the current page.
    /// </summary>
    public ObservableCollection<LessonRowVm> PagedLessons { get; } = new();

    /// <summary>
    /// With priorities of 5, BuildWeights multiplies each baseline weight by exactly 1. The default
    /// run is therefore the library's Balanced weighting.
    /// </summary>
    private GenerationEffort _effort = GenerationEffort.Balanced;
    private int _thoroughSeconds = 120;
    private int _teacherGapPriority = 5;
    private int _classBalancePriority = 5;
    private int _blockPriority = 5;

    /// <summary>
    /// Holds one cell per workday per non-break period, with periods as rows and days as columns.
    /// </summary>
    public ObservableCollection<AvoidCellVm> AvoidCells { get; } = new();
    public ObservableCollection<string> AvoidDayHeaders { get; } = new();
    public ObservableCollection<string> AvoidPeriodHeaders { get; } = new();
    /// <summary>
    /// The last run's placements. Their count enables ApplyCommand and the result step.
    /// </summary>
    public ObservableCollection<PlannedEntryRowVm> Plan { get; } = new();
    public ObservableCollection<UnplacedRowVm> Unplaced { get; } = new();
    public ObservableCollection<string> Diagnostics { get; } = new();
    public ObservableCollection<WeekRowVm> PreviewRows { get; } = new();
    /// <summary>
    /// The selected classes that have at least one placement in Plan, offered as the choice of
    /// preview.
    /// </summary>
    public ObservableCollection<TimetableChoiceVm> PreviewChoices { get; } = new();
    public ObservableCollection<ScoreLineVm> ScoreLines { get; } = new();

    private string _qualitySummary = string.Empty;
    /// <summary>
    /// Starts true so that the panels and the commands stay blocked until the first load completes.
    /// </summary>
    private bool _isLoading = true;
    private string _loadingMessage = "Reading the school…";
    private string _runHeadline = string.Empty;
    private string _runDetail = string.Empty;
    private bool _runIsIndeterminate = true;
    private string _statusMessage = "Choose the classes to build.";

    public TimetableGenerateViewModel(
        ZalsaRen.Library.Services.Timetable.ITimetableService timetables,
        ITeachingGroupService groups,
        ISubjectRegistrationRepository subjectReg,
        ITimetableGenerationService generator,
        ITimeSlotRepository slots,
        ISchoolScheduleSettingsRepository scheduleSettings,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        _timetables = timetables;
        _groups = groups;
        _subjectReg = subjectReg;
        _generator = generator;
        _slots = slots;
        _scheduleSettings = scheduleSettings;
        _schoolContext = schoolContext;
        // Only the localization service is checked for null. The other dependencies are stored as
        // given.
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        // Next and Back only change Step. Its setter clamps the value, raises the flags and starts
        // the lesson-step work.
        NextCommand = new RelayCommand(_ => Step++, _ => CanRun && CanGoNext);
        BackCommand = new RelayCommand(_ => Step--, _ => CanRun && Step > 0);
        // The command parameter may arrive as a string or a number, so it goes through ToString
        // before int.TryParse. A parameter that cannot be parsed disables the command.
        GoToStepCommand = new RelayCommand(
            p => { if (int.TryParse(p?.ToString(), out int step)) Step = step; },
            p => CanRun && int.TryParse(p?.ToString(), out int step) && CanReach(step));
        // Solving needs at least one ticked class. An empty lesson list is still sent to the
        // generator.
        SolveCommand = new AsyncRelayCommand(_ => SolveAsync(), _ => CanRun && SelectedTimetableCount > 0);
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => CanRun && Plan.Count > 0);
        // Enabled only while busy. Cancelling the token makes SolveAsync end in its
        // OperationCanceledException handler.
        CancelRunCommand = new RelayCommand(_ => _running?.Cancel(), _ => IsBusy);
        // The page commands pass an index, and RebuildLessonPage clamps it. Last computes
        // LessonPageCount - 1 when it runs.
        FirstLessonPageCommand = new RelayCommand(_ => GoToLessonPage(0), _ => CanGoPreviousLessonPage);
        PreviousLessonPageCommand = new RelayCommand(_ => GoToLessonPage(_lessonPage - 1), _ => CanGoPreviousLessonPage);
        NextLessonPageCommand = new RelayCommand(_ => GoToLessonPage(_lessonPage + 1), _ => CanGoNextLessonPage);
        LastLessonPageCommand = new RelayCommand(_ => GoToLessonPage(LessonPageCount - 1), _ => CanGoNextLessonPage);
        SelectAllCommand = new RelayCommand(_ => SetAllTimetables(true), _ => CanRun);
        SelectNoneCommand = new RelayCommand(_ => SetAllTimetables(false), _ => CanRun);
        // Each cleared cell fires its own callback, so AvoidSummary is raised once per cell that
        // was changed.
        ClearAvoidCommand = new RelayCommand(_ =>
        {
            foreach (var cell in AvoidCells)
                cell.IsAvoided = false;
        }, _ => CanRun);
        // The window that owns this view model listens for RequestClose and closes itself.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(this, EventArgs.Empty));
        // The help service is looked up in the application's service provider at click time. If
        // none is registered, nothing opens.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.timetable-generate"));
    }

    public event EventHandler? RequestClose;

    public int Step
    {
        get => _step;
        set
        {
            // For example, Step++ at StepResult asks for 6, which clamps to 5. SetFieldChanged
            // then reports no change and nothing is raised.
            int next = Math.Clamp(value, StepScope, StepResult);
            if (!SetFieldChanged(ref _step, next)) return;
            RaiseStepVisibility();
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(StepTitle));
            // Every command's CanExecute depends on Step, so WPF is told to ask them all again.
            CommandManager.InvalidateRequerySuggested();

            // The lessons step is only reached after the classes step, where the checkboxes
            // live. Rebuilding on entry covers every route in, including Back.
            if (next == StepLessons)
            {
                EnsureLessonFilter();
                // Started without being awaited. The check catches its own errors and reports them
                // through StatusMessage, and it is skipped while a run is busy.
                if (!IsBusy) _ = CheckFeasibilityAsync();
            }
        }
    }

    /// <summary>
    /// The Is*Step flags also require IsReady, so no step panel shows while loading. The On* flags
    /// below ignore loading and only track the current step.
    /// </summary>
    public bool IsScopeStep => IsReady && Step == StepScope;
    public bool IsLessonsStep => IsReady && Step == StepLessons;
    public bool IsEffortStep => IsReady && Step == StepEffort;
    public bool IsGoalsStep => IsReady && Step == StepGoals;
    public bool IsAvoidStep => IsReady && Step == StepAvoid;
    public bool IsResultStep => IsReady && Step == StepResult;

    public bool OnScope => Step == StepScope;
    public bool OnLessons => Step == StepLessons;
    public bool OnEffort => Step == StepEffort;
    public bool OnGoals => Step == StepGoals;
    public bool OnAvoid => Step == StepAvoid;
    public bool OnResult => Step == StepResult;

    /// "Look at the result" (<c>StepResult</c>, one past Avoid) is reachable
    /// only once a run produced a result.
    private bool CanReach(int step) => step != StepResult || Plan.Count > 0 || Unplaced.Count > 0;

    /// <summary>
    /// Raises all twelve step flags. It is called from both Step and IsLoading because the flags
    /// depend on both.
    /// </summary>
    private void RaiseStepVisibility()
    {
        OnPropertyChanged(nameof(IsScopeStep)); OnPropertyChanged(nameof(IsLessonsStep));
        OnPropertyChanged(nameof(IsEffortStep)); OnPropertyChanged(nameof(IsGoalsStep));
        OnPropertyChanged(nameof(IsAvoidStep)); OnPropertyChanged(nameof(IsResultStep));
        OnPropertyChanged(nameof(OnScope)); OnPropertyChanged(nameof(OnLessons));
        OnPropertyChanged(nameof(OnEffort)); OnPropertyChanged(nameof(OnGoals));
        OnPropertyChanged(nameof(OnAvoid)); OnPropertyChanged(nameof(OnResult));
    }

    /// <summary>
    /// The default arm covers StepResult, because Step can never hold a value outside the defined
    /// range.
    /// </summary>
    public string StepTitle => Step switch
    {
        StepScope => "Which classes should this run build?",
        StepLessons => "Check the lessons and how many periods each needs",
        StepEffort => "How hard should it try?",
        StepGoals => "What matters most when these pull against each other?",
        StepAvoid => "Are there periods you would rather it left empty?",
        _ => "The timetable it built",
    };

    /// <summary>
    /// Next is allowed from every step before Avoid. On Scope it also needs a ticked class. For
    /// example, at Step 4 the result is false.
    /// </summary>
    public bool CanGoNext => Step < StepAvoid && (Step != StepScope || SelectedTimetableCount > 0);

    /// <summary>
    /// Counted again on every read, so the views re-read it whenever a checkbox raises it.
    /// </summary>
    public int SelectedTimetableCount => Timetables.Count(t => t.IsSelected);

    /// <summary>
    /// Every ScopeSummary message reads the live counts, so it is raised together with
    /// SelectedTimetableCount.
    /// </summary>
    public string ScopeSummary => SelectedTimetableCount switch
    {
        0 => $"Nothing selected. Choose the classes to build, or press Select all for all {Timetables.Count}.",
        1 => "1 class will be built.",
        _ => $"{SelectedTimetableCount} classes will be built together, so the solver can "
             + "trade a period in one against a period in another.",
    };

    /// <summary>Shown on step 2 so a hopeless run is stopped before it runs.</summary>
    public ObservableCollection<string> FeasibilityIssues { get; } = new();

    /// <summary>
    /// Raised by CheckFeasibilityAsync, because the collection's own change events do not notify
    /// this property.
    /// </summary>
    public bool HasFeasibilityIssues => FeasibilityIssues.Count > 0;

    public ObservableCollection<LessonRowVm> LessonRows { get; } = new();

    /// <summary>
    /// For example, 51 rows give Ceiling(2.04) = 3 pages. Zero rows still give 1, so the pager
    /// reads "Page 1 of 1".
    /// </summary>
    public int LessonPageCount => Math.Max(1, (int)Math.Ceiling(LessonRows.Count / (double)LessonPageSize));

    /// <summary>
    /// The pager is only needed once the rows no longer fit on a single page.
    /// </summary>
    public bool HasLessonPages => LessonRows.Count > LessonPageSize;

    public bool CanGoPreviousLessonPage => _lessonPage > 0;
    public bool CanGoNextLessonPage => _lessonPage < LessonPageCount - 1;

    /// <summary>
    /// The format string comes from the application resources, with an English fallback. The page
    /// is shown one-based.
    /// </summary>
    public string LessonPageSummary => string.Format(
        Localize("Common_PageOf", "Page {0} of {1}"),
        _lessonPage + 1, LessonPageCount);

    public string LessonRangeSummary
    {
        get
        {
            if (LessonRows.Count == 0) return string.Empty;
            // For example, on page index 2 with 60 rows, first is 2·25+1 = 51 and last is Min(60,
            // 75) = 60.
            int first = _lessonPage * LessonPageSize + 1;
            int last = Math.Min(LessonRows.Count, first + LessonPageSize - 1);
            return $"Showing {first} to {last} of {LessonRows.Count}";
        }
    }

    public string LessonSummary
    {
        get
        {
            // The totals add up HoursPerWeek over the filtered rows only. With no rows, the
            // message explains whether the cause is the scope or missing data.
            if (LessonRows.Count > 0)
                return $"{LessonRows.Count} lessons, {LessonRows.Sum(r => r.HoursPerWeek)} periods a week in total.";
            return SelectedTimetableCount > 0
                ? "No lessons found for the selected classes. Check that their teaching groups and subject registrations exist."
                : "No classes are selected. Go back to Classes and choose what this run should build.";
        }
    }

    /// <summary>
    /// Clamps the page, copies that slice into PagedLessons and raises every pager-derived
    /// property. This lets filtering and paging share one refresh path.
    /// </summary>
    private void RebuildLessonPage()
    {
        // LessonPageCount is at least 1, so the upper bound is never negative. A page past the end
        // falls back to the last page.
        _lessonPage = Math.Clamp(_lessonPage, 0, LessonPageCount - 1);
        PagedLessons.Clear();
        foreach (var row in LessonRows.Skip(_lessonPage * LessonPageSize).Take(LessonPageSize))
            PagedLessons.Add(row);

        OnPropertyChanged(nameof(LessonPageCount));
        OnPropertyChanged(nameof(HasLessonPages));
        OnPropertyChanged(nameof(CanGoPreviousLessonPage));
        OnPropertyChanged(nameof(CanGoNextLessonPage));
        OnPropertyChanged(nameof(LessonPageSummary));
        OnPropertyChanged(nameof(LessonRangeSummary));
        OnPropertyChanged(nameof(LessonSummary));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Accepts any index. RebuildLessonPage brings it back into range.
    /// </summary>
    private void GoToLessonPage(int page)
    {
        _lessonPage = page;
        RebuildLessonPage();
    }

    /// <summary>
    /// Looks the key up in the application resources. The fallback is used when there is no
    /// application or the resource is not a string.
    /// </summary>
    private static string Localize(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>
    /// The three radio flags and the explanation all derive from Effort, so they are raised only
    /// when it really changes.
    /// </summary>
    public GenerationEffort Effort
    {
        get => _effort;
        set
        {
            if (!SetFieldChanged(ref _effort, value)) return;
            OnPropertyChanged(nameof(IsQuick));
            OnPropertyChanged(nameof(IsBalanced));
            OnPropertyChanged(nameof(IsThorough));
            OnPropertyChanged(nameof(EffortExplanation));
        }
    }

    /// <summary>
    /// Radio button adapter. Setting it to false is ignored, because unchecking one radio comes
    /// together with checking another, which sets Effort.
    /// </summary>
    public bool IsQuick
    {
        get => Effort == GenerationEffort.Quick;
        set { if (value) Effort = GenerationEffort.Quick; }
    }

    public bool IsBalanced
    {
        get => Effort == GenerationEffort.Balanced;
        set { if (value) Effort = GenerationEffort.Balanced; }
    }

    public bool IsThorough
    {
        get => Effort == GenerationEffort.Thorough;
        set { if (value) Effort = GenerationEffort.Thorough; }
    }

    /// <summary>
    /// The Thorough text includes ThoroughSeconds, so ThoroughSeconds raises this property as well.
    /// </summary>
    public string EffortExplanation => Effort switch
    {
        GenerationEffort.Quick => "A few seconds. Builds a working timetable and stops, without polishing it.",
        GenerationEffort.Thorough => "Up to " + ThoroughSeconds + " seconds. Keeps improving until the time runs out or it "
                                     + "can find nothing better. You can stop it at any point and keep what it has.",
        _ => "About half a minute. Builds the timetable, then spends the rest of the time tidying it. The right choice for almost every run.",
    };

    /// <summary>How long Thorough runs for, in seconds.</summary>
    public int ThoroughSeconds
    {
        get => _thoroughSeconds;
        set
        {
            // Clamped to 5..900 seconds. The explanation is raised even when the clamped value is
            // unchanged.
            SetField(ref _thoroughSeconds, Math.Clamp(value, 5, 900));
            OnPropertyChanged(nameof(EffortExplanation));
        }
    }

    public int TeacherGapPriority
    {
        get => _teacherGapPriority;
        // Each priority is clamped to the slider range 0..10, and GoalsSummary is recomputed after
        // every set.
        set { SetField(ref _teacherGapPriority, Math.Clamp(value, 0, 10)); OnPropertyChanged(nameof(GoalsSummary)); }
    }

    public int ClassBalancePriority
    {
        get => _classBalancePriority;
        set { SetField(ref _classBalancePriority, Math.Clamp(value, 0, 10)); OnPropertyChanged(nameof(GoalsSummary)); }
    }

    public int BlockPriority
    {
        get => _blockPriority;
        set { SetField(ref _blockPriority, Math.Clamp(value, 0, 10)); OnPropertyChanged(nameof(GoalsSummary)); }
    }

    /// <summary>A plain-language read-back, so a slider tells the user its effect and not just its number.</summary>
    public string GoalsSummary
    {
        get
        {
            // Picks the highest priority. OrderByDescending is stable, so ties go to the goal
            // listed first. With all three at 5, it favours packing teachers' days tightly.
            var extremes = new[]
            {
                ("packing teachers' days tightly", TeacherGapPriority),
                ("keeping each class's days even", ClassBalancePriority),
                ("keeping each subject's periods together", BlockPriority)
            }.OrderByDescending(x => x.Item2).First();

            // The top value is 0 only when all three priorities are 0.
            return extremes.Item2 == 0
                ? "Nothing is being favoured, so the solver will only avoid clashes."
                : "When these conflict, it will favour " + extremes.Item1 + ".";
        }
    }

    /// <summary>
    /// Starts from the library's Balanced weights and scales only three of them, leaving every
    /// other weight at its baseline. A priority of 0 turns a goal off, 5 keeps the baseline and 10
    /// doubles it.
    /// </summary>
    private Library.Services.Timetable.Scheduling.ScheduleQuality.Weights BuildWeights()
    {
        // For example, a baseline weight of 4 at priority 8 becomes 4 × 1.6 = 6.4.
        double Scale(double weight, int priority) => weight * (priority / 5d);
        var baseline = Library.Services.Timetable.Scheduling.ScheduleQuality.Weights.Balanced;
        return baseline with
        {
            TeacherGap = Scale(baseline.TeacherGap, TeacherGapPriority),
            ClassDayImbalance = Scale(baseline.ClassDayImbalance, ClassBalancePriority),
            SameSubjectRepeatDay = Scale(baseline.SameSubjectRepeatDay, BlockPriority),
        };
    }

    public string AvoidSummary
    {
        get
        {
            // Counted on every read. Each cell's callback raises this property when it is toggled.
            int count = AvoidCells.Count(c => c.IsAvoided);
            return count == 0
                ? "Nothing marked. The generator will use every period the school runs."
                : $"{count} period(s) marked. The generator will avoid them, and will still "
                  + "use one rather than leave a lesson unplaced.";
        }
    }

    /// <summary>Which class is shown in the preview.</summary>
    public TimetableChoiceVm? PreviewOf
    {
        get => _previewOf;
        // Rebuilds the preview even when the same class is set again, so re-assigning the value
        // forces a redraw.
        set { SetField(ref _previewOf, value); RebuildPreview(); }
    }

    /// <summary>One line naming the largest compromise left in the last result.</summary>
    public string QualitySummary
    {
        get => _qualitySummary;
        private set => SetField(ref _qualitySummary, value);
    }

    /// <summary>Whether the school's data is still being read.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            SetField(ref _isLoading, value);
            // IsReady and every Is*Step flag depend on IsLoading, so all of them are raised with
            // it.
            OnPropertyChanged(nameof(IsReady));
            RaiseStepVisibility();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsReady => !IsLoading;

    public bool IsBusy
    {
        get => _isBusy;
        // CanRun and CancelRunCommand both depend on IsBusy, so the commands are re-queried.
        set { SetField(ref _isBusy, value); CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Shared guard for every command that reads or changes the wizard's inputs.
    /// </summary>
    private bool CanRun => !IsBusy && !IsLoading;

    public string LoadingMessage
    {
        get => _loadingMessage;
        private set => SetField(ref _loadingMessage, value);
    }

    public string RunHeadline
    {
        get => _runHeadline;
        private set => SetField(ref _runHeadline, value);
    }

    public string RunDetail
    {
        get => _runDetail;
        private set => SetField(ref _runDetail, value);
    }

    public int RunPercent
    {
        get => _runPercent;
        private set { SetField(ref _runPercent, value); OnPropertyChanged(nameof(RunPercentText)); }
    }

    public string RunPercentText => $"{_runPercent}%";

    public bool RunIsIndeterminate
    {
        get => _runIsIndeterminate;
        private set => SetField(ref _runIsIndeterminate, value);
    }

    /// <summary>
    /// Called through the Progress&lt;T&gt; that SolveAsync creates on the UI thread.
    /// Progress&lt;T&gt; posts each report to the context it captured, so these bound properties
    /// are set on the UI thread.
    /// </summary>
    private void OnRunProgress(GenerationProgress p)
    {
        RunHeadline = p.Phase switch
        {
            GenerationPhase.Preparing => "Reading the school…",
            GenerationPhase.Placing => "Building the timetable…",
            GenerationPhase.Improving => "Improving the timetable…",
            _ => "Finishing…",
        };
        // The counts are shown only while building with a known total. For example, Done 12 and
        // Total 40 append "  ·  12 of 40" to the message.
        RunDetail = p.Phase == GenerationPhase.Placing && p.Total > 0
            ? $"{p.Message}  ·  {p.Done} of {p.Total}"
            : p.Message;
        // The bar is indeterminate only while preparing, when there is no fraction yet to show.
        RunIsIndeterminate = p.Phase == GenerationPhase.Preparing;
        RunPercent = p.Percent;
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand GoToStepCommand { get; }
    public ICommand SolveCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CancelRunCommand { get; }
    public ICommand FirstLessonPageCommand { get; }
    public ICommand PreviousLessonPageCommand { get; }
    public ICommand NextLessonPageCommand { get; }
    public ICommand LastLessonPageCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SelectNoneCommand { get; }
    public ICommand ClearAvoidCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenHelpCommand { get; }

    /// <summary>
    /// Every load error ends up in StatusMessage. IsLoading is cleared in finally, so the wizard is
    /// never stuck blocked after a failure.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        LoadingMessage = "Reading the school's timetables…";
        try { await LoadEverythingAsync(); }
        catch (Exception ex) { StatusMessage = "Could not open the generator: " + ex.Message; }
        finally { IsLoading = false; }
    }

    private async Task LoadEverythingAsync()
    {
        // Both ids are read once, so the whole load uses the same school and year.
        long schoolId = _schoolContext.CurrentSchoolId;
        long yearId = _schoolContext.CurrentAcademicYearId;

        // Both lists are cleared before filling, so a repeated load does not duplicate entries.
        Timetables.Clear();
        PreviewChoices.Clear();
        // Locked timetables are left out, and the rest are sorted by name with the current
        // culture, ignoring case.
        foreach (var t in (await _timetables.ListAsync(schoolId, yearId))
                 .Where(t => !t.IsLocked)
                 .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var vm = new TimetableChoiceVm(t.Id, t.Name, t.ClassId);
            // Ticking a box only refreshes the counts and marks the lesson grid stale. The rebuild
            // waits until the lesson step is entered or a request is built.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(TimetableChoiceVm.IsSelected)) return;
                OnPropertyChanged(nameof(SelectedTimetableCount));
                OnPropertyChanged(nameof(ScopeSummary));
                OnPropertyChanged(nameof(CanGoNext));
                _lessonFilterStale = true;
                CommandManager.InvalidateRequerySuggested();
            };
            Timetables.Add(vm);
        }

        LoadingMessage = "Reading the school's periods…";
        await BuildAvoidGridAsync(schoolId);

        LoadingMessage = "Working out what each class is taught…";
        // Must run after Timetables is filled, because lessons are built for each loaded timetable
        // and each one's LessonCount is set.
        await ReloadLessonsAsync();

        // With nothing to edit, the user is told where to create timetables. Otherwise the status
        // repeats the scope summary.
        StatusMessage = Timetables.Count == 0
            ? "No editable timetables found. Create them on the timetable page first."
            : ScopeSummary;
        OnPropertyChanged(nameof(SelectedTimetableCount));
        OnPropertyChanged(nameof(ScopeSummary));
    }

    /// <summary>
    /// Builds the avoid grid from the school's workdays and its non-break periods in slot order.
    /// The headers added here also label the preview rows and columns.
    /// </summary>
    private async Task BuildAvoidGridAsync(long schoolId)
    {
        using var busy = Busy.Begin();
        AvoidCells.Clear();
        AvoidDayHeaders.Clear();
        AvoidPeriodHeaders.Clear();
        var settings = await _scheduleSettings.GetOrCreateAsync(schoolId);
        // The workdays come from the settings' mask, and they decide both the columns and the day
        // numbers stored in each cell.
        var workdays = DayNames.ExpandWorkdays(settings.WorkdaysMask);
        var slots = (await _slots.GetAllAsync(schoolId))
                    .Where(s => !s.IsBreak)
                    .OrderBy(s => s.SlotOrder)
                    .ToList();

        foreach (int day in workdays)
            AvoidDayHeaders.Add(DayNames.For(day, _localization));

        foreach (var slot in slots)
            AvoidPeriodHeaders.Add(slot.Name);

        // Periods form the outer loop and days the inner loop, so the cells fill row by row. With
        // 5 days and 6 periods there are 30 cells, and each one raises AvoidSummary when toggled.
        foreach (var slot in slots)
            foreach (int day in workdays)
                AvoidCells.Add(new AvoidCellVm(
                    day, slot.Id, DayNames.For(day, _localization), slot.Name,
                    () => OnPropertyChanged(nameof(AvoidSummary))));

        OnPropertyChanged(nameof(AvoidSummary));
    }

    /// <summary>
    /// Builds a lesson row for every loaded timetable from its class's teaching groups and subject
    /// registrations. The rows are sorted, counted per class and then filtered to the current
    /// selection.
    /// </summary>
    private async Task ReloadLessonsAsync()
    {
        _allLessons.Clear();
        long schoolId = _schoolContext.CurrentSchoolId;
        long yearId = _schoolContext.CurrentAcademicYearId;

        // Inactive groups are skipped, so they contribute no lessons.
        var groups = (await _groups.GetAllAsync(schoolId, yearId)).Where(g => g.IsActive)
                                .OrderBy(g => g.Name).ToList();
        var members = (await _groups.GetAllMembersAsync(schoolId)).ToList();

        // "Maths 2C1" says Maths to whoever wrote it down, but the registration
        // says it is Mathématiques Algèbre. Writing "Maths 2C1" onto the grid
        // tells the user the run placed a lesson for something they never saw.
        // The registration is the truth, so the group's name only names the
        // group, never the subject typed at the top of it.
        var allRegs = (await _subjectReg.GetAllDetailAsync(schoolId)).ToList();
        // Lets a group without its own subject expand into one row per subject registered on the
        // class.
        var regsByClass = allRegs.GroupBy(r => r.ClassId)
                                          .ToDictionary(g => g.Key, g => g.ToList());

        // Each group's classes, without duplicates. A group only counts for a timetable when its
        // class appears here.
        var classesByGroup = members
            .GroupBy(m => m.TeachingGroupId)
            .ToDictionary(g => g.Key, g => g.Select(m => m.ClassId).Distinct().ToList());

        // Each group's teacher names, with the main teacher first and then by sort order and id. A
        // blank name becomes "(unknown teacher)".
        var teachersByGroup = (await _groups.GetAllTeachersAsync(schoolId))
            .GroupBy(t => t.TeachingGroupId)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<string>)g.OrderByDescending(t => t.IsMainTeacher)
                                   .ThenBy(t => t.SortOrder).ThenBy(t => t.Id)
                                   .Select(t => string.IsNullOrWhiteSpace(t.TeacherName)
                                       ? "(unknown teacher)" : t.TeacherName)
                                   .ToList());

        foreach (var timetable in Timetables)
        {
            // A timetable that is not tied to a class cannot be matched to groups, so it gets no
            // lessons.
            if (timetable.ClassId is not { } classId) continue;

            // A group shared by several classes produces rows under each of their timetables.
            foreach (var group in groups.Where(g => classesByGroup.TryGetValue(g.Id, out var cs) && cs.Contains(classId)).ToList())
            {
                var teachers = teachersByGroup.GetValueOrDefault(group.Id) ?? Array.Empty<string>();
                var groupClassIds = classesByGroup[group.Id];

                // A group that names a registered subject is teaching that
                // subject, whatever its free-text name happens to say.
                if (group.SubjectId is { } subjId && subjId > 0)
                {
                    // Takes the first registration from any class in the group with the same
                    // subject. Periods use WeeklyLoad when it is set, otherwise the coefficient
                    // with a minimum of 1. For example, a coefficient of 0 or no registration
                    // gives 1.
                    var reg = allRegs.FirstOrDefault(r => groupClassIds.Contains(r.ClassId) && r.SubjectId == subjId);
                    _allLessons.Add(NewRow(timetable, group, subjId,
                        reg?.SubjectTitle ?? group.Name,
                        group.WeeklyLoad ?? Math.Max(1, reg?.Coefficient ?? 1), teachers));
                }
                else
                {
                    // No subject registered against the group itself: one row per
                    // subject registered on the class, so several lessons
                    // are clearly several rows rather than one merged-looking blur.
                    foreach (var reg in regsByClass.GetValueOrDefault(classId) ?? new List<SubjectRegistrationDetailDto>())
                        _allLessons.Add(NewRow(timetable, group, reg.SubjectId, reg.SubjectTitle,
                            Math.Max(1, reg.Coefficient), teachers));
                }
            }
        }

        // Sorted by timetable name, then by subject name, so one class's lessons sit together in
        // the grid.
        _allLessons.Sort((a, b) =>
        {
            int byTimetable = string.Compare(a.TimetableName, b.TimetableName, StringComparison.CurrentCultureIgnoreCase);
            return byTimetable != 0 ? byTimetable : string.Compare(a.SubjectName, b.SubjectName, StringComparison.CurrentCultureIgnoreCase);
        });

        // How many lessons each class has, whatever is currently selected.
        var lessonCounts = _allLessons.GroupBy(r => r.TimetableId)
                                      .ToDictionary(g => g.Key, g => g.Count());
        // Classes with no lessons get 0 from GetValueOrDefault.
        foreach (var timetable in Timetables)
            timetable.LessonCount = lessonCounts.GetValueOrDefault(timetable.Id);

        // Filters the freshly built rows against the current ticks and clears the stale flag.
        ApplyLessonFilter();
    }

    /// <summary>
    /// Bring the lesson grid in line with the current scope. Rebuilt lazily, only
    /// when a class was ticked or unticked since the last rebuild.
    /// </summary>
    private void EnsureLessonFilter()
    {
        if (_lessonFilterStale) ApplyLessonFilter();
    }

    /// <summary>
    /// Rebuilds LessonRows from the ticked classes and returns to the first page, because the old
    /// page index may no longer match the new rows.
    /// </summary>
    private void ApplyLessonFilter()
    {
        _lessonFilterStale = false;
        var selected = Timetables.Where(t => t.IsSelected).Select(t => t.Id).ToHashSet();
        LessonRows.Clear();
        foreach (var row in _allLessons.Where(r => selected.Contains(r.TimetableId)))
            LessonRows.Add(row);
        _lessonPage = 0;
        RebuildLessonPage();
    }

    /// <summary>
    /// Copies the group's block pattern and teacher names onto the row, and they are later passed
    /// on to the request.
    /// </summary>
    private LessonRowVm NewRow(TimetableChoiceVm timetable, TeachingGroup group, long subjectId,
                               string subjectName, int hours, IReadOnlyList<string> teachers)
        => new()
        {
            TimetableId = timetable.Id, TimetableName = timetable.Name,
            TeachingGroupId = group.Id, GroupName = group.Name,
            SubjectId = subjectId, SubjectName = subjectName,
            HoursPerWeek = hours, BlockPattern = group.BlockPattern, TeacherNames = teachers,
        };

    /// <summary>
    /// The request is always built from a grid that matches the current ticks.
    /// </summary>
    private GenerationRequest BuildRequest()
    {
        // The run reads the grid, not the checkboxes on it, and the grid is
        // filtered lazily. Catching up here means nothing can ever run against
        // a grid that is out of date, rather than relying on every path that
        // leaves the classes page having remembered to rebuild it.
        EnsureLessonFilter();
        return BuildRequestCore();
    }

    /// <summary>
    /// Rows with zero weekly periods are dropped, and TeacherId is left null. Thorough gets
    /// ThoroughSeconds and every other effort gets 30 seconds. Avoided cells become a set of (day,
    /// slot id) pairs.
    /// </summary>
    private GenerationRequest BuildRequestCore() => new()
    {
        TimetableIds = Timetables.Where(t => t.IsSelected).Select(t => t.Id).ToList(),
        Lessons = LessonRows.Where(r => r.HoursPerWeek > 0
                                        && Timetables.Any(t => t.IsSelected && t.Id == r.TimetableId))
            .Select(r => new LessonRequirement
            {
                TimetableId = r.TimetableId, TeachingGroupId = r.TeachingGroupId,
                SubjectId = r.SubjectId, SubjectName = r.SubjectName, GroupName = r.GroupName,
                HoursPerWeek = r.HoursPerWeek, BlockPattern = r.BlockPattern,
                TeacherId = null,
            })
            .ToList(),
        Effort = Effort,
        TimeBudget = Effort == GenerationEffort.Thorough ? TimeSpan.FromSeconds(ThoroughSeconds) : TimeSpan.FromSeconds(30),
        Weights = BuildWeights(),
        DiscouragedPeriods = AvoidCells.Where(c => c.IsAvoided)
            .Select(c => (c.Day, c.SlotId)).ToHashSet(),
    };

    /// <summary>
    /// Ask the solver what demand and capacity say before it burns a minute proving them.
    /// </summary>
    public async Task CheckFeasibilityAsync()
    {
        // Kept so that a failure can be appended to the message the user was already reading.
        string previous = StatusMessage;
        StatusMessage = "Checking there is room for everything…";
        FeasibilityIssues.Clear();
        OnPropertyChanged(nameof(HasFeasibilityIssues));

        try
        {
            // BuildRequest catches the grid up first, so the check always covers the ticked
            // classes.
            var report = await _generator.CheckFeasibilityAsync(_schoolContext.CurrentSchoolId, BuildRequest());
            foreach (var issue in report.Issues)
                FeasibilityIssues.Add($"{issue.Subject} {issue.Detail}.");

            // When the run is feasible, the status shows the lesson totals. Otherwise it counts
            // the blocking issues listed in the panel.
            StatusMessage = report.IsFeasible
                ? LessonSummary
                : $"{report.Issues.Count} thing(s) will stop this run. See the panel below.";
        }
        catch (Exception ex)
        {
            // A failed check does not block the wizard. It only adds a note to the previous
            // status.
            StatusMessage = previous + " (could not check capacity: " + ex.Message + ")";
        }
        finally
        {
            OnPropertyChanged(nameof(HasFeasibilityIssues));
        }
    }

    /// <summary>
    /// Clears the old results, switches to the result step and runs the generator with progress and
    /// cancellation. On success it fills the plan, the unplaced list, the diagnostics, the scores
    /// and the preview. A cancelled run leaves every list empty.
    /// </summary>
    private async Task SolveAsync()
    {
        IsBusy = true;
        // Results are cleared before the run, so a cancelled or failed run leaves nothing for
        // ApplyCommand to write.
        Plan.Clear();
        Unplaced.Clear();
        Diagnostics.Clear();
        ScoreLines.Clear();
        // Read by CancelRunCommand. It is disposed and set back to null in finally.
        _running = new CancellationTokenSource();
        RunHeadline = "Reading the school…";
        RunDetail = string.Empty;
        RunPercent = 0;
        RunIsIndeterminate = true;

        try
        {
            // Moves to the result page before awaiting, so the progress display is visible for the
            // whole run.
            Step = StepResult;
            StatusMessage = "Building the timetable…";
            // Created here on the UI thread so that OnRunProgress is marshalled back to it.
            var progress = new Progress<GenerationProgress>(OnRunProgress);
            var result = await _generator.SolveAsync(_schoolContext.CurrentSchoolId, BuildRequest(), progress, _running.Token);

            foreach (var p in result.Plan)
                Plan.Add(new PlannedEntryRowVm(p, _localization));

            // Unplaced rows and diagnostics are sorted by their text with the current culture,
            // ignoring case.
            foreach (var r in result.Unplaced.Select(u => new UnplacedRowVm(u))
                                             .OrderBy(u => u.Display, StringComparer.CurrentCultureIgnoreCase))
                Unplaced.Add(r);

            foreach (var d in result.Diagnostics
                                     .OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase))
                Diagnostics.Add(d);

            // Must run after Plan is filled, because BuildPreviewChoices only offers classes that
            // have placements.
            ShowQuality(result);
            BuildPreviewChoices();
            StatusMessage = result.Success
                ? $"Built {Plan.Count} lessons in {result.Elapsed.TotalSeconds:F1}s, "
                  + $"improved {result.Improvements} time(s). Review it below, then Apply."
                : $"{Plan.Count} lessons placed, {Unplaced.Count} could not be. " +
                  $"See what stopped them below.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Stopped. Nothing has been written.";
        }
        finally
        {
            // Cleared before IsBusy drops, so CancelRunCommand never sees a disposed source.
            _running?.Dispose();
            _running = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Turns the result's quality breakdown into six labelled score lines and names the largest
    /// cost in QualitySummary.
    /// </summary>
    private void ShowQuality(ZalsaRen.Library.Services.Timetable.GenerationResult result)
    {
        var q = result.Quality;
        ScoreLines.Add(new ScoreLineVm("Teachers left waiting between lessons", q.TeacherGaps));
        ScoreLines.Add(new ScoreLineVm("Classes with uneven days", q.ClassImbalance));
        ScoreLines.Add(new ScoreLineVm("Lessons at periods a teacher is unavailable", q.TeacherUnavailable));
        ScoreLines.Add(new ScoreLineVm("Lessons at periods you asked to keep clear", q.DiscouragedPeriods));
        ScoreLines.Add(new ScoreLineVm("Subjects split across a day", q.SameSubjectRepeatDays));
        ScoreLines.Add(new ScoreLineVm("Teachers with long unbroken runs", q.TeacherLongRuns));

        // OrderByDescending is stable, so equal costs resolve to the line added first, which is
        // teacher gaps.
        var worst = ScoreLines.OrderByDescending(l => l.Cost).First();
        // A total of 0.01 or less counts as zero, so every goal is reported as met.
        QualitySummary = q.Total <= 0.01
            ? "Nothing left to improve. Every goal is satisfied."
            : "The largest remaining compromise is: " + worst.Label.ToLowerInvariant() + ".";
    }

    /// <summary>
    /// Offers only the ticked classes that received at least one placement.
    /// </summary>
    private void BuildPreviewChoices()
    {
        PreviewChoices.Clear();
        foreach (var t in Timetables.Where(t => t.IsSelected && Plan.Any(p => p.Model.TimetableId == t.Id)))
            PreviewChoices.Add(t);
        // Setting PreviewOf draws the first class. If no class has placements, it becomes null and
        // the preview is emptied.
        PreviewOf = PreviewChoices.FirstOrDefault();
    }

    /// <summary>
    /// Draws one row per period header and one cell per day for the chosen class, leaving empty
    /// periods blank.
    /// </summary>
    private void RebuildPreview()
    {
        PreviewRows.Clear();
        if (PreviewOf is null) return;

        // Only the chosen class's placements are searched while the cells are filled.
        var entries = Plan.Where(p => p.Model.TimetableId == PreviewOf.Id).ToList();
        // The day columns come from the avoid grid, sorted by day number.
        var days = AvoidCells.Select(c => c.Day).Distinct().OrderBy(d => d).ToList();

        foreach (string periodName in AvoidPeriodHeaders)
        {
            var row = new WeekRowVm(periodName);
            foreach (int day in days)
            {
                // Placements are matched by period name, not by slot id. If two share a cell, the
                // first one is shown.
                var entry = entries.FirstOrDefault(p => p.Model.DayOfWeek == day && p.Model.TimeSlotName == periodName);
                row.Cells.Add(new WeekCellVm(entry?.Model.SubjectName ?? string.Empty, entry?.Model.Color));
            }
            PreviewRows.Add(row);
        }

        // Raised so that the view re-reads the column headers together with the new rows.
        OnPropertyChanged(nameof(PreviewDayHeaders));
    }

    /// <summary>
    /// A fresh copy of the avoid grid's day headers on every read.
    /// </summary>
    public IReadOnlyList<string> PreviewDayHeaders => AvoidDayHeaders.ToList();

    /// <summary>
    /// Writes the current plan for the ticked classes and lists every placement the save refused in
    /// Diagnostics.
    /// </summary>
    private async Task ApplyAsync()
    {
        IsBusy = true;
        try
        {
            // Reads the ticks at apply time, not at solve time.
            var selected = Timetables.Where(t => t.IsSelected).Select(t => t.Id).ToList();
            var result = await _generator.ApplyAsync(
                _schoolContext.CurrentSchoolId, selected, Plan.Select(r => r.Model).ToList());

            // A placement that clashes with something the generator was not told about is a
            // conflict the user must see, not a problem to paper over by writing a half-full
            // timetable. Saying which one and why is what makes it fixable.
            Diagnostics.Clear();
            // Each refused placement is listed with its period and reasons. When no reason is
            // given, a generic line is used.
            foreach (var r in result.Rejected)
            {
                var p = r.Placement;
                // The group name is used alone when the placement has no subject name.
                string what = string.IsNullOrWhiteSpace(p.SubjectName) ? p.GroupName : $"{p.GroupName} / {p.SubjectName}";
                string why = r.Reasons.Count > 0 ? string.Join(" ", r.Reasons) : "Rejected by the conflict engine.";
                Diagnostics.Add($"Not applied — {what} at {p.TimeSlotName}: {why}");
            }

            StatusMessage = result.RejectedCount == 0
                ? $"Applied. {result.Saved} lessons written, {result.Cleared} from the last run replaced. "
                  + "Hand-placed lessons were left alone."
                : $"Applied {result.Saved} of {Plan.Count}. {result.RejectedCount} were refused, listed below.";

            // The plan is cleared only on a full success, which disables ApplyCommand. After a
            // refusal it is kept, so the result stays visible.
            if (result.RejectedCount == 0)
                Plan.Clear();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each change raises the choice's IsSelected handler, which marks the lesson grid stale and
    /// refreshes the counts.
    /// </summary>
    private void SetAllTimetables(bool selected)
    {
        foreach (var t in Timetables)
            t.IsSelected = selected;
    }
}
