/*
 * Backs the standard-exams wizard window. On construction it loads the school level, a proposed
 * session plan and the active classes off the calling thread, then wraps them in editable rows
 * whose change events keep validation, summaries and Apply availability current. The user moves
 * from step 0 (structure) to step 1 (classes) and applies. Applying sends the edited plan and the
 * chosen class ids to the service, optionally enrols pupils into the created exams, reports both
 * outcomes in one status line, and then reloads so the plan reflects what now exists.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.StandardExams;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Drives the standard-exams wizard window: structure preview, class registration and pupil
/// enrolment in one place, so no one has to discover the course enrolment page afterwards.
/// </summary>
public sealed class StandardExamsWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the level, the proposed plan, the active classes and the creation call itself.
    /// </summary>
    private readonly IStandardExamsService _service;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IQuickEnrolmentService _enrolment;
    private readonly ITeachingScopeService _scopes;
    /// <summary>
    /// Optional; when absent, enrolment scope is requested with user id 0 and an empty permission
    /// set.
    /// </summary>
    private readonly IUserSessionService? _session;
    /// <summary>
    /// Class the wizard was opened from; only this class starts out selected.
    /// </summary>
    private readonly long _originClassId;
    private int _step;
    private bool _isBusy;
    private string _busyMessage = string.Empty;
    private string _errorMessage = null!;
    private string _statusMessage = null!;
    private string _schoolLevel = string.Empty;
    private string _structureSummary = string.Empty;
    private string _classSummary = string.Empty;
    private bool _registerToAllClasses = true;
    private bool _enrolPupils = true;
    private string _classSearchText = string.Empty;

    /// <summary>
    /// Every dependency except the session is required and throws when null. Loading starts here
    /// without being awaited, so the window opens at once with IsBusy set, and any load failure
    /// ends up in ErrorMessage rather than escaping.
    /// </summary>
    public StandardExamsWizardViewModel(
        IStandardExamsService service,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        long originClassId,
        IQuickEnrolmentService enrolment,
        ITeachingScopeService scopes,
        IUserSessionService? session = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _enrolment = enrolment ?? throw new ArgumentNullException(nameof(enrolment));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _session = session;
        _originClassId = originClassId;

        // Next is offered only on the structure step and only while every session and exam row is
        // valid; Back only on the class step.
        NextCommand = new RelayCommand(_ => Step = 1,
            _ => Step == 0 && !HasValidationErrors);
        BackCommand = new RelayCommand(_ => Step = 0, _ => Step == 1);
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => CanApply);
        SelectAllClassesCommand = new RelayCommand(_ => SetAllClassesSelected(true));
        DeselectAllClassesCommand = new RelayCommand(_ => SetAllClassesSelected(false));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
        // Resolved at click time; if no help service is registered, GetService yields null and the
        // click does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.standard-exams"));

        // The label and both summaries are formatted from translated templates, so they must be
        // rebuilt when the language changes.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(StructureLabel));
            RefreshSummaries();
        };

        _ = LoadAsync();
    }

    public event EventHandler? ExamsCreated;
    public event EventHandler<bool>? CloseRequested;

    public ObservableCollection<WizardSessionRow> Sessions { get; } = [];
    public ObservableCollection<SelectableExamClass> Classes { get; } = [];
    public ObservableCollection<SelectableExamClass> FilteredClasses { get; } = [];

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand SelectAllClassesCommand { get; }
    public ICommand DeselectAllClassesCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenHelpCommand { get; }

    /// <summary>0 = structure preview, 1 = class registration.</summary>
    public int Step
    {
        get => _step;
        private set
        {
            // CanApply depends on IsClassStep, so it must be re-announced along with the two step
            // flags.
            if (!SetFieldChanged(ref _step, value)) return;
            OnPropertyChanged(nameof(IsStructureStep));
            OnPropertyChanged(nameof(IsClassStep));
            OnPropertyChanged(nameof(CanApply));
        }
    }

    public bool IsStructureStep => _step == 0;
    public bool IsClassStep => _step == 1;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanApply includes !IsBusy, so bindings have to hear about it whenever the busy flag
            // flips.
            SetField(ref _isBusy, value);
            OnPropertyChanged(nameof(CanApply));
        }
    }

    public string BusyMessage
    {
        get => _busyMessage;
        private set => SetField(ref _busyMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            SetField(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>The designed school type; it decides the structure.</summary>
    public string SchoolLevel
    {
        get => _schoolLevel;
        private set
        {
            SetField(ref _schoolLevel, value);
            OnPropertyChanged(nameof(StructureLabel));
        }
    }

    /// <summary>
    /// The school level alone decides between the semester wording and the term wording; the level
    /// string is inserted into whichever template is chosen.
    /// </summary>
    public string StructureLabel => StandardExamTemplate.UsesSemesters(_schoolLevel)
        ? string.Format(_localization.Translate("StandardExams_Structure_Semesters",
            "{0} school: 2 semesters, each with Continuous Assessment and Examination."), _schoolLevel)
        : string.Format(_localization.Translate("StandardExams_Structure_Terms",
            "{0} school: 3 terms, two sequences each."), _schoolLevel);

    public string StructureSummary
    {
        get => _structureSummary;
        private set => SetField(ref _structureSummary, value);
    }

    public string ClassSummary
    {
        get => _classSummary;
        private set => SetField(ref _classSummary, value);
    }

    public bool RegisterToAllClasses
    {
        get => _registerToAllClasses;
        set
        {
            if (!SetFieldChanged(ref _registerToAllClasses, value)) return;
            OnPropertyChanged(nameof(ShowClassList));
            RefreshClassSummary();
        }
    }

    /// <summary>
    /// The class list is shown only when the user opts out of registering to every class.
    /// </summary>
    public bool ShowClassList => !_registerToAllClasses;

    public bool EnrolPupils
    {
        get => _enrolPupils;
        set => SetField(ref _enrolPupils, value);
    }

    public string ClassSearchText
    {
        get => _classSearchText;
        set
        {
            if (!SetFieldChanged(ref _classSearchText, value)) return;
            RefreshFilteredClasses();
        }
    }

    public bool HasFilteredClasses => FilteredClasses.Count > 0;

    /// <summary>
    /// With "all classes" on, every loaded class counts whatever its checkbox says; otherwise only
    /// the ticked ones count. A new list is built on each read.
    /// </summary>
    private List<long> SelectedClassIds => _registerToAllClasses
        ? Classes.Select(c => c.Class.Id).ToList()
        : Classes.Where(c => c.IsSelected).Select(c => c.Class.Id).ToList();

    public bool HasValidationErrors => Sessions.Any(s => s.HasErrors);

    /// <summary>
    /// A class count of zero does not block Apply; it needs the class step, no running work, no
    /// validation error and at least one session.
    /// </summary>
    public bool CanApply => !IsBusy && IsClassStep && !HasValidationErrors && Sessions.Count > 0;

    private async Task LoadAsync()
    {
        IsBusy = true;
        BusyMessage = _localization.Translate("StandardExams_Busy_Loading", "Preparing standard exams...");
        // Clears any earlier load or apply error before retrying.
        ErrorMessage = null!;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            var yearStart = _schoolContext.CurrentYearStart;
            var yearEnd = _schoolContext.CurrentYearEnd;

            // The three service calls run one after another inside Task.Run; the rows and
            // collections are built after the await returns.
            var (level, plan, classes) = await Task.Run(async () =>
            {
                var levelValue = await _service.GetSchoolLevelAsync(schoolId);
                var planValue = await _service.BuildPlanAsync(schoolId, yearId, yearStart, yearEnd);
                var classesValue = await _service.GetActiveClassesAsync(schoolId);
                return (levelValue, planValue, classesValue);
            });

            SchoolLevel = level;

            // Handlers are detached from the old rows before clearing, so rows dropped on a reload
            // stop reaching this view model.
            foreach (var row in Sessions)
                row.Changed -= OnSessionChanged;
            Sessions.Clear();

            foreach (var session in plan)
            {
                var row = new WizardSessionRow(session, _localization);
                row.Changed += OnSessionChanged;
                Sessions.Add(row);
            }

            foreach (var row in Classes)
                row.SelectionChanged -= OnClassSelectionChanged;
            Classes.Clear();

            foreach (var cls in classes)
            {
                // Only the origin class starts out ticked. With RegisterToAllClasses on by
                // default, that tick matters only once the user switches to choosing classes.
                var row = new SelectableExamClass(cls) { IsSelected = cls.Id == _originClassId };
                row.SelectionChanged += OnClassSelectionChanged;
                Classes.Add(row);
            }

            // The filter and the summaries run after both collections are complete, so counts
            // never reflect a half-built list.
            RefreshFilteredClasses();
            RefreshSummaries();
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("StandardExams_Error_Load", "Could not prepare the standard exams: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any edit in a session or in one of its exams arrives here, so validity, Apply availability
    /// and the structure counts are recomputed together.
    /// </summary>
    private void OnSessionChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(HasValidationErrors));
        OnPropertyChanged(nameof(CanApply));
        RefreshStructureSummary();
    }

    private void OnClassSelectionChanged(object? sender, EventArgs e) => RefreshClassSummary();

    /// <summary>
    /// Only the classes visible under the current search are ticked or unticked; hidden classes
    /// keep their state.
    /// </summary>
    private void SetAllClassesSelected(bool selected)
    {
        foreach (var row in FilteredClasses)
            row.IsSelected = selected;
        RefreshClassSummary();
    }

    private void RefreshFilteredClasses()
    {
        // The search is trimmed and an empty result shows every class. Otherwise a class stays
        // when its name or code contains the text, ignoring case under the current culture; for
        // example " form 1 " becomes "form 1" and matches "Form 1A".
        var search = _classSearchText.Trim();
        FilteredClasses.Clear();
        foreach (var cls in Classes)
        {
            if (search.Length == 0
                || cls.ClassName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || cls.ClassCode.Contains(search, StringComparison.CurrentCultureIgnoreCase))
                FilteredClasses.Add(cls);
        }
        // FilteredClasses changes do not announce HasFilteredClasses by themselves, so it is
        // raised here.
        OnPropertyChanged(nameof(HasFilteredClasses));
    }

    private void RefreshSummaries()
    {
        RefreshStructureSummary();
        RefreshClassSummary();
    }

    private void RefreshStructureSummary()
    {
        var sessions = Sessions.Count;
        var exams = Sessions.Sum(s => s.Exams.Count);
        // Counts existing sessions and existing exams together. Example: 3 sessions holding 6
        // exams, with one existing session containing 2 existing exams, gives "3 session(s), 6
        // exam(s) | 3 already exist".
        var existing = Sessions.Count(s => s.IsExistingSession) + Sessions.Sum(s => s.Exams.Count(e => e.IsExistingExam));
        StructureSummary = string.Format(_localization.Translate("StandardExams_Structure_Summary",
            "{0} session(s), {1} exam(s) | {2} already exist"), sessions, exams, existing);
    }

    private void RefreshClassSummary()
    {
        // Example: 10 classes with 3 ticked and "all" off gives "3 of 10 class(es) selected"; with
        // "all" on it gives "All 10 class(es)".
        var count = SelectedClassIds.Count;
        ClassSummary = _registerToAllClasses
            ? string.Format(_localization.Translate("StandardExams_Classes_All", "All {0} class(es)"), count)
            : string.Format(_localization.Translate("StandardExams_Classes_Some", "{0} of {1} class(es) selected"),
                count, Classes.Count);
        // CanApply is re-announced here because class choices and the "all" toggle also lead into
        // this method.
        OnPropertyChanged(nameof(CanApply));
    }

    private async Task ApplyAsync()
    {
        ErrorMessage = null!;
        StatusMessage = null!;

        // The plan and the class ids are taken as snapshots before any await, so the request and
        // the reported class count use the same values.
        var plan = Sessions.Select(s => s.ToPlan()).ToList();
        var classIds = SelectedClassIds;

        IsBusy = true;
        BusyMessage = _localization.Translate("StandardExams_Busy_Creating", "Creating sessions and exams...");

        try
        {
            var result = await _service.ApplyAsync(
                _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId, plan, classIds);

            var summary = string.Format(_localization.Translate("StandardExams_Result_Format",
                "{0} session(s) and {1} exam(s) created, registered to {2} class(es)."),
                result.SessionsCreated, result.ExamsCreated, classIds.Count);

            // Enrolment never throws; it always returns a sentence, which is appended to the
            // creation summary.
            var enrolment = await EnrolAsync(result, classIds);
            StatusMessage = summary + " " + enrolment;

            // Listeners are told about creation before the reload. The reload then marks the new
            // items as existing and swallows its own errors, so a failed reload never reaches the
            // catch below.
            ExamsCreated?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
            // Returns to the structure step after success, which also disables Apply.
            Step = 0;
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("StandardExams_Error_Apply", "Could not create the exams: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Enrols the selected classes' pupils in the new exams. Without this no mark slot would
    /// exist until someone later opened Quick Enrol - the wizard has to leave pupils ready for
    /// the teacher, which is the whole point of keeping setup time minimal.
    /// </summary>
    private async Task<string> EnrolAsync(StandardExamsResult result, IReadOnlyList<long> classIds)
    {
        // When enrolment is switched off, no exam was returned or no class was chosen, the
        // enrolment services are not called and a hint pointing to Quick Enrol is returned
        // instead.
        if (!EnrolPupils || result.ExamIds.Count == 0 || classIds.Count == 0)
        {
            return _localization.Translate("StandardExams_Result_NotEnrolled",
                "No pupil has a mark slot yet - Quick Enrol, on the course enrolment page, will fill them.");
        }

        BusyMessage = _localization.Translate("StandardExams_Busy_Enrolling", "Enrolling pupils...");

        try
        {
            // Scope is resolved for the course-enrolment permission using the current user and
            // permissions when a session exists.
            var scope = await _scopes.GetScopeAsync(
                _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                _session?.CurrentUser?.Id ?? 0, _session?.Permissions ?? new HashSet<string>(),
                "MANAGE_COURSE_ENROLLMENT");

            var enrolment = await _enrolment.RunAsync(
                new QuickEnrolRequest(_schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    classIds, result.ExamIds),
                scope, null, default);
            
            // Zero written slots gets its own message, separate from the success count.
            if (enrolment.Written == 0)
                return _localization.Translate("StandardExams_Result_NothingToEnrol",
                    "No mark slot could be written: these classes have no subjects registered to them yet.");

            return string.Format(_localization.Translate("StandardExams_Result_Enrolled",
                "{0} mark slot(s) written across {1} class(es)."), enrolment.Written, enrolment.ClassesTouched);
        }
        catch (Exception)
        {
            return _localization.Translate("StandardExams_Result_EnrolFailed",
                "The exams were created, but the pupils could not be enrolled. Use Quick Enrol on the course enrolment page.");
        }
    }
}
