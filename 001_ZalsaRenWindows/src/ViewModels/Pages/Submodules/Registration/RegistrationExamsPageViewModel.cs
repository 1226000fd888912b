/*
 * Loads the current school's terms for the current academic year from the exam setup service and
 * builds one card per term, each holding one row per paper. Cards and rows send every change
 * (saving an edit, switching a paper on or off, an even split) through the same service, then call
 * the page's Reload delegate. Reload sets the status line and rebuilds the whole list, so sums and
 * balance flags always come from freshly read data. Loads are guarded by IsBusy and report
 * failures through ErrorMessage. They run on navigation, on a language change, and while and after
 * the wizard is open.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

/// <summary>
/// The exams a term is marked by - the register's "Examination Setup".
///
/// The papers of each term of the year sit in a table you can read and fix,
/// beside a question that matters in itself: do their ratios add up to one.
/// </summary>
public sealed class RegistrationExamsPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly IExamSetupService _exams;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IUserSessionService _session;
    /// <summary>
    /// Captured when the page is constructed, so it is the dispatcher of the thread that built the
    /// page; LoadAsync changes Sessions only through it, because the view binds to that collection.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher =
        System.Windows.Threading.Dispatcher.CurrentDispatcher;

    public ObservableCollection<ExamSessionCardViewModel> Sessions { get; } = [];

    private bool _isBusy;
    private string _busyMessage = string.Empty;
    private string? _errorMessage;
    private string _statusMessage = string.Empty;

    public RegistrationExamsPageViewModel(
        ILocalizationService localization,
        IExamSetupService exams,
        ISchoolContext schoolContext,
        IUserSessionService session) : base(
            localization,
            "Submodule_Registration_Exams_Title",
            "Submodule_Registration_Exams_Subtitle",
            "CalendarEdit",
            "registration.exams")
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _exams = exams ?? throw new ArgumentNullException(nameof(exams));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));

        // Refresh is disabled while a load runs; the IsBusy setter raises CanExecuteChanged so the
        // command re-enables once the load ends.
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync(), _ => !IsBusy);
        OpenWizardCommand = new RelayCommand(_ => OpenWizard(), _ => CanManage);

        // Cards and rows translate their labels when read and raise no change for a new language,
        // so a full reload is what makes them show the new text.
        _localization.LanguageChanged += async (_, _) => await LoadAsync();
    }

    public ICommand RefreshCommand { get; }
    public ICommand OpenWizardCommand { get; }

    /// <summary>
    /// Read from the session each time and never announced as changed; cards and rows keep the
    /// value as it stood when LoadAsync built them.
    /// </summary>
    public bool CanManage => _session.HasPermission("MANAGE_EXAMS");

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetFieldChanged returns false for an unchanged value, which skips the needless
            // CanExecute refresh.
            if (!SetFieldChanged(ref _isBusy, value, nameof(IsBusy))) return;
            (RefreshCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string BusyMessage { get => _busyMessage; private set => SetField(ref _busyMessage, value, nameof(BusyMessage)); }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (!SetFieldChanged(ref _errorMessage, value, nameof(ErrorMessage))) return;
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value, nameof(StatusMessage)); }

    public bool HasSessions => Sessions.Count > 0;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    /// <summary>
    /// The error is cleared before the read, so a successful reload hides an earlier failure.
    /// Sessions is only cleared after the service answers, so a failed load leaves the previous
    /// table in place beside the error.
    /// </summary>
    private async Task LoadAsync()
    {
        IsBusy = true;
        BusyMessage = _localization.Translate("ExamSetup_Busy_Loading", "Reading the year's terms...");
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            var sessions = await _exams.SessionsForYearAsync(schoolId, yearId);

            await _dispatcher.InvokeAsync(() =>
            {
                // Rebuilding drops every row's edit state, so an unsaved edit in another row is
                // lost whenever any action reloads the page.
                Sessions.Clear();
                foreach (var session in sessions)
                    Sessions.Add(new ExamSessionCardViewModel(session, _exams, schoolId, _localization, CanManage, Reload));
                OnPropertyChanged(nameof(HasSessions));
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("ExamSetup_Error_Load", "Could not read the year's exams: {0}"), ex.Message);
        }
        finally
        {
            // Runs on failure too, so the busy state and the disabled Refresh command never stay
            // stuck.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every action on a paper reloads the table; a ratio that moved must
    /// move the readers' sums with it rather than leaving them stale beside
    /// the number they were there to explain.
    /// </summary>
    private void Reload(string? status)
    {
        // A null status keeps the previous status line rather than blanking it.
        if (status is not null)
            StatusMessage = status;
        // The task is discarded; LoadAsync reports its own failures through ErrorMessage instead
        // of throwing to the caller.
        _ = LoadAsync();
    }

    private void OpenWizard()
    {
        try
        {
            // The wizard's further services are resolved from App.Services here rather than
            // injected into the page; the catch below turns any failure while building the wizard
            // or its window into ErrorMessage.
            var viewModel = new ZalsaRen.Windows.ViewModels.Forms.ExamSetupWizardViewModel(
                _exams,
                (IQuickEnrolmentService)App.Services.GetService(typeof(IQuickEnrolmentService))!,
                (ITeachingScopeService)App.Services.GetService(typeof(ITeachingScopeService))!,
                (ZalsaRen.Library.Repositories.Interfaces.IClassRepository)App.Services.GetService(
                    typeof(ZalsaRen.Library.Repositories.Interfaces.IClassRepository))!,
                _schoolContext,
                _localization,
                _session);

            var window = new ZalsaRen.Windows.Views.Forms.ExamSetupWizardWindow(viewModel)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            // Reloads each time the wizard reports a change, so the page behind the modal dialog
            // keeps up while it is open.
            viewModel.ExamsChanged += (_, _) => _ = LoadAsync();
            // ShowDialog blocks until the wizard closes, and one more reload follows whatever the
            // wizard did.
            window.ShowDialog();
            _ = LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("ExamSetup_Error_Wizard", "The wizard could not be opened: {0}"), ex.Message);
        }
    }
}

/// <summary>
/// One term of one year of the school.
/// </summary>
public sealed class ExamSessionCardViewModel : ViewModelBase
{
    /// <summary>
    /// A read snapshot of one term; the card never changes it, so every property below stays fixed
    /// until a reload replaces the whole card.
    /// </summary>
    private readonly ExamSetupSession _session;
    private readonly IExamSetupService _exams;
    private readonly ILocalizationService _localization;
    private readonly long _schoolId;
    private readonly Action<string?> _reload;

    public ObservableCollection<ExamRowViewModel> Exams { get; } = [];

    public ExamSessionCardViewModel(
        ExamSetupSession session,
        IExamSetupService exams,
        long schoolId,
        ILocalizationService localization,
        bool canManage,
        Action<string?> reload)
    {
        _session = session;
        _exams = exams;
        _schoolId = schoolId;
        _localization = localization;
        _reload = reload;
        CanManage = canManage;

        foreach (var exam in session.Exams)
            Exams.Add(new ExamRowViewModel(exam, session.Id, exams, schoolId, localization, canManage, reload));

        // Exams is filled only in the constructor, so whether this command is enabled is fixed for
        // the card's life.
        EvenSplitCommand = new AsyncRelayCommand(
            _ => EvenSplitAsync(),
            _ => canManage && Exams.Count > 0);
    }

    public ICommand EvenSplitCommand { get; }

    public bool CanManage { get; }

    public long Id => _session.Id;
    public string SessionName => _session.SessionName;
    public string SessionCode => _session.SessionCode;
    /// <summary>
    /// The dates follow a fixed pattern; only the month names come from the current culture.
    /// </summary>
    public string DatesLine => $"{_session.SessionStart:dd MMM yyyy} - {_session.SessionEnd:dd MMM yyyy}";

    public double RatioSum => _session.RatioSum;

    /// <summary>
    /// The 0.001 tolerance absorbs floating-point drift. Three papers of 0.333 sum to 0.999, a gap
    /// of exactly 0.001, which counts as balanced. Three papers of 0.33 sum to 0.99, which counts
    /// as unbalanced.
    /// </summary>
    public bool IsBalanced => Math.Abs(RatioSum - 1) <= ExamRatioPlan.Tolerance;

    public bool IsUnbalanced => !IsBalanced;

    /// <summary>
    /// The 0.## format rounds for display, so a sum of 0.995 reads "Weighs 1" while IsBalanced is
    /// false because the gap of 0.005 exceeds the tolerance.
    /// </summary>
    public string RatioLine => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _localization.Translate("ExamSetup_RatioSum", "Weighs {0:0.##}"),
        RatioSum);

    public bool HasNoExams => Exams.Count == 0;

    private async Task EvenSplitAsync()
    {
        // The service returns the number of papers it reweighted, and that number is used only in
        // the status message.
        var changed = await _exams.EvenSplitAsync(_schoolId, _session.Id);
        _reload(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _localization.Translate("ExamSetup_Ratio_Done", "{0} paper(s) reweighted; the term now weighs 1."),
            changed));
    }
}

/// <summary>
/// One paper. Edited in place - the name, the code, the total a mark is out
/// of, the weighting, and whether it is in use.
/// </summary>
public sealed class ExamRowViewModel : ViewModelBase
{
    /// <summary>
    /// Snapshot of the paper as last loaded; the edit fields start from it, Cancel restores from
    /// it, and IsActive and the labels keep reading it while an edit is open.
    /// </summary>
    private readonly ExamSetupExam _exam;
    private readonly long _sessionId;
    private readonly IExamSetupService _exams;
    private readonly ILocalizationService _localization;
    private readonly long _schoolId;
    private readonly Action<string?> _reload;

    public ExamRowViewModel(
        ExamSetupExam exam,
        long sessionId,
        IExamSetupService exams,
        long schoolId,
        ILocalizationService localization,
        bool canManage,
        Action<string?> reload)
    {
        _exam = exam;
        _sessionId = sessionId;
        _exams = exams;
        _schoolId = schoolId;
        _localization = localization;
        _reload = reload;
        CanManage = canManage;

        // The editable copies are kept apart from _exam so that unsaved typing never shows in the
        // read-only labels.
        _examName = exam.ExamName;
        _examCode = exam.ExamCode;
        _examTotal = exam.ExamTotal;
        _examRatio = exam.ExamRatio;

        // Edit is refused while an edit is already open, and to anyone without the manage
        // permission.
        EditCommand = new RelayCommand(_ => IsEditing = true, _ => canManage && !IsEditing);
        CancelCommand = new RelayCommand(_ => CancelEdit());
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        ToggleActiveCommand = new AsyncRelayCommand(_ => ToggleActiveAsync(), _ => canManage);
    }

    public ICommand EditCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ToggleActiveCommand { get; }

    public bool CanManage { get; }

    public long Id => _exam.Id;
    public bool IsActive => _exam.IsActive;

    public string ActiveToggleLabel => _exam.IsActive
        ? _localization.Translate("ExamSetup_SwitchOff", "Switch off")
        : _localization.Translate("ExamSetup_SwitchOn", "Switch on");

    public string ClassesLine => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _localization.Translate("ExamSetup_ClassCount", "{0} class(es)"),
        _exam.Classes);

    /// <summary>
    /// A paper tied to zero classes.
    /// </summary>
    public bool HasNoClasses => _exam.Classes == 0;

    /// <summary>
    /// The paper as it reads - its code, what a mark is out of, and the weight
    /// it carries.
    /// </summary>
    public string DetailLine => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _localization.Translate("ExamSetup_ExamLine", "{0} · out of {1} · weighs {2:0.##}"),
        _exam.ExamCode,
        _exam.ExamTotal,
        _exam.ExamRatio);

    private bool _isEditing;

    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            if (!SetFieldChanged(ref _isEditing, value, nameof(IsEditing))) return;
            OnPropertyChanged(nameof(IsNotEditing));
        }
    }

    /// <summary>
    /// Announced from the IsEditing setter, since it has no field of its own.
    /// </summary>
    public bool IsNotEditing => !_isEditing;

    private string _examName;
    public string ExamName { get => _examName; set => SetField(ref _examName, value, nameof(ExamName)); }

    private string _examCode;
    public string ExamCode { get => _examCode; set => SetField(ref _examCode, value, nameof(ExamCode)); }

    private int _examTotal;
    public int ExamTotal { get => _examTotal; set => SetField(ref _examTotal, value, nameof(ExamTotal)); }

    private double _examRatio;
    public double ExamRatio { get => _examRatio; set => SetField(ref _examRatio, value, nameof(ExamRatio)); }

    private string? _problem;

    public string? Problem
    {
        get => _problem;
        private set
        {
            if (!SetFieldChanged(ref _problem, value, nameof(Problem))) return;
            OnPropertyChanged(nameof(HasProblem));
        }
    }

    public bool HasProblem => !string.IsNullOrWhiteSpace(_problem);

    /// <summary>
    /// Restores through the property setters, so bound editors refresh to the saved values; the
    /// error from a failed save is also dropped.
    /// </summary>
    private void CancelEdit()
    {
        ExamName = _exam.ExamName;
        ExamCode = _exam.ExamCode;
        ExamTotal = _exam.ExamTotal;
        ExamRatio = _exam.ExamRatio;
        Problem = null;
        IsEditing = false;
    }

    /// <summary>
    /// Sends the edited name, code, total and ratio with the snapshot's Id and IsActive, so an open
    /// edit never changes whether the paper is in use.
    /// </summary>
    private async Task SaveAsync()
    {
        Problem = null;

        var result = await _exams.UpdateExamAsync(_schoolId, new ZalsaRen.Library.Models.Examination
        {
            Id = _exam.Id,
            SessionId = _sessionId,
            ExamName = _examName,
            ExamCode = _examCode,
            ExamTotal = _examTotal,
            ExamRatio = _examRatio,
            IsActive = _exam.IsActive
        });

        // The service's Created flag is what counts as success for an update too; when it is false
        // the row stays in edit mode with the reason shown.
        if (!result.Created)
        {
            Problem = Explain(result.Problem);
            return;
        }

        // _exam is not updated from the edit; the reload replaces this row with one built from the
        // saved data.
        IsEditing = false;
        _reload(_localization.Translate("ExamSetup_Saved", "The paper was saved."));
    }

    private async Task ToggleActiveAsync()
    {
        // _exam still holds the state from before the call, so in the message below IsActive true
        // means the paper has just been switched off.
        await _exams.SetExamActiveAsync(_schoolId, _exam.Id, !_exam.IsActive);
        _reload(_exam.IsActive
            ? _localization.Translate("ExamSetup_SwitchedOff", "The paper is switched off. Its marks are untouched.")
            : _localization.Translate("ExamSetup_SwitchedOn", "The paper is switched back on."));
    }

    /// <summary>
    /// Duplicate code and name messages quote the edited values that were just refused. Any other
    /// problem value falls through to the generic message.
    /// </summary>
    private string Explain(ExamSetupProblem problem) => problem switch
    {
        ExamSetupProblem.NameMissing => _localization.Translate("ExamSetup_Problem_NameMissing", "The paper needs a name."),
        ExamSetupProblem.CodeMissing => _localization.Translate("ExamSetup_Problem_CodeMissing", "The paper needs a short code."),
        ExamSetupProblem.TotalNotPositive => _localization.Translate("ExamSetup_Problem_Total", "The total must be more than zero - no mark can be out of nothing."),
        ExamSetupProblem.RatioNegative => _localization.Translate("ExamSetup_Problem_Ratio", "The weighting cannot be negative."),
        ExamSetupProblem.DuplicateCode => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _localization.Translate("ExamSetup_Problem_DupCode", "Another paper in this term already uses the code {0}."),
            _examCode),
        ExamSetupProblem.DuplicateName => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _localization.Translate("ExamSetup_Problem_DupName", "Another paper in this term is already called {0}."),
            _examName),
        _ => _localization.Translate("ExamSetup_Problem_Unknown", "The paper could not be created.")
    };
}
