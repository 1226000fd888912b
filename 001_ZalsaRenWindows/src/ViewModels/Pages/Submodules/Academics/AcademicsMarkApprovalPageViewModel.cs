/*
 * Loads the pending-mark queue for the current school and academic year, lets the reviewer narrow
 * it by class, and approves sheets one at a time, by class, or from a read-only review window.
 * Every load first asks the teaching-scope service for the reviewer's scope under MANAGE_MARKS.
 * That scope decides whether anything is shown and whether the repository query is limited to one
 * department. The raw groups stay in _all while Rows holds the filtered row view models, so
 * changing the class only rebuilds Rows. Every approval path ends in a full reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

/// <summary>
/// Navigating to the page triggers a load, and the Close command raises CloseRequested for the host
/// to handle.
/// </summary>
public class AcademicsMarkApprovalPageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    private readonly ILocalizationService _localization;
    private readonly ICourseEnrollmentRepository _enrollmentRepo;
    private readonly IUserRepository _userRepo;
    private readonly ITeachingScopeService _markAccess;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;

    /// <summary>
    /// Unfiltered groups from the last load. Rows and Classes are always rebuilt from this list,
    /// and class-wide approval reads it directly.
    /// </summary>
    private readonly List<PendingMarkGroupDto> _all = [];
    /// <summary>
    /// Cache from user id to display name. It is never cleared, so later reloads look up only ids
    /// not seen before.
    /// </summary>
    private readonly Dictionary<long, string> _userNames = [];

    private bool _isBusy;
    private bool _canApprove;
    /// <summary>
    /// Starts as Nothing, so nothing is approvable until the first load replaces it.
    /// </summary>
    private TeachingScope _scope = TeachingScope.Nothing;

    public ICommand RefreshCommand { get; }
    public ICommand ApproveClassCommand { get; }
    public ICommand CloseCommand { get; }

    public event EventHandler? CloseRequested;

    public AcademicsMarkApprovalPageViewModel(
        ILocalizationService localization,
        ICourseEnrollmentRepository enrollmentRepo,
        IUserRepository userRepo,
        ITeachingScopeService markAccess,
        ISchoolContext schoolContext,
        IUserSessionService session)
        : base(localization, "Submodule_Academics_MarkApproval_Title", "Submodule_Academics_MarkApproval_Subtitle",
            "ClipboardCheckOutline", "academics.markapproval")
    {
        // Every dependency is required, and a null one throws at construction rather than on first
        // load.
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
        _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        _markAccess = markAccess ?? throw new ArgumentNullException(nameof(markAccess));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));

        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        // Class-wide approval is offered only when idle, allowed, showing rows and with a real
        // class selected. The All classes entry has id 0, so it never qualifies.
        ApproveClassCommand = new AsyncRelayCommand(
            _ => ApproveClassAsync(),
            _ => !IsBusy && CanApprove && Rows.Count > 0 && SelectedClass is { ClassId: > 0 });
    }

    public ObservableCollection<MarkApprovalRowViewModel> Rows { get; } = [];
    public ObservableCollection<ClassFilterOption> Classes { get; } = [];

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; set => SetFieldChanged(ref _statusMessage, value); }

    /// <summary>
    /// ShowEmpty depends on IsBusy, so a real change is forwarded to keep the empty-state binding
    /// current.
    /// </summary>
    public bool IsBusy { get => _isBusy; set { if (SetFieldChanged(ref _isBusy, value)) OnPropertyChanged(nameof(ShowEmpty)); } }

    public bool CanApprove
    {
        get => _canApprove;
        private set { if (SetFieldChanged(ref _canApprove, value)) OnPropertyChanged(nameof(ShowNoAccess)); }
    }

    /// <summary>Department filter for the pending query — <c>null</c> for
    /// school-wide approvers, the approver's own department for a head.</summary>
    private long? DepartmentFilter =>
        _scope.Reach == TeachingReach.Department ? _scope.DepartmentId : null;

    /// <summary>True when the queue is limited to this reviewer's
    /// department (a HoD with MANAGE_MARKS).</summary>
    public bool IsDepartmentScoped => _scope.Reach == TeachingReach.Department;

    public bool ShowNoAccess => !CanApprove;
    /// <summary>
    /// The empty state appears only for an allowed reviewer once loading has finished, so neither
    /// the no-access view nor a running load shows it.
    /// </summary>
    public bool ShowEmpty => CanApprove && !IsBusy && Rows.Count == 0;

    /// <summary>The class the queue is grouped and approved by.</summary>
    public ClassFilterOption? SelectedClass
    {
        get => _selectedClass;
        set
        {
            // Only a real change rebuilds the rows and relabels the button. The command refresh
            // follows because the approve-class condition reads SelectedClass.
            if (!SetFieldChanged(ref _selectedClass, value)) return;
            ApplyFilter();
            OnPropertyChanged(nameof(ApproveClassLabel));
            CommandManagerRefresh();
        }
    }
    private ClassFilterOption? _selectedClass;

    /// <summary>"Approve all for &lt;class&gt;".</summary>
    public string ApproveClassLabel => string.Format(
        _localization.Translate("MarkApproval_ApproveClass", "Approve all for {0}"), SelectedClass?.Label ?? string.Empty);

    public int PendingSheets => Rows.Count;
    /// <summary>
    /// Sum of MarkCount over the visible rows. For example, rows with 30 and 28 marks give 58,
    /// while PendingSheets gives 2.
    /// </summary>
    public int PendingMarks => Rows.Sum(r => r.MarkCount);

    /// <summary>One selectable class in the filter.</summary>
    public sealed record ClassFilterOption(long ClassId, string Label);

    public async Task OnNavigatedToAsync(object? parameter) => await LoadAsync();
    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    private async Task LoadAsync()
    {
        IsBusy = true;
        StatusMessage = _localization.Translate("MarkApproval_Loading", "Loading...");

        try
        {
            // When no user is signed in, id 0 is passed as the reviewer.
            _scope = await _markAccess.GetScopeAsync(
                _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                _session.CurrentUser?.Id ?? 0, _session.Permissions, "MANAGE_MARKS");
            CanApprove = _scope.CanApprove;
            OnPropertyChanged(nameof(IsDepartmentScoped));

            // The lists are cleared before the access check, so a reviewer whose scope no longer
            // allows approval is left with empty lists rather than stale rows.
            _all.Clear();
            Rows.Clear();
            Classes.Clear();

            if (!CanApprove)
            {
                StatusMessage = string.Empty;
                return;
            }

            var groups = await _enrollmentRepo.GetPendingMarkGroupsAsync(
                _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId, DepartmentFilter);
            _all.AddRange(groups);

            // Names must be resolved before ApplyFilter, because each row copies its name string
            // when it is built.
            await ResolveNamesAsync();
            BuildClassList();
            ApplyFilter();
            StatusMessage = string.Empty;
        }
        catch (Exception)
        {
            // On failure the lists keep whatever state they reached, and the finally block still
            // clears IsBusy.
            StatusMessage = _localization.Translate("MarkApproval_LoadFailed", "Could not load the approval queue.");
        }
        finally
        {
            IsBusy = false;
            // This runs on every exit, including the early return for no access, so the empty
            // state and command availability are always re-evaluated.
            OnPropertyChanged(nameof(ShowEmpty));
            CommandManagerRefresh();
        }
    }

    private async Task ResolveNamesAsync()
    {
        using var busy = Busy.Begin();
        // Someone entered the mark, but the column is nullable. No one to credit.
        var ids = _all.Where(g => g.EnteredBy.HasValue).Select(g => g.EnteredBy!.Value)
            .Distinct().Where(id => !_userNames.ContainsKey(id)).ToList();
        // Each id is fetched separately. A null user or a thrown exception leaves the id uncached,
        // so EnteredByName shows Unknown for it. For example, groups entered by 5, 5, 9 and
        // nobody, with 9 already cached, fetch only 5.
        foreach (var id in ids)
        {
            try
            {
                var user = await _userRepo.GetUserByIdAsync(id);
                if (user is not null)
                    _userNames[id] = string.IsNullOrWhiteSpace(user.LastName) ? user.FirstName : $"{user.FirstName} {user.LastName}";
            }
            catch (Exception)
            {
            }
        }
    }

    private void BuildClassList()
    {
        // The All classes option uses id 0, which ApplyFilter treats as no filter.
        Classes.Add(new ClassFilterOption(0,
            _localization.Translate("MarkApproval_AllClasses", "All classes")));
        // Each label comes from the first group of its class as code · name, and options are
        // sorted by that label.
        foreach (var c in _all.GroupBy(g => g.ClassId)
                     .Select(g => new ClassFilterOption(g.Key, $"{g.First().ClassCode} · {g.First().ClassName}"))
                     .OrderBy(c => c.Label))
            Classes.Add(c);
        // The field is set directly to skip the setter's ApplyFilter, since LoadAsync calls
        // ApplyFilter next. The notifications are raised by hand so the selector and button text
        // follow.
        _selectedClass = Classes.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedClass));
        OnPropertyChanged(nameof(ApproveClassLabel));
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        var classId = SelectedClass?.ClassId ?? 0;
        var subset = classId != 0 ? _all.Where(g => g.ClassId == classId) : _all;
        // Each row gets its own approve and review commands bound to its group, and both are
        // disabled while busy.
        foreach (var g in subset)
            Rows.Add(new MarkApprovalRowViewModel(g, EnteredByName(g),
                new AsyncRelayCommand(_ => ApproveOneAsync(g), _ => !IsBusy),
                new AsyncRelayCommand(_ => ReviewOneAsync(g), _ => !IsBusy)));
        OnPropertyChanged(nameof(PendingSheets));
        OnPropertyChanged(nameof(PendingMarks));
        OnPropertyChanged(nameof(ShowEmpty));
    }

    private string EnteredByName(PendingMarkGroupDto g) =>
        g.EnteredBy.HasValue && _userNames.TryGetValue(g.EnteredBy.Value, out var name)
            ? name : _localization.Translate("MarkApproval_Unknown", "Unknown");

    // ───────────────────────── actions ─────────────────────────

    private async Task ApproveOneAsync(PendingMarkGroupDto g) =>
        await ApproveAsync(new List<PendingMarkGroupDto> { g });

    /// <summary>Opens the read-only sheet for one block — the only way for
    /// an approver to actually see the marks they are asked to approve.</summary>
    private async Task ReviewOneAsync(PendingMarkGroupDto g)
    {
        // The review window receives the same scope that produced the list.
        var vm = new MarkReviewViewModel(g, _scope, _enrollmentRepo, _markAccess, _schoolContext, _session, _localization);
        var approved = 0;
        // The count stays 0 if the window is closed without approving, and then no reload happens.
        vm.Approved += (_, count) => approved = count;

        var window = new MarkReviewWindow(vm)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        window.ShowDialog();

        // The sheet approves itself. Reloading is what removes it.
        if (approved != 0)
        {
            StatusMessage = string.Format(
                _localization.Translate("MarkApproval_Approved", "{0} mark(s) approved."), approved);
            await LoadAsync();
        }
    }

    private async Task ApproveClassAsync()
    {
        var classId = SelectedClass?.ClassId ?? 0;
        if (classId == 0) return;

        // Reads _all, which for a selected class holds the same groups as Rows.
        var blocks = _all.Where(g => g.ClassId == classId).ToList();
        await ApproveAsync(blocks);
    }

    private async Task ApproveAsync(List<PendingMarkGroupDto> blocks)
    {
        // An empty list returns before touching the busy state or reloading.
        if (blocks.Count == 0) return;

        IsBusy = true;
        StatusMessage = _localization.Translate("MarkApproval_Approving", "Approving...");

        try
        {
            var approved = 0;
            // Groups are approved one after another and their returned counts are summed. For
            // example, 12 and 8 give 20. If one call throws, earlier groups stay approved, the
            // failure message is shown, and the reload still runs.
            foreach (var g in blocks)
            {
                // The approver id is 0 when no user is signed in.
                approved += await _enrollmentRepo.ApproveMarkGroupAsync(
                    _schoolContext.CurrentSchoolId, _schoolContext.CurrentAcademicYearId,
                    g.ClassId, g.SubjectId, g.ExamId, _session.CurrentUser?.Id ?? 0);
            }
            StatusMessage = string.Format(
                _localization.Translate("MarkApproval_Approved", "{0} mark(s) approved."), approved);
        }
        catch (Exception)
        {
            StatusMessage = _localization.Translate("MarkApproval_ApproveFailed", "Approval failed.");
        }
        finally
        {
            IsBusy = false;
        }

        // Re-read once the busy flag is settled, so the just-approved sheets
        // drop out of the queue rather than lingering as disabled rows.
        await LoadAsync();
    }

    /// <summary>
    /// Raises CommandManager.RequerySuggested so WPF asks bound commands to re-check whether they
    /// can run.
    /// </summary>
    private static void CommandManagerRefresh() => System.Windows.Input.CommandManager.InvalidateRequerySuggested();

    // ───────────────────────── row ─────────────────────────

    public sealed class MarkApprovalRowViewModel
    {
        public MarkApprovalRowViewModel(PendingMarkGroupDto dto, string enteredBy, ICommand approve, ICommand review)
        {
            ClassCode = dto.ClassCode;
            ClassName = dto.ClassName;
            SubjectTitle = dto.SubjectTitle;
            SubjectCode = dto.SubjectCode;
            ExamName = dto.ExamName;
            SessionName = dto.SessionName;
            MarkCount = dto.MarkCount;
            // Converted to local time for display, and a missing time stays null.
            EnteredAt = dto.EnteredAt?.ToLocalTime();
            EnteredBy = enteredBy;
            ApproveCommand = approve;
            ReviewCommand = review;
        }

        public string ClassCode { get; }
        public string ClassName { get; }
        public string SubjectTitle { get; }
        public string SubjectCode { get; }
        public string ExamName { get; }
        public string SessionName { get; }
        public int MarkCount { get; }
        public string EnteredBy { get; }
        public DateTime? EnteredAt { get; }
        public ICommand ApproveCommand { get; }
        public ICommand ReviewCommand { get; }

        /// <summary>"Mid-term Examination · Term 1 2026/2027" — one line a
        /// teacher can tell two related exams apart with.</summary>
        public string ExamDisplay => string.IsNullOrEmpty(SessionName)
            ? ExamName
            : $"{ExamName} · {SessionName}";
    }
}
