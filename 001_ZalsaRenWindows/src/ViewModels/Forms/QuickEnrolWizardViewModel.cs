/*
 * Finds classes with missing mark slots, lets staff choose classes and then exams, previews how
 * many slots the service would fill, and then runs the fill with progress and a stop option.
 * InitializeAsync must run first: it loads the teaching scope and the scan that every later step
 * uses. Next and Back move an integer Step between four stages, and each move re-raises the Can*
 * flags that the buttons bind to. The classes, exams, preview and result collections are rebuilt
 * from the service at each forward step. The outcome is reported through EnrolmentsWritten and
 * CloseRequested so the host can refresh.
 */
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
///     Fills missing mark slots for the chosen classes and exams.  Four steps: the school's gaps,
///     the exams, a preview, then the write itself.
/// </summary>
public sealed class QuickEnrolWizardViewModel : ViewModelBase
{
    /// <summary>
    /// The quick-enrolment service does the scanning, previewing and writing; each call is wrapped
    /// in Task.Run so the UI thread stays free.
    /// </summary>
    private readonly IQuickEnrolmentService _quick;
    private readonly ITeachingScopeService _scopes;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService? _session;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Created anew for each run and cancelled by StopCommand; the previous source is disposed when
    /// the next run starts.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Fetched once in InitializeAsync and passed unchanged to the scan, the preview and the run,
    /// so all three see the same teaching scope.
    /// </summary>
    private TeachingScope _scope = TeachingScope.Nothing;
    private QuickEnrolScan _scan = QuickEnrolScan.Nothing;

    /// <summary>
    /// Step values run in this order; the Step setter clamps anything outside
    /// StepClasses..StepDone, so 5 becomes StepDone and -1 becomes StepClasses.
    /// </summary>
    public const int StepClasses = 0;
    public const int StepExams = 1;
    public const int StepReview = 2;
    public const int StepDone = 3;

