/*
 * Guides one teacher's setup through four steps: pick a teacher, tick subjects, block periods in
 * the week, then confirm. InitializeAsync loads the staff list, the workday mask and the teaching
 * periods once. Each change of SelectedTeacher reloads that teacher's teachable subjects and
 * existing blocked rows, and rebuilds the Subjects list and the Days grid from them. Every tick or
 * cell toggle raises the counts and PlanSummary again. ApplyAsync then turns only the differences
 * into writes: new SubjectTeacher rows, new blocked rows, and deletions of freed ones. IsBusy is
 * shared by loading and applying and turns off navigation while either runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Sets up one teacher in a few steps: pick the teacher, tick the subjects they teach, mark
/// the periods in their week they are not available for, then confirm.
///
/// - subjects the teacher teaches are written as <see cref="SubjectTeacher"/> rows;
/// - periods the teacher is not available for are written as blocked
///   <see cref="TeacherAvailability"/> rows.
///
/// The main-teacher flag is not set here.
/// </summary>
public sealed class TeacherSetupWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Injected services, all required; the constructor throws ArgumentNullException for any
    /// missing one.
    /// </summary>
    private readonly IEmployeeRepository     _employees;
    private readonly ISubjectTeacherRepository _teachers;
    private readonly ITeacherAvailabilityService _availability;
    private readonly ITimeSlotRepository      _slots;
    private readonly ISchoolScheduleSettingsRepository _scheduleSettings;
    private readonly ISchoolContext           _schoolContext;
    private readonly ILocalizationService     _localization;

    /// <summary>
    /// Set by InitializeAsync from the schedule mask and read by BuildWeek; a teacher picked before
    /// that load finishes gets an empty week grid.
    /// </summary>
    private IReadOnlyList<int> _workdays = Array.Empty<int>();

    public TeacherSetupWizardViewModel(
        IEmployeeRepository employees,
        ISubjectTeacherRepository teachers,
        ITeacherAvailabilityService availability,
        ITimeSlotRepository slots,
        ISchoolScheduleSettingsRepository scheduleSettings,
        ISchoolContext schoolContext,
        ILocalizationService localization)
    {
        _employees        = employees        ?? throw new ArgumentNullException(nameof(employees));
        _teachers         = teachers         ?? throw new ArgumentNullException(nameof(teachers));
        _availability     = availability     ?? throw new ArgumentNullException(nameof(availability));
        _slots            = slots            ?? throw new ArgumentNullException(nameof(slots));
        _scheduleSettings = scheduleSettings ?? throw new ArgumentNullException(nameof(scheduleSettings));
        _schoolContext    = schoolContext    ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization     = localization     ?? throw new ArgumentNullException(nameof(localization));

        // Step clamps to 0..3, so Next and Back can never move past the ends even if the
        // can-execute check is bypassed.
        NextCommand                 = new RelayCommand(_ => Step++, _ => CanGoNext);
        BackCommand                 = new RelayCommand(_ => Step--, _ => CanGoBack);
        ApplyCommand                = new AsyncRelayCommand(_ => ApplyAsync(), _ => CanApply);
        CloseCommand                = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
        AddTeacherCommand           = new RelayCommand(_ => OpenQuickAdd());
        SelectAllSubjectsCommand    = new RelayCommand(_ => SetAllSubjects(true));
        DeselectAllSubjectsCommand  = new RelayCommand(_ => SetAllSubjects(false));
        FreeAllPeriodsCommand       = new RelayCommand(_ => SetAllPeriods(true));
        BlockAllPeriodsCommand      = new RelayCommand(_ => SetAllPeriods(false));
        // The help service is looked up with "as" and "?.", so if it is not registered the click
        // does nothing instead of throwing.
        OpenHelpCommand             = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.teacher-setup-wizard"));
    }

    public ICommand NextCommand               { get; }
    public ICommand BackCommand               { get; }
    public ICommand ApplyCommand              { get; }
    public ICommand CloseCommand              { get; }
    public ICommand AddTeacherCommand         { get; }
    public ICommand SelectAllSubjectsCommand  { get; }
    public ICommand DeselectAllSubjectsCommand { get; }
    public ICommand FreeAllPeriodsCommand     { get; }
    public ICommand BlockAllPeriodsCommand    { get; }
    public ICommand OpenHelpCommand           { get; }

    #region State

    private int _step;
    public int Step
    {
        get { return (_step); }
        private set
        {
            // Clamping happens before the compare, so Back on step 0 sets -1, clamps to 0, finds
            // no change and raises nothing.
            if (!SetFieldChanged(ref _step, Math.Clamp(value, 0, 3))) { return; }
            OnPropertyChanged(nameof(IsTeacherStep));
            OnPropertyChanged(nameof(IsSubjectStep));
            OnPropertyChanged(nameof(IsAvailabilityStep));
            OnPropertyChanged(nameof(IsConfirmStep));
            // The summary is raised on every step change so the confirm page shows current counts
            // when it is reached.
            OnPropertyChanged(nameof(PlanSummary));
            RaiseStepChanged();
        }
    }

    public bool IsTeacherStep      => _step == 0;
    public bool IsSubjectStep      => _step == 1;
    public bool IsAvailabilityStep => _step == 2;
    public bool IsConfirmStep      => _step == 3;

    /// <summary>
    /// Leaving the first step needs a teacher; the later steps have no such gate, since an empty
    /// subject or period choice is a valid plan.
    /// </summary>
    public bool CanGoNext => !IsBusy && _step < 3 && (_step != 0 || SelectedTeacher is not null);
    public bool CanGoBack => !IsBusy && _step > 0;
    public bool CanApply  => !IsBusy && IsConfirmStep && SelectedTeacher is not null;

    /// <summary>
    /// Called whenever a value that feeds CanGoNext, CanGoBack or CanApply changes;
    /// InvalidateRequerySuggested asks WPF to re-evaluate command availability so the buttons
    /// enable and disable to match.
    /// </summary>
    private void RaiseStepChanged()
    {
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanApply));
        CommandManager.InvalidateRequerySuggested();
    }

    private string _teacherSearch = string.Empty;
    public string TeacherSearch
    {
        get { return (_teacherSearch); }
        // Null becomes empty, and the filter runs even when the text is unchanged, so assigning it
        // also refreshes Teachers after the master list changes.
        set { SetField(ref _teacherSearch, value ?? string.Empty); ApplyTeacherFilter(); }
    }

    private EmployeeWithUserDto? _selectedTeacher;
    public EmployeeWithUserDto? SelectedTeacher
    {
        get { return (_selectedTeacher); }
        set
        {
            if (!SetFieldChanged(ref _selectedTeacher, value)) { return; }
            OnPropertyChanged(nameof(TeacherName));
            OnPropertyChanged(nameof(PlanSummary));
            RaiseStepChanged();
            // Fire-and-forget: the reload runs asynchronously, and LoadForTeacherAsync itself
            // discards a result that arrives after the selection has moved on.
            _ = LoadForTeacherAsync();
        }
    }

    /// <summary>The picked teacher's name, for the page and the confirmation.</summary>
    public string TeacherName => _selectedTeacher?.FullName ?? string.Empty;

    /// <summary>
    /// The full sorted staff list; Teachers is only the filtered view of it, so additions go here
    /// and are then re-filtered.
    /// </summary>
    private List<EmployeeWithUserDto> _allTeachers = new();
    public ObservableRangeCollection<EmployeeWithUserDto> Teachers { get; } = new();

    private void ApplyTeacherFilter()
    {
        IEnumerable<EmployeeWithUserDto> filtered = _allTeachers;
        if (!string.IsNullOrWhiteSpace(_teacherSearch))
        {
            // Matches the search text anywhere in the full name or the email, ignoring case; a
            // null email counts as empty and never matches a non-empty search.
            filtered = filtered.Where(t =>
                t.FullName.Contains(_teacherSearch, StringComparison.OrdinalIgnoreCase) ||
                (t.Email ?? string.Empty).Contains(_teacherSearch, StringComparison.OrdinalIgnoreCase));
        }
        Teachers.ReplaceAll(filtered.ToList());
    }

    /// <summary>
    /// Lets a new teacher be added without leaving the wizard.
    ///
    /// The new teacher goes into the <em>master</em> list and the search is cleared, so a
    /// search box that happens not to match the new name cannot hide the teacher that was
    /// just created.
    /// </summary>
    private void OpenQuickAdd()
    {
        try
        {
            QuickAddEmployeeFormViewModel vm = new(
                Resolve<IUserRepository>(), _employees, _schoolContext, Resolve<IIdGenerator>());
            EmployeeWithUserDto? created = null;
            vm.EmployeeCreated += (_, dto) => created = dto;

            QuickAddEmployeeFormWindow window = new(vm)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            window.ShowDialog();
            // The event handler only fills created when a staff member was actually saved, so a
            // cancelled dialog leaves the wizard unchanged.
            if (created is null) { return; }

            _allTeachers.Add(created);
            // Re-sorted by name so the new teacher sits where InitializeAsync would have placed
            // them.
            _allTeachers = _allTeachers.OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase).ToList();

            // Clearing the search also re-runs the filter, which pushes the re-sorted master list
            // into Teachers before the new teacher is selected.
            TeacherSearch   = string.Empty;
            SelectedTeacher = created;
        }
        catch (Exception ex)
        {
            // Covers both a failing dialog and an unregistered service from Resolve, which throws
            // InvalidOperationException.
            ErrorMessage = string.Format(_localization.Translate("TeacherWizard_Error_QuickAdd", "Could not open the new staff form: {0}"), ex.Message);
        }
    }
    #endregion

    #region Subjects step

    public ObservableRangeCollection<TeachableRow> Subjects { get; } = new();

    /// <summary>
    /// One row per subject the current teacher could teach, rebuilt on every teacher switch;
    /// Subjects holds only the rows matching SubjectSearch.
    /// </summary>
    private List<TeachableRow> _allSubjects = new();

    private string _subjectSearch = string.Empty;
    public string SubjectSearch
    {
        get { return (_subjectSearch); }
        set { SetField(ref _subjectSearch, value ?? string.Empty); ApplySubjectFilter(); }
    }

    /// <summary>
    /// Counted over the master list, not the filtered view, so ticked subjects hidden by the search
    /// still count and are still written.
    /// </summary>
    public int SelectedSubjectCount => _allSubjects.Count(s => s.IsSelected);
    public int AlreadyTheirsCount   => _allSubjects.Count(s => s.IsSelected && s.IsAlreadyAssigned);

    private void ApplySubjectFilter()
    {
        IEnumerable<TeachableRow> filtered = _allSubjects;
        if (!string.IsNullOrWhiteSpace(_subjectSearch))
        {
            // A row matches on its subject title, subject code or class name, ignoring case.
            filtered = filtered.Where(r =>
                r.SubjectTitle.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase) ||
                r.SubjectCode.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase) ||
                r.ClassName.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase));
        }
        Subjects.ReplaceAll(filtered.ToList());
    }

    private void SetAllSubjects(bool selected)
    {
        // Acts on the visible, filtered rows only; for example, with "math" typed, Select all
        // ticks just the matching rows and leaves hidden ones as they were.
        foreach (TeachableRow row in Subjects) { row.IsSelected = selected; }
        RaiseSubjectsChanged();
    }

    private void RaiseSubjectsChanged()
    {
        OnPropertyChanged(nameof(SelectedSubjectCount));
        OnPropertyChanged(nameof(AlreadyTheirsCount));
        OnPropertyChanged(nameof(PlanSummary));
    }
    #endregion

    #region Availability step

    public ObservableRangeCollection<WizardDayRow> Days { get; } = new();
    /// <summary>
    /// Non-break time slots in SlotOrder; each becomes one column in every day row.
    /// </summary>
    private List<TimeSlot> _periodColumns = new();

    /// <summary>
    /// Counts every cell in the grid that is not available, whether it was already blocked or has
    /// just been blocked.
    /// </summary>
    public int BlockedPeriodCount => Days.SelectMany(d => d.Periods).Count(p => !p.IsAvailable);

    public string AvailabilityNote => _localization.Translate(
        "TeacherWizard_Availability_Note",
        "A blocked period is a strong preference, not a guarantee: the timetable will use one rather than leave a lesson unplaced.");

    /// <summary>
    /// Whether there is any period grid to show. With no workdays or no teaching periods set
    /// up, <see cref="InitializeAsync"/> leaves a status message explaining why instead.
    /// </summary>
    public bool HasPeriods => Days.Count > 0 && Days[0].Periods.Count > 0;

    private void SetAllPeriods(bool available)
    {
        // Each cell raises AvailabilityChanged as well, but the explicit raise afterwards makes
        // sure the totals are current once the loop is done.
        foreach (WizardPeriodCell cell in Days.SelectMany(d => d.Periods)) { cell.IsAvailable = available; }
        RaisePeriodsChanged();
    }

    private void RaisePeriodsChanged()
    {
        OnPropertyChanged(nameof(BlockedPeriodCount));
        OnPropertyChanged(nameof(PlanSummary));
    }
    #endregion

    #region Confirmation

    /// <summary>The whole plan, in words, before anything is written.</summary>
    public string PlanSummary
    {
        get
        {
            if (SelectedTeacher is null) { return string.Empty; }

            List<string> lines = new();

            // Example: 5 ticked with 2 already theirs gives toAssign 3, so the plan reads "Give …
            // 3 subject(s)" followed by "2 were already theirs."
            int toAssign = SelectedSubjectCount - AlreadyTheirsCount;
            if (toAssign > 0)
            {
                lines.Add(string.Format(_localization.Translate("TeacherWizard_Plan_Assign", "Give {0} {1} subject(s) to teach."), TeacherName, toAssign));
            }
            else if (SelectedSubjectCount == 0)
            {
                // Reached only when nothing at all is ticked, including subjects the teacher
                // already holds.
                lines.Add(string.Format(_localization.Translate("TeacherWizard_Plan_NoSubjects", "No subjects: {0} will not appear on the timetable, in mark entry, or on any report naming who teaches what."), TeacherName));
            }
            else
            {
                lines.Add(_localization.Translate("TeacherWizard_Plan_AllAlreadyTheirs", "Every subject ticked is already theirs; nothing new to assign."));
            }

            // The already-theirs line is shown only next to a new assignment; when everything
            // ticked is already held, the line before has said so.
            if (AlreadyTheirsCount > 0 && toAssign > 0)
            {
                lines.Add(string.Format(_localization.Translate("TeacherWizard_Plan_AlreadyTheirs", "{0} were already theirs."), AlreadyTheirsCount));
            }

            if (BlockedPeriodCount > 0)
            {
                lines.Add(string.Format(_localization.Translate("TeacherWizard_Plan_Blocked", "Block {0} period(s) in their week."), BlockedPeriodCount));
            }
            else
            {
                lines.Add(_localization.Translate("TeacherWizard_Plan_FreeAllWeek", "Free all week: no period is blocked."));
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
    #endregion

    #region Apply

    private bool _isBusy;
    public bool IsBusy
    {
        get { return (_isBusy); }
        // Every busy change refreshes navigation, so Next, Back and Apply are disabled while a
        // load or apply runs.
        private set { SetField(ref _isBusy, value); RaiseStepChanged(); }
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get { return (_errorMessage); }
        // HasError is raised along with the message, so an error banner bound to it appears and
        // clears together with the text.
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private string? _statusMessage;
    public string? StatusMessage
    {
        get { return (_statusMessage); }
        private set { SetField(ref _statusMessage, value); }
    }

    /// <summary>
    /// Raised only when the apply actually wrote, inserted or deleted something.
    /// </summary>
    public event EventHandler? TeacherSetUp;

    /// <summary>
    /// The bool argument is true after a successful apply and false when the user closes.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            // The ids are read on the calling thread before the background work starts, so the
            // queries run against the school and year that were current when loading began.
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId   = _schoolContext.CurrentAcademicYearId;

            (List<EmployeeWithUserDto> staff, SchoolScheduleSettings settings, List<TimeSlot> slots) =
                await Task.Run(async () =>
                {
                    List<EmployeeWithUserDto> loadedStaff = (await _employees.GetEmployeesWithUserAsync(schoolId, yearId)).ToList();
                    SchoolScheduleSettings loadedSettings = await _scheduleSettings.GetOrCreateAsync(schoolId);
                    // Break slots are dropped, since only teaching periods can be blocked, and the
                    // rest are put in timetable order.
                    List<TimeSlot> loadedSlots = (await _slots.GetAllAsync(schoolId))
                        .Where(s => !s.IsBreak).OrderBy(s => s.SlotOrder).ToList();
                    return (loadedStaff, loadedSettings, loadedSlots);
                });

            _allTeachers = staff
                .OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            ApplyTeacherFilter();

            _workdays      = ExpandWorkdays(settings.WorkdaysMask);
            _periodColumns = slots;

            // The period grid itself is built later, per teacher, in BuildWeek; here the wizard
            // only explains why that grid will be empty.
            if (_periodColumns.Count == 0 || _workdays.Count == 0)
            {
                StatusMessage = _localization.Translate("TeacherWizard_NoPeriods", "No teaching periods or workdays are set up yet, so there is nothing to block. Subjects can still be assigned.");
            }
        }
        catch (Exception ex)
        {
            // On failure the teacher list stays as it was before, which is empty on first open.
            ErrorMessage = string.Format(_localization.Translate("TeacherWizard_Error_Load", "Could not load the school's staff: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads everything that depends on which teacher is picked: the subjects they could teach
    /// and the week they are down for. Reloaded on every switch — a manager who picks a
    /// teacher, then changes their mind, must see the right person's week, never the previous
    /// one's.
    /// </summary>
    private async Task LoadForTeacherAsync()
    {
        // The selection is copied so that the stale-load check below compares against the teacher
        // this call started with.
        EmployeeWithUserDto? teacher = _selectedTeacher;
        if (teacher is null)
        {
            // Deselecting clears both steps, so no subjects or blocked periods from the previous
            // teacher can be applied.
            _allSubjects = new List<TeachableRow>();
            Subjects.ReplaceAllWithNothing();
            Days.ReplaceAllWithNothing();
            RaiseSubjectsChanged();
            RaisePeriodsChanged();
            return;
        }

        IsBusy = true;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            (List<SubjectRegistrationForTeacherDto> teachable, List<TeacherAvailability> existing) =
                await Task.Run(async () =>
                {
                    List<SubjectRegistrationForTeacherDto> loadedTeachable = (await _teachers
                        .GetRegistrationsWithAssignmentAsync(schoolId, teacher.EmployeeId)).ToList();
                    List<TeacherAvailability> loadedExisting = (await _availability
                        .GetForTeacherAsync(schoolId, teacher.EmployeeId)).ToList();
                    return (loadedTeachable, loadedExisting);
                });

            // Ignore a load that finished for a teacher who is no longer the one shown.
            if (!ReferenceEquals(_selectedTeacher, teacher))
            {
                return;
            }

            // Rows are sorted by class code and then subject title, and each one is wired to
            // refresh the counts and summary when its tick changes.
            _allSubjects = teachable
                .OrderBy(r => r.ClassCode, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.SubjectTitle, StringComparer.OrdinalIgnoreCase)
                .Select(dto =>
                {
                    TeachableRow row = new(dto);
                    row.SelectionChanged += (_, _) => RaiseSubjectsChanged();
                    return row;
                })
                .ToList();
            ApplySubjectFilter();

            // The week is rebuilt from the current workdays and period columns, overlaid with this
            // teacher's blocked rows.
            BuildWeek(existing);
            RaiseSubjectsChanged();
            RaisePeriodsChanged();
        }
        catch (Exception ex)
        {
            // A failed load for the teacher still shown clears both steps, so nothing from the
            // previous teacher can be applied to this one.
            if (ReferenceEquals(_selectedTeacher, teacher))
            {
                _allSubjects = new List<TeachableRow>();
                Subjects.ReplaceAllWithNothing();
                Days.ReplaceAllWithNothing();
                RaiseSubjectsChanged();
                RaisePeriodsChanged();
            }
            ErrorMessage = string.Format(_localization.Translate("TeacherWizard_Error_LoadTeacher", "Could not load that teacher: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Lays out the week this teacher is down for, cell by cell.
    ///
    /// Only blocked rows count; a period without one is available. The existing row's id is
    /// carried on the cell so an unchanged period is neither rewritten nor deleted, and so
    /// blocking one back on does not insert a second row for it.
    /// </summary>
    private void BuildWeek(IReadOnlyList<TeacherAvailability> existing)
    {
        // Only blocked rows are kept. If one day and slot has several, the first row's id is used;
        // for example, ids 12 and 15 for day 2, slot 7 map (2, 7) to 12.
        Dictionary<(int day, long slotId), long> blocked = existing
            .Where(a => !a.IsAvailable)
            .GroupBy(a => (a.DayOfWeek, a.TimeSlotId))
            .ToDictionary(g => g.Key, g => g.First().Id);

        Days.ReplaceAll(_workdays.Select(day =>
        {
            WizardDayRow row = new(day, DayName(day, _localization));
            foreach (TimeSlot slot in _periodColumns)
            {
                // A cell is blocked only when a row exists for exactly its day and slot id;
                // periods missing from the dictionary start out available.
                bool isBlocked = blocked.TryGetValue((day, slot.Id), out long id);
                WizardPeriodCell cell = new(day, slot.Id, slot.Name)
                {
                    ExistingBlockId = isBlocked ? id : null,
                    IsAvailable    = !isBlocked
                };
                // Each toggle refreshes BlockedPeriodCount and PlanSummary immediately.
                cell.AvailabilityChanged += (_, _) => RaisePeriodsChanged();
                row.Periods.Add(cell);
            }
            return row;
        }).ToList());
        // Raised explicitly because HasPeriods is derived from Days and has no setter of its own.
        OnPropertyChanged(nameof(HasPeriods));
    }

    /// <summary>
    /// The workdays that carry the given mask, in order; forwards to <see cref="DayNames"/>.
    /// </summary>
    public static IReadOnlyList<int> ExpandWorkdays(int mask) => DayNames.ExpandWorkdays(mask);

    /// <summary>
    /// Forwarder; the real implementation is <see cref="DayNames.For"/>.
    /// </summary>
    public static string DayName(int day, ILocalizationService localization) => DayNames.For(day, localization);

    /// <summary>
    /// The subject assignments confirming this will write: every ticked subject the teacher
    /// does not already have. An already-held one is excluded rather than re-inserted.
    /// </summary>
    public static List<SubjectTeacher> AssignmentsFor(
        long schoolId,
        long academicYearId,
        long employeeId,
        IEnumerable<TeachableRow> rows)
    {
        // IsMainTeacher is always false here; each row supplies its own class and registration
        // ids, while the school, year and teacher come from the caller.
        return rows
            .Where(r => r.IsSelected && !r.IsAlreadyAssigned)
            .Select(r => new SubjectTeacher
            {
                SchoolId            = schoolId,
                AcademicYearId      = academicYearId,
                ClassId             = r.ClassId,
                SubjectRegistrationId = r.RegistrationId,
                EmployeeId          = employeeId,
                IsMainTeacher       = false
            })
            .ToList();
    }

    /// <summary>
    /// One availability row to change, expressed as what to do rather than as the final state.
    ///
    /// <paramref name="Block"/> true  = a newly blocked period: write a blocked row.
    /// <paramref name="Block"/> false = a freed period: delete the row <paramref name="ClearId"/>.
    ///
    /// Only the cells that actually changed are reported, so an unchanged period is not
    /// written again.
    /// </summary>
    public sealed record AvailabilityChange(int DayOfWeek, long TimeSlotId, bool Block, long? ClearId);

    /// <summary>
    /// Compares each cell's current state with its loaded state. Blocked with no existing id gives
    /// a Block change; available with an existing id gives a clear of that id. Blocked with an id,
    /// or available without one, is unchanged and produces nothing.
    /// </summary>
    public static List<AvailabilityChange> AvailabilityChangesFor(IEnumerable<WizardPeriodCell> cells)
    {
        List<AvailabilityChange> changes = new();
        foreach (WizardPeriodCell cell in cells)
        {
            if (!cell.IsAvailable && cell.ExistingBlockId is null)
            {
                changes.Add(new AvailabilityChange(cell.DayOfWeek, cell.TimeSlotId, Block: true, ClearId: null));
            }
            else if (cell.IsAvailable && cell.ExistingBlockId is { } id)
            {
                changes.Add(new AvailabilityChange(cell.DayOfWeek, cell.TimeSlotId, Block: false, ClearId: id));
            }
        }
        return changes;
    }

    /// <summary>
    /// Writes the plan: any subject still ticked-and-not-held becomes an assignment, and any
    /// changed week cell becomes (or stops being) a blocked <see cref="TeacherAvailability"/>
    /// row. Re-running it is safe: subjects already held are skipped, and an unchanged cell is
    /// not touched at all.
    /// </summary>
    private async Task ApplyAsync()
    {
        // Checked again because the command can still be invoked directly, for example while a
        // load is running.
        if (!CanApply) { return; }

        IsBusy        = true;
        // Messages from a previous attempt are cleared so a retry shows only its own outcome.
        ErrorMessage  = null;
        StatusMessage = null;
        try
        {
            long schoolId   = _schoolContext.CurrentSchoolId;
            long yearId     = _schoolContext.CurrentAcademicYearId;
            EmployeeWithUserDto teacher = _selectedTeacher!;

            // Built from the master list, so ticked rows hidden by the current search are assigned
            // too.
            List<SubjectTeacher> assignments = AssignmentsFor(schoolId, yearId, teacher.EmployeeId, _allSubjects);
            int assigned = 0;
            foreach (SubjectTeacher assignment in assignments)
            {
                // Checking first lets a subject the teacher already holds be left out
                // silently instead of stopping the whole apply on it.
                if (await _teachers.ExistsAsync(schoolId, assignment.SubjectRegistrationId, teacher.EmployeeId))
                {
                    continue;
                }
                await _teachers.InsertAsync(schoolId, assignment);
                assigned++;
            }

            // Only changed cells reach the service, so a re-apply with nothing toggled writes
            // nothing for the week.
            List<AvailabilityChange> changes = AvailabilityChangesFor(Days.SelectMany(d => d.Periods));
            int blocked = 0, freed = 0;
            foreach (AvailabilityChange change in changes)
            {
                if (change.Block)
                {
                    // A Block change always comes from a cell with no existing row, so the service
                    // is asked to write a new unavailable entry for that day and slot.
                    await _availability.SetAsync(schoolId, teacher.EmployeeId, change.DayOfWeek, change.TimeSlotId, false, null);
                    blocked++;
                }
                else if (change.ClearId is { } id)
                {
                    // Freed periods are removed by the row id carried on the cell since BuildWeek,
                    // not looked up again by day and slot.
                    await _availability.ClearAsync(schoolId, id);
                    freed++;
                }
            }

            // Example result: three subjects inserted, two periods blocked and one freed gives "…:
            // 3 subject(s) assigned, 2 period(s) blocked, 1 freed."
            StatusMessage = string.Format(
                _localization.Translate("TeacherWizard_Result", "{0}: {1} subject(s) assigned, {2} period(s) blocked, {3} freed."),
                teacher.FullName, assigned, blocked, freed);

            if (assigned > 0 || blocked > 0 || freed > 0)
            {
                TeacherSetUp?.Invoke(this, EventArgs.Empty);
            }

            // Close with success.
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            // The wizard stays open on failure, so the message can be read and Apply tried again.
            ErrorMessage = string.Format(_localization.Translate("TeacherWizard_Error_Apply", "Could not finish setting the teacher up: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Looks up services that the constructor does not receive and throws when one is missing;
    /// OpenQuickAdd catches that and shows it as an error.
    /// </summary>
    private static T Resolve<T>() where T : class
        => (App.Services.GetService(typeof(T)) as T)
           ?? throw new InvalidOperationException($"{typeof(T).Name} is not registered.");

    #endregion
}
