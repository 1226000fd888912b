/*
 * Walks a registrar through six numbered steps to set up one examination paper: pick or create a
 * term, pick or create the paper, optionally rebalance the term's weightings, tick classes,
 * preview the mark slots, then write them. GoNextAsync drives the flow and calls the exam service
 * at each commit point. The chosen term id, paper id, ticked classes and the ratio plan carry
 * forward from step to step. Each creation clears the New flag and stores the new id, so
 * revisiting a step reuses what was made. ExamsChanged fires after every write so outside views
 * can reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Set up an examination from scratch: the term it sits in, its papers with
/// their weightings (and, for a termly, the rebalancing that keeps the term
/// honest), the classes that sit it, and the mark slots that put it on the
/// marks page.
/// </summary>
public sealed class ExamSetupWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Steps are numbered 1 to 6 in the order shown; GoBack, ShowNext, CanGoBack and StepLabel move
    /// and compare by arithmetic on these values, so they must stay consecutive and in this order.
    /// </summary>
    private const int StepSession = 1;
    private const int StepExam = 2;
    private const int StepRatio = 3;
    private const int StepClasses = 4;
    private const int StepEnrol = 5;
    private const int StepDone = 6;

    private readonly IExamSetupService _exams;
    private readonly IQuickEnrolmentService _enrolment;
    private readonly ITeachingScopeService _scopes;
    private readonly IClassRepository _classes;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IUserSessionService? _session;

    /// <summary>
    /// Read once by LoadAsync for the enrolment permission and handed unchanged to both
    /// PreviewAsync and RunAsync; it stays TeachingScope.Nothing until loading succeeds.
    /// </summary>
    private TeachingScope _scope = TeachingScope.Nothing;

    public ExamSetupWizardViewModel(
        IExamSetupService exams,
        IQuickEnrolmentService enrolment,
        ITeachingScopeService scopes,
        IClassRepository classes,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IUserSessionService? session = null)
    {
        _exams = exams ?? throw new ArgumentNullException(nameof(exams));
        _enrolment = enrolment ?? throw new ArgumentNullException(nameof(enrolment));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        // The session service is optional: without it CanEnrol allows enrolling, and LoadAsync
        // asks for the scope with user id 0 and an empty permission set.
        _session = session;

        // Next is guarded by CanGoNext, which is false while busy and on the last two steps, and
        // GoNextAsync rechecks it in case the command fires anyway.
        NextCommand = new AsyncRelayCommand(_ => GoNextAsync(), _ => CanGoNext);
        BackCommand = new RelayCommand(_ => GoBack(), _ => CanGoBack);
        NewSessionCommand = new RelayCommand(_ => StartNewSession());
        PickSessionCommand = new RelayCommand(p => PickSession(p));
        NewExamCommand = new RelayCommand(_ => SetNewExam(true));
        PickExamCommand = new RelayCommand(p => PickExam(p));
        // Rebalancing runs only on the ratio step; its guard reads IsBusy, so RefreshCommands must
        // be raised whenever IsBusy changes.
        EvenSplitCommand = new AsyncRelayCommand(_ => EvenSplitAsync(), _ => !IsBusy);
        SelectAllClassesCommand = new RelayCommand(_ => SetFilteredClassesPicked(true));
        DeselectAllClassesCommand = new RelayCommand(_ => SetFilteredClassesPicked(false));
        // Enrolling needs both an idle wizard and the enrolment permission checked by CanEnrol.
        EnrolCommand = new AsyncRelayCommand(_ => EnrolAsync(), _ => !IsBusy && CanEnrol);
        FinishWithoutEnrolCommand = new RelayCommand(_ => FinishWithoutEnrolling(), _ => !IsBusy);
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
        // The help service is looked up from App.Services at click time; when none is registered,
        // the as-cast yields null and the click does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.exam-setup"));

        // Every translated label is a computed property, so a language switch only has to re-raise
        // them.
        _localization.LanguageChanged += (_, _) => RefreshLabels();

        // Loading starts from the constructor without awaiting; LoadAsync catches its own errors
        // into ErrorMessage, so the discarded task does not surface exceptions.
        _ = LoadAsync();
    }

    /// <summary>Raised when the year's exams changed.</summary>
    public event EventHandler? ExamsChanged;

    /// <summary>Ask the window to close. The flag says it was finished.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// Rebuilt from SessionsForYearAsync after loading and after each term or paper is created;
    /// each row carries its term's papers, which LoadExamsForChosenSession copies into
    /// ExistingExams.
    /// </summary>
    public ObservableCollection<SetupSessionRow> Sessions { get; } = new();
    public ObservableCollection<SetupExamRow> ExistingExams { get; } = new();

    /// <summary>Every active class in the school.</summary>
    public ObservableCollection<SelectableSetupClass> Classes { get; } = new();
    /// <summary>
    /// Holds the same row objects as Classes, so ticking a row here ticks it in Classes and counts
    /// in PickedClassIds.
    /// </summary>
    public ObservableCollection<SelectableSetupClass> FilteredClasses { get; } = new();
    /// <summary>
    /// Filled by RegisterAndPreviewAsync; the enrol-step Summary sums its Written counts.
    /// </summary>
    public ObservableCollection<SetupPreviewRow> Preview { get; } = new();

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand NewSessionCommand { get; }
    public ICommand PickSessionCommand { get; }
    public ICommand NewExamCommand { get; }
    public ICommand PickExamCommand { get; }
    public ICommand EvenSplitCommand { get; }
    public ICommand SelectAllClassesCommand { get; }
    public ICommand DeselectAllClassesCommand { get; }
    public ICommand EnrolCommand { get; }
    public ICommand FinishWithoutEnrolCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenHelpCommand { get; }

    // ------------------------------------------------------------------ state

    private int _step = StepSession;

    /// <summary>
    /// A step change re-raises every step flag, the Next visibility and the labels, and
    /// re-evaluates the commands, because CanGoNext and CanGoBack both switch on the step.
    /// </summary>
    public int Step
    {
        get => _step;
        private set
        {
            if (!SetFieldChanged(ref _step, value))
                return;

            OnPropertyChanged(nameof(IsSessionStep));
            OnPropertyChanged(nameof(IsExamStep));
            OnPropertyChanged(nameof(IsRatioStep));
            OnPropertyChanged(nameof(IsClassStep));
            OnPropertyChanged(nameof(IsEnrolStep));
            OnPropertyChanged(nameof(IsDoneStep));
            OnPropertyChanged(nameof(StepLabel));
            OnPropertyChanged(nameof(ShowNext));
            RefreshCommands();
            RefreshLabels();
        }
    }

    public bool IsSessionStep => _step == StepSession;
    public bool IsExamStep => _step == StepExam;
    public bool IsRatioStep => _step == StepRatio;
    public bool IsClassStep => _step == StepClasses;
    public bool IsEnrolStep => _step == StepEnrol;
    public bool IsDoneStep => _step == StepDone;

    /// <summary>The last two steps carry their own button, so Next would repeat it.</summary>
    public bool ShowNext => _step < StepEnrol;

    /// <summary>
    /// Capped at StepEnrol so the done screen reads as the last step: on step 6 this shows Step 5
    /// of 5.
    /// </summary>
    public string StepLabel => string.Format(CultureInfo.CurrentCulture,
        _localization.Translate("ExamSetup_Step_Of", "Step {0} of {1}"),
        Math.Min(_step, StepEnrol), StepEnrol);

    private bool _isBusy;

    /// <summary>
    /// CanGoNext, CanGoBack and the async command guards all read IsBusy, so each change re-raises
    /// them.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetFieldChanged(ref _isBusy, value))
                return;

            RefreshCommands();
        }
    }

    private string _busyMessage = string.Empty;

    public string BusyMessage
    {
        get => _busyMessage;
        private set => SetField(ref _busyMessage, value);
    }

    private string? _errorMessage;

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (!SetFieldChanged(ref _errorMessage, value))
                return;

            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

    private string _statusMessage = string.Empty;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    private string _outcome = string.Empty;

    public string Outcome
    {
        get => _outcome;
        private set => SetField(ref _outcome, value);
    }

    private string _progressLine = string.Empty;

    public string ProgressLine
    {
        get => _progressLine;
        private set => SetField(ref _progressLine, value);
    }

    /// <summary>
    /// Checked live on each read, so it follows the session's current permissions.
    /// </summary>
    public bool CanEnrol => _session is null || _session.HasPermission("MANAGE_COURSE_ENROLLMENT");

    // ------------------------------------------------------------- session step

    private bool _newSession;

    public bool NewSession
    {
        get => _newSession;
        private set
        {
            if (!SetFieldChanged(ref _newSession, value))
                return;

            OnPropertyChanged(nameof(ExistingSessionChosen));
            RefreshCommands();
            RefreshLabels();
        }
    }

    public bool ExistingSessionChosen => !_newSession;

    private long _sessionId;

    public long SessionId
    {
        get => _sessionId;
        private set
        {
            if (!SetFieldChanged(ref _sessionId, value))
                return;

            OnPropertyChanged(nameof(SelectedSession));
            RefreshCommands();
            RefreshLabels();
        }
    }

    /// <summary>
    /// The getter finds the row by id, so it is null while no term is chosen or the id is missing
    /// from the list; a null from the view is ignored and does not clear the choice.
    /// </summary>
    public SetupSessionRow? SelectedSession
    {
        get => Sessions.FirstOrDefault(s => s.Id == _sessionId);
        set
        {
            if (value is not null)
                PickSession(value.Id);
        }
    }

    private string _sessionName = string.Empty;

    public string SessionName
    {
        get => _sessionName;
        set
        {
            if (!SetFieldChanged(ref _sessionName, value))
                return;

            RefreshCommands();
            RefreshLabels();
        }
    }

    private string _sessionCode = string.Empty;

    public string SessionCode
    {
        get => _sessionCode;
        set => SetField(ref _sessionCode, value);
    }

    private DateTime _sessionStart = DateTime.Today;

    public DateTime SessionStart
    {
        get => _sessionStart;
        set => SetField(ref _sessionStart, value);
    }

    private DateTime _sessionEnd = DateTime.Today.AddMonths(3);

    public DateTime SessionEnd
    {
        get => _sessionEnd;
        set => SetField(ref _sessionEnd, value);
    }

    // ---------------------------------------------------------------- exam step

    private bool _newExam = true;

    public bool NewExam
    {
        get => _newExam;
        set
        {
            if (!SetFieldChanged(ref _newExam, value))
                return;

            // Choosing *new* must not leave a stray id from a pick that came earlier.
            if (value)
                ExamId = 0;

            OnPropertyChanged(nameof(ExistingExamChosen));
            RefreshCommands();
            RefreshLabels();
        }
    }

    public bool ExistingExamChosen => !_newExam;

    private long _examId;

    public long ExamId
    {
        get => _examId;
        private set
        {
            if (!SetFieldChanged(ref _examId, value))
                return;

            OnPropertyChanged(nameof(SelectedExam));
            RefreshCommands();
            RefreshLabels();
        }
    }

    public SetupExamRow? SelectedExam
    {
        get => ExistingExams.FirstOrDefault(e => e.Id == _examId);
        set
        {
            if (value is not null)
                PickExam(value.Id);
        }
    }

    private string _examName = string.Empty;

    public string ExamName
    {
        get => _examName;
        set
        {
            if (!SetFieldChanged(ref _examName, value))
                return;

            RefreshCommands();
            RefreshLabels();
        }
    }

    private string _examCode = string.Empty;

    public string ExamCode
    {
        get => _examCode;
        set
        {
            if (!SetFieldChanged(ref _examCode, value))
                return;

            RefreshCommands();
        }
    }

    private int _examTotal = 20;

    /// <summary>
    /// Re-evaluates commands because a new paper can only move on with a total above zero.
    /// </summary>
    public int ExamTotal
    {
        get => _examTotal;
        set
        {
            if (!SetFieldChanged(ref _examTotal, value))
                return;

            RefreshCommands();
        }
    }

    private double _examRatio = 0.5;

    /// <summary>
    /// Not part of CanGoNext; read only when a new paper is created and when the ratio plan is
    /// asked for.
    /// </summary>
    public double ExamRatio
    {
        get => _examRatio;
        set => SetField(ref _examRatio, value);
    }

    // --------------------------------------------------------------- ratio step

    private ExamRatioPlan _plan = new(0, 0, 0, 0);

    /// <summary>
    /// The plan feeds all the ratio-step lines, so a new plan re-raises each of them; NothingToSay
    /// decides whether the ratio step is shown at all.
    /// </summary>
    public ExamRatioPlan Plan
    {
        get => _plan;
        private set
        {
            if (!SetFieldChanged(ref _plan, value))
                return;

            OnPropertyChanged(nameof(RatioWarning));
            OnPropertyChanged(nameof(RatioEvenShareLine));
            OnPropertyChanged(nameof(RatioMoved));
            OnPropertyChanged(nameof(RatioBeforeLine));
        }
    }

    /// <summary>
    /// Formats the proposed term weight to at most two decimals: 1.25 shows as 1.25, 1.3333 as
    /// 1.33.
    /// </summary>
    public string RatioWarning => string.Format(CultureInfo.CurrentCulture,
        _localization.Translate("ExamSetup_Ratio_Warning",
            "The papers in this term now weigh {0:0.##} together, not 1. Every average printed from this term is divided by that figure."),
        _plan.Proposed);

    /// <summary>
    /// Uses a tolerance of 0.001 so rounding noise does not count as a change: Current 1.0 and
    /// Proposed 1.0004 give false, Proposed 1.5 gives true.
    /// </summary>
    public bool RatioMoved => Math.Abs(_plan.Proposed - _plan.Current) > 0.001;

    public string RatioBeforeLine => string.Format(CultureInfo.CurrentCulture,
        _localization.Translate("ExamSetup_Ratio_Before", "Before this paper it weighed {0:0.##}."),
        _plan.Current);

    public string RatioEvenShareLine => string.Format(CultureInfo.CurrentCulture,
        _localization.Translate("ExamSetup_Ratio_EvenShare",
            "An even split gives each of the {0} paper(s) {1:0.####}."),
        _plan.ExamCount, _plan.EvenShare);

    // -------------------------------------------------------------- class step

    private string _classSearchText = string.Empty;

    public string ClassSearchText
    {
        get => _classSearchText;
        set
        {
            if (SetFieldChanged(ref _classSearchText, value))
                RefreshFilteredClasses();
        }
    }

    public bool HasFilteredClasses => FilteredClasses.Count > 0;

    /// <summary>
    /// Built from Classes, not FilteredClasses, so ticked rows hidden by the search still count; a
    /// fresh list is made on every read.
    /// </summary>
    public IReadOnlyList<long> PickedClassIds =>
        Classes.Where(c => c.IsSelected).Select(c => c.ClassId).ToList();

    // ---------------------------------------------------------------- summary

    public string SessionLabel
    {
        get
        {
            // A picked term shows its stored name, or empty if the id is not in Sessions; a new
            // term shows the typed name, or a translated placeholder while the name is blank.
            if (!_newSession)
                return Sessions.FirstOrDefault(s => s.Id == _sessionId)?.SessionName ?? string.Empty;

            return string.IsNullOrWhiteSpace(_sessionName)
                ? _localization.Translate("ExamSetup_NewSession", "New term")
                : _sessionName;
        }
    }

    public string ExamLabel
    {
        get
        {
            if (!_newExam)
                return ExistingExams.FirstOrDefault(e => e.Id == _examId)?.ExamName ?? string.Empty;

            return string.IsNullOrWhiteSpace(_examName)
                ? _localization.Translate("ExamSetup_NewExam", "New paper")
                : _examName;
        }
    }

    /// <summary>
    /// Each step shows only what is settled so far; steps past StepEnrol get an empty summary.
    /// </summary>
    public string Summary => _step switch
    {
        StepSession => _localization.Translate("ExamSetup_Summary_Session", "Choose the term this paper sits in."),
        StepExam => SessionLabel,
        StepRatio => SessionLabel + " · " + ExamLabel,
        StepClasses => string.Format(CultureInfo.CurrentCulture, _localization.Translate("ExamSetup_Summary_Picked", "{0} · {1} class(es) ticked"), ExamLabel, PickedClassIds.Count),
        StepEnrol => string.Format(CultureInfo.CurrentCulture, _localization.Translate("ExamSetup_Summary_Slots", "{0} · {1} mark slot(s) to write"), ExamLabel, Preview.Sum(p => p.Written)),
        _ => string.Empty,
    };

    /// <summary>
    /// Called after nearly every state change because these labels are computed from the chosen
    /// term, paper, step, plan and language, and none of them is stored.
    /// </summary>
    private void RefreshLabels()
    {
        OnPropertyChanged(nameof(SessionLabel));
        OnPropertyChanged(nameof(ExamLabel));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(StepLabel));
        OnPropertyChanged(nameof(RatioWarning));
        OnPropertyChanged(nameof(RatioEvenShareLine));
        OnPropertyChanged(nameof(RatioBeforeLine));
    }

    /// <summary>
    /// Re-raises the two navigation flags and the async commands' CanExecute; the wizard calls it
    /// after any change that CanGoNext or an async guard reads.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoBack));
        (NextCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (EnrolCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (EvenSplitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    // ---------------------------------------------------------------- loading

    private async Task LoadAsync()
    {
        // Busy for the whole load, so Next and Back stay disabled until the term list and classes
        // are in place.
        IsBusy = true;
        BusyMessage = _localization.Translate("ExamSetup_Busy_Loading", "Reading the year's terms...");
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            // The three reads run together off the calling thread; the collections are filled only
            // after the await, outside Task.Run.
            var (sessions, classes, scope) = await Task.Run(async () =>
            {
                var s = await _exams.SessionsForYearAsync(schoolId, yearId);
                var c = await _classes.GetAllClassesWithOptionsAsync(schoolId);
                var t = await _scopes.GetScopeAsync(schoolId, yearId,
                    _session?.CurrentUser?.Id ?? 0,
                    _session?.Permissions ?? new HashSet<string>(),
                    "MANAGE_COURSE_ENROLLMENT");
                return (s, c, t);
            });

            // Kept for the preview and enrol calls made in later steps.
            _scope = scope;

            Sessions.Clear();
            foreach (var session in sessions)
                Sessions.Add(new SetupSessionRow(session, _localization));

            // Old rows are unhooked before the list is cleared so they stop raising OnClassPicked.
            foreach (var old in Classes)
                old.SelectionChanged -= OnClassPicked;

            Classes.Clear();
            foreach (var c in classes.Where(c => c.IsActive))
            {
                var row = new SelectableSetupClass(c);
                row.SelectionChanged += OnClassPicked;
                Classes.Add(row);
            }

            // Rebuilds the filtered view with the current search text against the new rows.
            RefreshFilteredClasses();

            var today = DateTime.Today;
            // Prefers the term whose dates cover today, then the first term, then 0: with terms
            // running Jan–Mar and Apr–Jun and today in May, the second is chosen.
            SessionId = Sessions.FirstOrDefault(s => s.SessionStart <= today && today <= s.SessionEnd)?.Id
                     ?? Sessions.FirstOrDefault()?.Id
                     ?? 0;

            // With no term in the year, the wizard starts in new-term mode so the registrar can
            // still proceed.
            if (Sessions.Count == 0)
                StartNewSession();

            RefreshLabels();
        }
        catch (Exception ex)
        {
            // Load failures only set the message; the wizard keeps whatever lists it had, and
            // IsBusy is cleared in finally.
            ErrorMessage = string.Format(_localization.Translate("ExamSetup_Error_Load", "Could not read the year's exams: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --------------------------------------------------------------- navigation

    public bool CanGoNext
    {
        get
        {
            if (IsBusy)
                return false;

            // Per step: a new term needs a name; a picked term needs an id; a new paper needs a
            // name, a code and a total above zero; a picked paper needs an id; the ratio step can
            // always proceed; the class step needs at least one ticked class.
            return _step switch
            {
                StepSession => _newSession ? !string.IsNullOrWhiteSpace(_sessionName) : _sessionId > 0,
                StepExam => _newExam
                    ? !string.IsNullOrWhiteSpace(_examName) && !string.IsNullOrWhiteSpace(_examCode) && _examTotal > 0
                    : _examId > 0,
                StepRatio => true,
                StepClasses => PickedClassIds.Count > 0,
                _ => false,
            };
        }
    }

    /// <summary>
    /// True only on steps 2 to 5: the first step has nothing before it, and the done step follows
    /// writes that cannot be taken back.
    /// </summary>
    public bool CanGoBack => !IsBusy && _step > StepSession && _step < StepDone;

    private void GoBack()
    {
        if (!CanGoBack)
            return;

        // Going back undoes nothing already saved; because New was switched off after each
        // creation, moving forward again reuses the same term and paper.
        Step--;

        // The ratio step only exists when there is a decision to make.
        if (_step == StepRatio && _plan.NothingToSay)
            Step--;
    }

    private async Task GoNextAsync()
    {
        if (!CanGoNext)
            return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            switch (_step)
            {
                case StepSession:
                    // A false return leaves the wizard on this step; the error text was set inside
                    // the commit.
                    if (!await CommitSessionAsync())
                        return;

                    LoadExamsForChosenSession();
                    // A paper id that does not belong to the chosen term is dropped.
                    if (ExistingExams.All(e => e.Id != _examId))
                        ExamId = 0;
                    // A term with no papers opens in new-paper mode; otherwise the registrar
                    // starts by picking.
                    NewExam = ExistingExams.Count == 0;
                    Step = StepExam;
                    return;

                case StepExam:
                    // The plan is asked for before the paper is created, passing the pending
                    // weight for a new paper and 0 for a picked one, which is already counted in
                    // the term.
                    var plan = await _exams.RatioPlanAsync(_schoolContext.CurrentSchoolId, _sessionId,
                        _newExam ? _examRatio : 0);
                    Plan = plan;

                    if (!await CommitExamAsync())
                        return;

                    // Which classes already hold this paper, so the class step shows them.
                    foreach (var c in Classes)
                        c.IsAlreadyRegistered = false;

                    // Flags are cleared first, then set from what the service reports, so a paper
                    // picked earlier leaves no stale flags.
                    var held = await _exams.ClassesForExamAsync(_schoolContext.CurrentSchoolId, _examId);
                    foreach (var c in Classes)
                        c.IsAlreadyRegistered = held.Contains(c.ClassId);

                    // When the plan has nothing to say, the ratio step is skipped and the wizard
                    // goes straight to the classes.
                    Step = _plan.NothingToSay ? StepClasses : StepRatio;
                    return;

                case StepRatio:
                    Step = StepClasses;
                    return;

                case StepClasses:
                    // Registration is saved before the enrol step opens, so the paper is tied to
                    // the ticked classes even if no slot is written later.
                    await RegisterAndPreviewAsync();
                    Step = StepEnrol;
                    return;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_localization.Translate("ExamSetup_Error_Step", "That step could not be completed: {0}"), ex.Message);
        }
        finally
        {
            // Also runs after the early returns above, so a failed commit does not leave the
            // wizard busy.
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------- session step

    private void StartNewSession()
    {
        // Clearing the id keeps a previously picked term from being used while new-term mode is
        // on.
        NewSession = true;
        SessionId = 0;
    }

    private void PickSession(object? parameter)
    {
        // Accepts either a term object or a bare id; any other parameter is ignored.
        if (parameter is ExamSetupSession session) PickSession(session.Id);
        else if (parameter is long id) PickSession(id);
    }

    private void PickSession(long id)
    {
        NewSession = false;
        SessionId = id;
    }

    /// <summary>Create the term if a new one was chosen. True when there is one.</summary>
    private async Task<bool> CommitSessionAsync()
    {
        // A picked term needs no write; it is valid only if an id was chosen.
        if (!_newSession)
            return _sessionId > 0;

        BusyMessage = _localization.Translate("ExamSetup_Busy_Session", "Creating the term...");

        // A new term is created active and regular with a weight of 1.
        var newId = await _exams.CreateSessionAsync(_schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
            new Library.Models.Session
            {
                SessionName = _sessionName,
                SessionCode = _sessionCode,
                SessionRatio = 1d,
                SessionStart = _sessionStart,
                SessionEnd = _sessionEnd,
                IsActive = true,
                IsRegular = true,
            });

        // An id of zero or less is treated as failure, and the wizard stays on the term step.
        if (newId <= 0)
        {
            ErrorMessage = _localization.Translate("ExamSetup_Error_Session", "The term could not be created.");
            return false;
        }

        // Reloaded so the new term appears in Sessions, which SelectedSession and
        // LoadExamsForChosenSession look up by id.
        var sessions = await _exams.SessionsForYearAsync(_schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId);
        Sessions.Clear();
        foreach (var session in sessions)
            Sessions.Add(new SetupSessionRow(session, _localization));

        // Switching to picked mode before storing the id means a later pass through this step
        // takes the early return instead of creating a second term.
        NewSession = false;
        SessionId = newId;
        ExamsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    // --------------------------------------------------------------- exam step

    private void SetNewExam(bool on) => NewExam = on;

    private void LoadExamsForChosenSession()
    {
        // Cleared first, so an unknown term id leaves an empty paper list.
        ExistingExams.Clear();
        var session = Sessions.FirstOrDefault(s => s.Id == _sessionId);
        if (session is null)
            return;

        foreach (var exam in session.Exams)
            ExistingExams.Add(new SetupExamRow(exam, _localization));
    }

    private void PickExam(object? parameter)
    {
        if (parameter is ExamSetupExam exam) PickExam(exam.Id);
        else if (parameter is long id) PickExam(id);
    }

    private void PickExam(long id)
    {
        NewExam = false;
        ExamId = id;
    }

    /// <summary>Create the paper if the registrar chose new. True when there is one.</summary>
    private async Task<bool> CommitExamAsync()
    {
        // A picked paper needs no write; it is valid only if an id was chosen.
        if (!_newExam)
            return _examId > 0;

        BusyMessage = _localization.Translate("ExamSetup_Busy_Exam", "Creating the paper...");

        var made = await _exams.CreateExamAsync(_schoolContext.CurrentSchoolId, _sessionId,
            new Library.Models.Examination
            {
                ExamName = _examName,
                ExamCode = _examCode,
                ExamTotal = _examTotal,
                ExamRatio = _examRatio,
                IsActive = true,
            });

        // The service's problem code is turned into a message and the wizard stays on the paper
        // step.
        if (!made.Created)
        {
            ErrorMessage = Explain(made.Problem);
            return false;
        }

        // Reloading the terms and then the paper list makes the new paper findable, so
        // SelectedExam and ExamLabel resolve the new id.
        var sessions = await _exams.SessionsForYearAsync(_schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId);
        Sessions.Clear();
        foreach (var session in sessions)
            Sessions.Add(new SetupSessionRow(session, _localization));

        LoadExamsForChosenSession();
        // Picked mode first, then the id: a revisit of this step returns early instead of creating
        // the paper again.
        NewExam = false;
        ExamId = made.ExamId;
        ExamsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The duplicate messages quote the code and name as typed, which are the values that were sent
    /// to CreateExamAsync.
    /// </summary>
    private string Explain(ExamSetupProblem problem) => problem switch
    {
        ExamSetupProblem.NameMissing => _localization.Translate("ExamSetup_Problem_NameMissing", "The paper needs a name."),
        ExamSetupProblem.CodeMissing => _localization.Translate("ExamSetup_Problem_CodeMissing", "The paper needs a short code."),
        ExamSetupProblem.TotalNotPositive => _localization.Translate("ExamSetup_Problem_Total", "The total must be more than zero - no mark can be out of nothing."),
        ExamSetupProblem.RatioNegative => _localization.Translate("ExamSetup_Problem_Ratio", "The weighting cannot be negative."),
        ExamSetupProblem.DuplicateCode => string.Format(CultureInfo.CurrentCulture, _localization.Translate("ExamSetup_Problem_DupCode", "Another paper in this term already uses the code {0}."), _examCode),
        ExamSetupProblem.DuplicateName => string.Format(CultureInfo.CurrentCulture, _localization.Translate("ExamSetup_Problem_DupName", "Another paper in this term is already called {0}."), _examName),
        _ => _localization.Translate("ExamSetup_Problem_Unknown", "The paper could not be created."),
    };

    // ------------------------------------------------------------ ratio review

    private async Task EvenSplitAsync()
    {
        IsBusy = true;
        BusyMessage = _localization.Translate("ExamSetup_Busy_Ratio", "Rebalancing the term...");

        try
        {
            // The returned count is only reported to the registrar; the plan is then read again so
            // the ratio lines show the weights as they now stand.
            var changed = await _exams.EvenSplitAsync(_schoolContext.CurrentSchoolId, _sessionId);
            // Passes 0 because the paper was already created before this step, so there is no
            // pending weight to add.
            var plan = await _exams.RatioPlanAsync(_schoolContext.CurrentSchoolId, _sessionId, 0);
            Plan = plan;

            StatusMessage = string.Format(CultureInfo.CurrentCulture,
                _localization.Translate("ExamSetup_Ratio_Done", "{0} paper(s) reweighted; the term now weighs 1."), changed);

            ExamsChanged?.Invoke(this, EventArgs.Empty);

            // It is not waiting any more, so the wizard should not be either.
            if (_plan.NothingToSay)
                Step = StepClasses;
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_localization.Translate("ExamSetup_Error_Ratio", "The term could not be rebalanced: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------- class step

    private void OnClassPicked(object? sender, EventArgs e)
    {
        // A tick changes the picked count shown in the summary and whether Next is allowed on the
        // class step.
        OnPropertyChanged(nameof(PickedClassIds));
        RefreshLabels();
        RefreshCommands();
    }

    private void SetFilteredClassesPicked(bool picked)
    {
        // Only the rows visible under the current search are changed; ticks on hidden rows stay as
        // they were.
        foreach (var row in FilteredClasses)
            row.IsSelected = picked;
    }

    private void RefreshFilteredClasses()
    {
        // An empty or blank search keeps every class.
        var search = _classSearchText?.Trim() ?? string.Empty;

        FilteredClasses.Clear();
        foreach (var c in Classes)
        {
            // A class stays when its display name or its option name contains the search text,
            // ignoring case: searching "sci" keeps a class whose option name is Science.
            if (search.Length > 0 &&
                !c.ClassDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !c.OptionName.Contains(search, StringComparison.OrdinalIgnoreCase))
                continue;

            FilteredClasses.Add(c);
        }

        OnPropertyChanged(nameof(HasFilteredClasses));
    }

    private async Task RegisterAndPreviewAsync()
    {
        BusyMessage = _localization.Translate("ExamSetup_Busy_Register", "Registering the paper to the classes...");

        // Read once so registration and preview use the same list of classes.
        var picked = PickedClassIds;

        var registered = await _exams.RegisterToClassesAsync(
            _schoolContext.CurrentSchoolId, _examId, picked);

        // The longer message is used only when some of the classes already held the paper.
        StatusMessage = registered.AlreadyThere > 0
            ? string.Format(CultureInfo.CurrentCulture,
                _localization.Translate("ExamSetup_Registered_TopUp", "{0} class(es) added; {1} already had this paper."),
                registered.Registered, registered.AlreadyThere)
            : string.Format(CultureInfo.CurrentCulture,
                _localization.Translate("ExamSetup_Registered", "Registered to {0} class(es)."), registered.Registered);

        ExamsChanged?.Invoke(this, EventArgs.Empty);

        BusyMessage = _localization.Translate("ExamSetup_Busy_Preview", "Counting the mark slots...");

        // Previews this one paper for the ticked classes within the loaded scope; nothing is
        // written yet.
        var preview = await _enrolment.PreviewAsync(new QuickEnrolRequest(
            _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId, picked, new[] { _examId }),
            _scope);

        Preview.Clear();
        foreach (var row in preview)
            Preview.Add(new SetupPreviewRow(row, _localization));

        RefreshLabels();
    }

    // ---------------------------------------------------------------- enrol

    private async Task EnrolAsync()
    {
        IsBusy = true;
        BusyMessage = _localization.Translate("ExamSetup_Busy_Enrolling", "Writing the mark slots...");
        ErrorMessage = null;

        try
        {
            // Progress reports from RunAsync are posted to the context that was current when the
            // Progress was created, so ProgressLine is set from there.
            var progress = new Progress<QuickEnrolClassResult>(done =>
            {
                ProgressLine = string.Format(CultureInfo.CurrentCulture,
                    _localization.Translate("ExamSetup_Enrol_Progress", "{0}: {1} slot(s)"), done.ClassName, done.Written);
            });

            var picked = PickedClassIds;
            // Same request shape as the preview, so the write covers the classes and paper the
            // preview counted.
            var outcome = await _enrolment.RunAsync(new QuickEnrolRequest(
                _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId, picked, new[] { _examId }),
                _scope, progress);

            // A zero total gets its own message instead of reporting zero slots written.
            Outcome = outcome.Written == 0
                ? _localization.Translate("ExamSetup_Done_Nothing", "No mark slot could be written: these classes have no subjects registered to them yet.")
                : string.Format(CultureInfo.CurrentCulture,
                    _localization.Translate("ExamSetup_Done_Enrolled", "{0} is set up in {1} class(es), with {2} mark slot(s) written."),
                    ExamLabel, picked.Count, outcome.Written);

            ExamsChanged?.Invoke(this, EventArgs.Empty);
            Step = StepDone;
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_localization.Translate("ExamSetup_Error_Enrol", "The pupils could not be enrolled: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void FinishWithoutEnrolling()
    {
        // Registration already happened on the class step, so finishing here leaves the paper tied
        // to the classes with no mark slots written.
        Outcome = string.Format(CultureInfo.CurrentCulture,
            _localization.Translate("ExamSetup_Done_NotEnrolled", "{0} is registered to {1} class(es), but no pupil has a mark slot yet. Quick Enrol, on the course enrolment page, will write them."),
            ExamLabel, PickedClassIds.Count);
        Step = StepDone;
    }
}