    /// <summary>
    /// Session is optional: without one, the scope lookup uses user id 0 and an empty permission
    /// set, and RunAsync skips its permission check.
    /// </summary>
    public QuickEnrolWizardViewModel(IQuickEnrolmentService quick, ITeachingScopeService scopes,
        ISchoolContext schoolContext, ILocalizationService localization, IUserSessionService? session = null)
    {
        _quick = quick ?? throw new ArgumentNullException(nameof(quick));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        ArgumentNullException.ThrowIfNull(localization);
        _localization = localization;
        _session = session;

        NextCommand = new AsyncRelayCommand(_ => NextAsync(), _ => CanGoNext);
        BackCommand = new RelayCommand(_ => Back(), _ => CanGoBack);
        RunCommand = new AsyncRelayCommand(_ => RunAsync(), _ => CanRun);
        StopCommand = new RelayCommand(_ => _cts?.Cancel(), _ => IsRunning);
        // Passes AnythingWritten so the host knows whether other screens need refreshing after the
        // dialog closes.
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, AnythingWritten));
        SelectAllCommand = new RelayCommand(_ => SetAllClasses(true));
        SelectNoneCommand = new RelayCommand(_ => SetAllClasses(false));
        AllExamsCommand = new RelayCommand(_ => SetAllExams(true));
        NoExamsCommand = new RelayCommand(_ => SetAllExams(false));
        // Resolved at click time; if no IHelpService is registered, GetService returns null and
        // the click does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("academics.enrollment"));
    }

    public event EventHandler? EnrolmentsWritten;

    /// <summary>
    ///     Asks the host to close the dialog.  <c>true</c> when something was written.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    public ObservableRangeCollection<QuickEnrolClassRow> Classes { get; } = new();
    public ObservableRangeCollection<QuickEnrolBlockedRow> Blocked { get; } = new();
    public ObservableRangeCollection<QuickEnrolExamRow> Exams { get; } = new();
    public ObservableRangeCollection<QuickEnrolResultRow> Preview { get; } = new();

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand RunCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SelectNoneCommand { get; }
    public ICommand AllExamsCommand { get; }
    public ICommand NoExamsCommand { get; }
    public ICommand OpenHelpCommand { get; }

    // -- Step -----------------------------------------------------------------------------

    private int _step;
    public int Step
    {
        get => _step;
        private set
        {
            // The value is clamped before it is stored, and the dependent flags are only raised
            // when the stored step actually changes.
            if (!SetFieldChanged(ref _step, Math.Clamp(value, StepClasses, StepDone)))
            {
                return;
            }

            OnPropertyChanged(nameof(IsClassStep));
            OnPropertyChanged(nameof(IsExamStep));
            OnPropertyChanged(nameof(IsReviewStep));
            OnPropertyChanged(nameof(IsDoneStep));
            OnPropertyChanged(nameof(HasNextStep));
            RaiseStepChanged();
        }
    }

    public bool IsClassStep => _step == StepClasses;
    public bool IsExamStep => _step == StepExams;
    public bool IsReviewStep => _step == StepReview;
    public bool IsDoneStep => _step == StepDone;

    /// <summary>
    /// Only the first two steps can move forward, and only once at least one row is ticked; review
    /// runs instead, and done has nowhere to go.
    /// </summary>
    public bool CanGoNext => !IsBusy && !IsRunning && _step switch
    {
        StepClasses => PickedClassCount > 0,
        StepExams => PickedExamCount > 0,
        _ => false,
    };

    public bool CanGoBack => !IsBusy && !IsRunning && _step is StepExams or StepReview;

    /// <summary>Whether the primary button moves on, as opposed to running the write.</summary>
    public bool HasNextStep => _step is StepClasses or StepExams;

    /// <summary>
    /// An empty preview (PreviewTotal 0) keeps Run disabled, so the service is never asked to write
    /// when there is nothing to fill.
    /// </summary>
    public bool CanRun => !IsBusy && !IsRunning && _step == StepReview && PreviewTotal > 0;

    /// <summary>
    /// Every state change that affects button availability ends here; InvalidateRequerySuggested
    /// prompts WPF's CommandManager to have bound buttons re-check their CanExecute predicates.
    /// </summary>
    private void RaiseStepChanged()
    {
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanRun));
        CommandManager.InvalidateRequerySuggested();
    }

    // -- Step 1 ---------------------------------------------------------------------------

    public int PickedClassCount => Classes.Count(c => c.IsSelected);

    /// <summary>
    /// For example, ticking classes with 40 and 120 missing slots gives 160, which feeds the {2}
    /// slot of ChosenSummary.
    /// </summary>
    public int PickedMissingSlots => Classes.Where(c => c.IsSelected).Sum(c => c.Missing);

    public bool HasGaps => Classes.Count > 0;

    /// <summary>
    /// A count of exactly one uses the key with "_One" appended, such as "QuickEnrol_Chosen_One";
    /// any other count, including zero, uses the plural key.
    /// </summary>
    private string ByCount(int count, string key, string fallbackOne, string fallbackMany)
    {
        return count == 1 ? _localization.Translate(key + "_One", fallbackOne) : _localization.Translate(key, fallbackMany);
    }

    public bool HasBlocked => Blocked.Count > 0;

    /// <summary>
    /// Checking IsBusy keeps the "nothing to do" message hidden while the scan is still loading and
    /// both lists are still empty.
    /// </summary>
    public bool NothingToDo => !IsBusy && Classes.Count == 0 && Blocked.Count == 0;

    /// <summary>
    /// With 3 of 5 classes ticked and 1240 missing slots, the plural fallback reads "3 of 5 classes
    /// · 1,240 mark slots".
    /// </summary>
    public string ChosenSummary => Classes.Count == 0
        ? string.Empty
        : string.Format(ByCount(Classes.Count, "QuickEnrol_Chosen", "{0} of 1 class · {2} mark slots", "{0} of {1} classes · {2} mark slots"),
            PickedClassCount, Classes.Count, PickedMissingSlots.ToString("N0"));

    /// <summary>
    /// Each row whose value changes raises its own SelectionChanged, and the final
    /// RaiseClassesChanged covers the case where no row changed.
    /// </summary>
    private void SetAllClasses(bool on)
    {
        foreach (QuickEnrolClassRow row in Classes)
        {
            row.IsSelected = on;
        }

        RaiseClassesChanged();
    }

    private void RaiseClassesChanged()
    {
        OnPropertyChanged(nameof(PickedClassCount));
        OnPropertyChanged(nameof(PickedMissingSlots));
        OnPropertyChanged(nameof(ChosenSummary));
        RaiseStepChanged();
    }

    // -- Step 2 ---------------------------------------------------------------------------

    public int PickedExamCount => Exams.Count(e => e.IsSelected);

    private void SetAllExams(bool on)
    {
        foreach (QuickEnrolExamRow row in Exams)
        {
            row.IsSelected = on;
        }

        RaiseExamsChanged();
    }

    private void RaiseExamsChanged()
    {
        OnPropertyChanged(nameof(PickedExamCount));
        RaiseStepChanged();
    }

    // -- Step 3 ---------------------------------------------------------------------------

    private int _previewTotal;
    /// <summary>
    /// CanRun and PreviewIsEmpty depend on this total, so the setter raises them whenever the total
    /// changes.
    /// </summary>
    public int PreviewTotal
    {
        get => _previewTotal;
        private set
        {
            if (!SetFieldChanged(ref _previewTotal, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PreviewSummary));
            OnPropertyChanged(nameof(PreviewIsEmpty));
            RaiseStepChanged();
        }
    }

    /// <summary>
    /// IsBusy is false only after the preview has loaded, so the empty message does not flash while
    /// StepReview waits for the service.
    /// </summary>
    public bool PreviewIsEmpty => !IsBusy && _step == StepReview && _previewTotal == 0;

    /// <summary>
    /// Counts only classes with something to write; for example, 300 slots over 4 such classes
    /// reads "300 mark slots across 4 classes".
    /// </summary>
    public string PreviewSummary => string.Format(
        ByCount(Preview.Count(p => p.Written > 0), "QuickEnrol_Review_Total", "{0} mark slots in 1 class",
            "{0} mark slots across {1} classes"), _previewTotal.ToString("N0"),
        Preview.Count(p => p.Written > 0));

    // -- Step 4 ---------------------------------------------------------------------------

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (!SetFieldChanged(ref _isRunning, value))
            {
                return;
            }

            RaiseStepChanged();
        }
    }

    private string _runningClass = string.Empty;
    public string RunningClass { get => _runningClass; private set => SetField(ref _runningClass, value); }

    private int _writtenSoFar;
    public int WrittenSoFar
    {
        get => _writtenSoFar;
        private set
        {
            if (!SetFieldChanged(ref _writtenSoFar, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RunPercent));
            OnPropertyChanged(nameof(RunProgressLabel));
        }
    }

    /// <summary>
    /// For example, 150 written of a 600 preview gives 25; the result is capped at 100 if the run
    /// writes more than was previewed, and a zero preview gives 0 instead of dividing by zero.
    /// </summary>
    public double RunPercent => _previewTotal == 0 ? 0 : Math.Min(100, 100.0 * _writtenSoFar / _previewTotal);

    public string RunProgressLabel => $"{_writtenSoFar:N0} / {_previewTotal:N0}";

    private bool _stopped;
    public bool Stopped { get => _stopped; private set => SetField(ref _stopped, value); }

    public ObservableRangeCollection<QuickEnrolResultRow> Result { get; } = new();

    /// <summary>
    /// Result only receives rows with Written above zero, so any row means something was written;
    /// nothing raises this property automatically, so RunAsync raises it after a run.
    /// </summary>
    public bool AnythingWritten => Result.Any(r => r.Written > 0);

    private string _resultSummary = string.Empty;
    public string ResultSummary { get => _resultSummary; private set => SetField(ref _resultSummary, value); }

    // -- Shared ---------------------------------------------------------------------------

    private bool _isBusy;
    /// <summary>
    /// Besides the step flags, changing IsBusy re-evaluates NothingToDo and PreviewIsEmpty, because
    /// both hide themselves while loading.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetFieldChanged(ref _isBusy, value))
            {
                return;
            }

            OnPropertyChanged(nameof(NothingToDo));
            OnPropertyChanged(nameof(PreviewIsEmpty));
            RaiseStepChanged();
        }
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is raised on every assignment, even when the message is unchanged.
            SetField(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    // -- Behaviour ------------------------------------------------------------------------

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId = _schoolContext.CurrentAcademicYearId;
            // The scope is requested for the "MANAGE_COURSE_ENROLLMENT" permission, using the
            // current user and permissions, or 0 and an empty set when there is no session.
            TeachingScope scope = await _scopes.GetScopeAsync(schoolId, yearId, _session?.CurrentUser?.Id ?? 0,
                    _session?.Permissions ?? new HashSet<string>(), "MANAGE_COURSE_ENROLLMENT");
            _scope = scope;

            _scan = await Task.Run(() => _quick.ScanAsync(schoolId, yearId, _scope));

            // Every incomplete class starts ticked, and each row's SelectionChanged is wired back
            // so that ticking a box refreshes the counts and summary.
            Classes.ReplaceAll(_scan.Incomplete.Select(c =>
            {
                var row = new QuickEnrolClassRow(c) { IsSelected = true };
                row.SelectionChanged += (_, _) => RaiseClassesChanged();
                return row;
            }).ToList());
            // Blocked classes are shown for information only and can never be selected; an
            // unrecognised block value gets an empty reason.
            Blocked.ReplaceAll(_scan.Blocked.Select(c => new QuickEnrolBlockedRow(c, ReasonFor(c.Block))).ToList());

            OnPropertyChanged(nameof(HasGaps));
            OnPropertyChanged(nameof(HasBlocked));
            OnPropertyChanged(nameof(NothingToDo));
            // Raised after the rows are in place so PickedClassCount, the summary and CanGoNext
            // reflect the initial all-selected state.
            RaiseClassesChanged();
        }
        catch (Exception ex)
        {
            // A failure leaves the lists as they were and shows the message; IsBusy is still
            // cleared in the finally block.
            ErrorMessage = string.Format(_localization.Translate("QuickEnrol_Error", "Could not finish the enrolment: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string ReasonFor(QuickEnrolBlock block) => block switch
    {
        QuickEnrolBlock.NoSubjects => _localization.Translate("QuickEnrol_Blocked_NoSubjects", "No subject is registered for this class"),
        QuickEnrolBlock.NoAssessments => _localization.Translate("QuickEnrol_Blocked_NoAssessments", "No assessment is registered, so there is nowhere for a mark to go"),
        _ => string.Empty,
    };

    private async Task NextAsync()
    {
        // The commands already check CanGoNext, but the call can also arrive while a load is in
        // progress, so the guard is repeated.
        if (!CanGoNext)
        {
            return;
        }

        if (_step == StepClasses)
        {
            await LoadExamsAsync();
        }
        else if (_step == StepExams)
        {
            // The step switches before loading so the review page shows at once; IsBusy keeps the
            // empty-preview message hidden until the totals arrive.
            Step = StepReview;
            await LoadPreviewAsync();
        }
    }

    /// <summary>
    /// Going back keeps the current selections; moving forward again reloads the exams (all ticked
    /// again) or recomputes the preview.
    /// </summary>
    private void Back()
    {
        if (_step == StepReview)
        {
            Step = StepExams;
        }
        else if (_step == StepExams)
        {
            Step = StepClasses;
        }
    }

    private async Task LoadExamsAsync()
    {
        IsBusy = true;
        try
        {
            List<long> classIds = Classes.Where(c => c.IsSelected).Select(c => c.ClassId).ToList();
            long schoolId = _schoolContext.CurrentSchoolId;
            // Exams are looked up only for the ticked classes, so a different class choice can
            // produce a different exam list.
            IReadOnlyList<QuickEnrolExam> found = await Task.Run(() => _quick.ExamsForAsync(schoolId, classIds));

            Exams.ReplaceAll(found.Select(e =>
            {
                var row = new QuickEnrolExamRow(e) { IsSelected = true };
                row.SelectionChanged += (_, _) => RaiseExamsChanged();
                return row;
            }).ToList());
            RaiseExamsChanged();
            // The step advances only after a successful load; on an exception the wizard stays on
            // the class step with the error shown.
            Step = StepExams;
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_localization.Translate("QuickEnrol_Error", "Could not finish the enrolment: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadPreviewAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            QuickEnrolRequest request = Request();
            IReadOnlyList<QuickEnrolClassResult> previewed = await Task.Run(() => _quick.PreviewAsync(request, _scope));

            // Classes with nothing to write are left out of the preview grid, but they still count
            // towards the total below, where they add zero.
            Preview.ReplaceAll(previewed.Where(r => r.Written > 0).Select(r => new QuickEnrolResultRow(r)).ToList());
            PreviewTotal = previewed.Sum(r => r.Written);
            // Raised explicitly because the PreviewTotal setter stays silent when the total is
            // unchanged, even though the number of classes can differ.
            OnPropertyChanged(nameof(PreviewSummary));
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_localization.Translate("QuickEnrol_Error", "Could not finish the enrolment: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Built fresh from the current ticks each time it is called, so the preview and the run each
    /// send whatever is selected at that moment.
    /// </summary>
    private QuickEnrolRequest Request() => new(
        _schoolContext.CurrentSchoolId,
        _schoolContext.CurrentAcademicYearId,
        Classes.Where(c => c.IsSelected).Select(c => c.ClassId).ToList(),
        Exams.Where(e => e.IsSelected).Select(e => e.ExamId).ToList());

    private async Task RunAsync()
    {
        if (!CanRun)
        {
            return;
        }

        // The screen's permission lives on the session, and a re-login mid-review can move it,
        // so check it here and say why the write will not happen.
        if (_session is not null && !_session.HasPermission("MANAGE_COURSE_ENROLLMENT"))
        {
            ErrorMessage = _localization.Translate("QuickEnrol_NoPermission", "You do not have permission to enrol students.");
            return;
        }

        // All counters and the result grid are reset before a new run, so retrying after an error
        // or a stop starts from zero.
        IsRunning = true;
        Stopped = false;
        ErrorMessage = null;
        WrittenSoFar = 0;
        RunningClass = string.Empty;
        Result.Clear();

        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        var done = new List<QuickEnrolClassResult>();
        // The callback goes through the dispatcher: the counter and the result grid bind to it.
        IProgress<QuickEnrolClassResult> progress = new Progress<QuickEnrolClassResult>(r =>
        {
            // done keeps every reported class, including ones with zero written, so that a stopped
            // run can still be summed.
            done.Add(r);
            WrittenSoFar += r.Written;
            RunningClass = r.ClassName;
            if (r.Written > 0)
            {
                Result.Add(new QuickEnrolResultRow(r));
            }
        });

        QuickEnrolRequest request = Request();
        try
        {
            // The same scope from InitializeAsync is used; the token lets StopCommand end the run
            // between reports.
            QuickEnrolOutcome outcome = await Task.Run(() => _quick.RunAsync(request, _scope, progress, _cts.Token));
            // The success summary uses the service's own outcome counts rather than the progress
            // tallies.
            ResultSummary = outcome.Written == 0
                ? _localization.Translate("QuickEnrol_Result_Nothing", "Nothing was written — the gaps had already been filled.")
                : string.Format(
                    ByCount(outcome.ClassesTouched, "QuickEnrol_Result", "{0} mark slots written in 1 class.", "{0} mark slots written across {1} classes."),
                    outcome.Written.ToString("N0"),
                    outcome.ClassesTouched);
        }
        catch (OperationCanceledException)
        {
            // Stopped is set only when the run is cancelled; the summary is then built from the
            // progress reports received so far.
            Stopped = true;
            // Only the classes already reported as written are counted.
            ResultSummary = string.Format(
                ByCount(done.Count(r => r.Written > 0), "QuickEnrol_Result", "{0} mark slots written in 1 class.", "{0} mark slots written across {1} classes."),
                done.Sum(r => r.Written).ToString("N0"),
                done.Count(r => r.Written > 0));
        }
        catch (Exception ex)
        {
            // On any other failure, the method returns before StepDone, so the wizard stays on
            // review and the user can run it again.
            ErrorMessage = string.Format(_localization.Translate("QuickEnrol_Error", "Could not finish the enrolment: {0}"), ex.Message);
            IsRunning = false;
            return;
        }

        IsRunning = false;
        OnPropertyChanged(nameof(AnythingWritten));
        // Listeners are told only when at least one slot was written; a run that was stopped after
        // some writes still notifies them.
        if (AnythingWritten)
        {
            EnrolmentsWritten?.Invoke(this, EventArgs.Empty);
        }

        Step = StepDone;
    }
}

/// <summary>
/// A selectable grid row copied from one scanned class; its only mutable state is IsSelected.
/// </summary>
public sealed class QuickEnrolClassRow : ViewModelBase
{
    private bool _isSelected;

    public QuickEnrolClassRow(QuickEnrolClass dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ClassId = dto.ClassId;
        ClassCode = dto.ClassCode;
        ClassName = dto.ClassName;
        OptionName = dto.OptionName;
        Students = dto.Students;
        Subjects = dto.Subjects;
        Assessments = dto.Assessments;
        Missing = dto.Missing;
    }

    public event EventHandler? SelectionChanged;

    public long ClassId { get; }
    public string ClassCode { get; }
    public string ClassName { get; }
    public string OptionName { get; }
    public int Students { get; }
    public int Subjects { get; }
    public int Assessments { get; }
    public int Missing { get; }

    /// <summary>
    /// Shows students, subjects and assessments in that order, separated by a middle dot.
    /// </summary>
    public string Counts => $"{Students} · {Subjects} · {Assessments}";

    public string MissingLabel => Missing.ToString("N0");

    /// <summary>
    /// SelectionChanged fires only on a real change, so setting a row to the value it already has
    /// sends no notification.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetFieldChanged(ref _isSelected, value))
            {
                return;
            }

            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>
/// A read-only row for a class that cannot be filled, together with the localized reason it was
/// blocked; it never changes, so it raises no notifications.
/// </summary>
public sealed class QuickEnrolBlockedRow
{
    public QuickEnrolBlockedRow(QuickEnrolClass dto, string reason)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ClassId = dto.ClassId;
        ClassCode = dto.ClassCode;
        ClassName = dto.ClassName;
        Students = dto.Students;
        Reason = reason;
    }

    public long ClassId { get; }
    public string ClassCode { get; }
    public string ClassName { get; }
    public int Students { get; }
    public string Reason { get; }
}
