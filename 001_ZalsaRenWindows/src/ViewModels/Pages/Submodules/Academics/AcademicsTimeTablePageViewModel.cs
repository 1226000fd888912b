/*
 * Backs the timetable editor page. On navigation it loads the current school's slots, groups,
 * teachers, classes and timetables. Once a timetable is chosen it loads that timetable's grid,
 * runs conflict detection and flags every card that clashes or belongs to a group over its weekly
 * load. Every drop goes through DropGroupAsync, which saves through the timetable service, reloads
 * the grid and then writes the outcome to the status line; ShiftDropGroupAsync repeats that drop
 * along the same day. The selected palette row drives the free and occupied slot highlights, which
 * use the loaded entries and the scheduling snapshot cached by the last grid load.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Timetable.Scheduling;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;
using System.Windows;
using System.Windows.Input;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

/// <summary>
/// Academics → TimeTable — the full timetable editor. Every decision it
/// shows comes from the one conflict pipeline the generator shares: the grid
/// highlights offenders with the pipeline's own reasons, Publish is gated on the grid
/// showing no conflicts, and shift-drop reuses <see cref="DropGroupAsync"/>.
/// </summary>
public class AcademicsTimeTablePageViewModel : PlaceholderSubmoduleViewModel, INavigable
{
    /// <summary>
    /// Kept for the refusal messages built after construction; the constructor body itself uses the
    /// parameter directly.
    /// </summary>
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Monday-first day labels; DescribeSlot indexes this list with DayOfWeek - 1, so day 1 maps to
    /// element 0.
    /// </summary>
    public IReadOnlyList<string> DayNames { get; }
    private readonly ITimetableService _timetables;
    private readonly ITimetableTypeRepository _types;
    private readonly ITimeSlotRepository _slotsRepo;
    private readonly ITeachingGroupService _groupsService;
    private readonly IConflictDetectionService _conflictDetection;
    private readonly ITimetableSuggestionService _suggestions;
    private readonly ISchedulingSnapshotLoader _snapshots;
    private readonly IClassRepository _classes;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;

    /// <summary>
    /// Backing field written directly by LoadAsync so that clearing the selection there does not
    /// run the setter's grid reload.
    /// </summary>
    private Timetable? _currentTimetable;
    /// <summary>
    /// Snapshot cached by the last LoadEntriesAsync and passed to the slot suggestion service. It
    /// stays null until a grid has loaded once.
    /// </summary>
    private SchedulingSnapshot? _snapshot;

    public ICommand OpenTimetableManagerCommand { get; }
    public ICommand PublishCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand PreviewTimetableCommand { get; }
    public ICommand ToggleSearchCommand { get; }
    public ICommand OpenTeachingGroupsForGroupCommand { get; }
    public ICommand OpenRoomsCommand { get; }
    public ICommand OpenTimeSlotsCommand { get; }
    public ICommand OpenTeachingGroupsCommand { get; }
    public ICommand OpenTeacherAvailabilityCommand { get; }
    public ICommand OpenSubjectTeachersCommand { get; }
    public ICommand OpenGenerateCommand { get; }

    public AcademicsTimeTablePageViewModel(ILocalizationService localization, ITimetableService timetables, ITimetableTypeRepository types, ITimeSlotRepository slotsRepo, ITeachingGroupService groupsService, IConflictDetectionService conflictDetection, ITimetableSuggestionService suggestions, ISchedulingSnapshotLoader snapshots, IClassRepository classes, ISchoolContext schoolContext, IUserSessionService session) : base(localization, "Submodule_Academics_TimeTable_Title", "Submodule_Academics_TimeTable_Subtitle", "CalendarEdit", "academics.timetable")
    {
        _localization = localization;
        DayNames = ZalsaRen.Windows.Infrastructure.DayNames.MondayFirst(localization);
        _timetables = timetables;
        _types = types;
        _slotsRepo = slotsRepo;
        _groupsService = groupsService;
        _conflictDetection = conflictDetection;
        _suggestions = suggestions;
        _snapshots = snapshots;
        _classes = classes;
        _schoolContext = schoolContext;
        _session = session;
        // One lock object is shared by all bound collections, so WPF can accept changes to them
        // that are made after awaits which may resume off the UI thread.
        var sync = new object();
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Timetables, sync);
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Types, sync);
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Slots, sync);
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Groups, sync);
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Entries, sync);
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(FilterClasses, sync);
        OpenTimetableManagerCommand = new RelayCommand(_ => OpenTimetableManager(), _ => CanManageTimetable);
        // Publish needs an open timetable, the publish permission, a timetable not already
        // published and no flagged card; HasAnyConflicts is re-announced after each grid load so
        // this gate is re-evaluated.
        PublishCommand = new AsyncRelayCommand(_ => SetPublishedAsync(true), _ => HasTimetable && CanPublishTimetable && CurrentTimetable?.IsPublished != true && !HasAnyConflicts);
        // A manual refresh shows the grid overlay, unlike the silent reloads that follow edits.
        RefreshCommand = new AsyncRelayCommand(_ => LoadEntriesAsync(true));
        ToggleSearchCommand = new RelayCommand(_ => ToggleSearch());
        PreviewTimetableCommand = new AsyncRelayCommand(async _ =>
        {
            // The overlay service is optional; with none registered, the preview runs without the
            // busy message.
            var overlay = App.Services.GetService<IReportOverlayService>();
            overlay?.Show(localization.Translate("Report_Timetable_Overlay_Building", "Building timetable…"));
            try
            {
                // Slots are re-read from the repository here rather than taken from Slots, which
                // holds only non-break periods.
                var slots = await _slotsRepo.GetAllAsync(_schoolContext.CurrentSchoolId);
                await Reporting.Hosting.TimetableReports.PreviewGeneralAsync(App.Services, CurrentTimetable!.Name, slots, Entries.Select(e => e.Model).ToList());
            }
            catch (Exception ex)
            {
                // Any failure while building the preview is shown as a warning box, and the
                // finally block still hides the overlay.
                MessageBox.Show(ex.Message, localization.Translate("Report_Timetable_Title", "School timetable"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { overlay?.Hide(); }
        }, _ => HasTimetable && !IsGridBusy);
        // When the command parameter is a long, it is handed to the manager as the group to open;
        // any other parameter opens the window without a preselected group.
        OpenTeachingGroupsForGroupCommand = new RelayCommand(p =>
        {
            var window = App.Services.GetRequiredService<TeachingGroupsManagerWindow>();
            if (window.DataContext is TeachingGroupsManagerViewModel vm && p is long id)
                vm.RequestedGroupId = id;

            window.Owner = System.Windows.Application.Current.MainWindow;
            window.ShowDialog();
        }, _ => CanManageTeachingGroups);
        OpenRoomsCommand = new RelayCommand(_ => ShowWindow<RoomsManagerWindow>(), _ => CanManageRooms);
        OpenTimeSlotsCommand = new RelayCommand(_ => ShowWindow<TimeSlotsManagerWindow>(), _ => CanManageTimeSlots);
        OpenTeachingGroupsCommand = new RelayCommand(_ => ShowWindow<TeachingGroupsManagerWindow>(), _ => CanManageTeachingGroups);
        OpenTeacherAvailabilityCommand = new RelayCommand(_ => ShowWindow<TeacherAvailabilityWindow>(), _ => CanManageTeacherAvailability);
        OpenSubjectTeachersCommand = new RelayCommand(_ => ShowWindow<SubjectTeacherManagerWindow>(), _ => CanManageSubjectTeachers);
        OpenGenerateCommand = new RelayCommand(_ =>
        {
            // ShowWindow blocks until the generator window closes, so the reload below sees
            // whatever the generator saved.
            ShowWindow<TimetableGenerateWindow>();
            _ = LoadEntriesAsync();
        }, _ => CanGenerateTimetable);
    }

    /// <summary>
    /// Reduces a stored teacher name to its first word, which is what the timetable grid
    /// shows. A name without a space is kept whole rather than going blank.
    /// </summary>
    private static string FirstNameOf(string? fullName)
    {
        // Examples: "  Ana Maria " gives "Ana", "Plato" gives "Plato", and null or blank gives an
        // empty string.
        if (string.IsNullOrWhiteSpace(fullName))
            return string.Empty;
        var trimmed = fullName.Trim();
        var space = trimmed.IndexOf(' ');
        return space < 0 ? trimmed : trimmed[..space];
    }

    /// <summary>
    /// These are read from the session on every call, so command CanExecute checks always reflect
    /// the current user's permissions.
    /// </summary>
    public bool CanManageRooms => _session.HasPermission("MANAGE_ROOMS");
    public bool CanManageTimeSlots => _session.HasPermission("MANAGE_TIMESLOTS");
    public bool CanManageTeachingGroups => _session.HasPermission("MANAGE_TEACHING_GROUPS");
    public bool CanManageTeacherAvailability => _session.HasPermission("MANAGE_TEACHER_AVAILABILITY");
    public bool CanManageSubjectTeachers => _session.HasPermission("MANAGE_TEACHING_GROUPS");
    public bool CanGenerateTimetable => _session.HasPermission("GENERATE_TIMETABLE");
    public bool CanPublishTimetable => _session.HasPermission("PUBLISH_TIMETABLE");
    public bool CanManageTimetable => _session.HasPermission("MANAGE_TIMETABLE");
    private static void ShowWindow<TWindow>() where TWindow : Window
    {
        // Windows are resolved from the service container and shown modally over the main window;
        // the call returns only after the dialog closes.
        var window = App.Services.GetRequiredService<TWindow>();
        window.Owner = System.Windows.Application.Current.MainWindow;
        window.ShowDialog();
    }

    /// <summary>
    /// Every arrival on the page runs a full reload, which also clears the open timetable; leaving
    /// the page does nothing.
    /// </summary>
    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    public Timetable? CurrentTimetable
    {
        get => _currentTimetable;
        set
        {
            // The notifications and the reload below run whether or not SetField reports a change,
            // so assigning the same timetable again reloads its grid.
            SetField(ref _currentTimetable, value);
            OnPropertyChanged(nameof(HasTimetable));
            OnPropertyChanged(nameof(ShowGrid));
            OnPropertyChanged(nameof(ShowTimetablePrompt));
            // A newly chosen timetable loads its grid behind the overlay without being awaited;
            // clearing the selection empties the grid at once.
            if (_currentTimetable is not null)
                _ = LoadEntriesAsync(true);
            else
            {
                Entries.Clear();
                OnPropertyChanged(nameof(ShowGrid));
                OnPropertyChanged(nameof(ShowGridOverlay));
            }
        }
    }

    public bool HasTimetable => _currentTimetable is not null;

    #region Group search / filter

    /// <summary>
    /// After a load the first element is always ClassFilterVm.All, followed by the classes that
    /// teaching groups cover.
    /// </summary>
    public ObservableRangeCollection<ClassFilterVm> FilterClasses { get; } = [];

    /// <summary>
    /// Maps a teaching group id to the ids of its member classes. A group with no members has no
    /// key, so it drops out whenever a specific class is selected.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _classIdsByGroup = new();

    private string _groupSearch = string.Empty;
    public string GroupSearch
    {
        get => _groupSearch;
        // FilteredRows is computed on read, so announcing it makes the palette re-run the filter.
        set { SetField(ref _groupSearch, value); OnPropertyChanged(nameof(FilteredRows)); }
    }

    private ClassFilterVm? _selectedFilterClass;
    public ClassFilterVm? SelectedFilterClass
    {
        get => _selectedFilterClass;
        set { SetField(ref _selectedFilterClass, value); OnPropertyChanged(nameof(FilteredRows)); }
    }
    private bool _isSearchExpanded;
    public bool IsSearchExpanded
    {
        get => _isSearchExpanded;
        private set { SetField(ref _isSearchExpanded, value); OnPropertyChanged(nameof(IsClassFilterVisible)); }
    }
    /// <summary>
    /// The class picker is hidden while the search box is open, and the two swap places on each
    /// toggle.
    /// </summary>
    public bool IsClassFilterVisible => !_isSearchExpanded;
    public void ToggleSearch()
    {
        // Collapsing clears the search text, so a hidden search never keeps filtering the palette.
        if (_isSearchExpanded)
        {
            GroupSearch = string.Empty;
            IsSearchExpanded = false;
            return;
        }
        // Opening the search resets the class filter to its first entry, normally All, so the
        // search covers every group; All is also the fallback when the list is empty.
        SelectedFilterClass = FilterClasses.FirstOrDefault() ?? ClassFilterVm.All;
        IsSearchExpanded = true;
    }

    #endregion

    #region Sprint 5.0

    private PaletteRowVm? _selectedRow;
    public PaletteRowVm? SelectedRow
    {
        get => _selectedRow;
        // Each selection change recomputes the slot highlights without being awaited.
        set { SetField(ref _selectedRow, value); OnPropertyChanged(nameof(SelectedGroup)); _ = ComputeAvailableSlotsAsync(); }
    }
    public TeachingGroup? SelectedGroup => _selectedRow?.Group;

    /// <summary>One entry per palette line the picker should offer. A group with
    /// several teachers yields several entries; a group with no teacher yields one
    /// <c>TeacherId == null</c> entry. Rebuilt whenever <see cref="Groups"/> or
    /// <see cref="_teachersByGroup"/> change.</summary>
    private IReadOnlyList<PaletteRowVm> _paletteRows = Array.Empty<PaletteRowVm>();

    /// <summary>Rebuilds <see cref="_paletteRows"/> from the already-loaded
    /// <see cref="Groups"/> + <see cref="_teachersByGroup"/>. No DB call: <c>LoadAsync</c>
    /// loads groups, teachers and classes already, so this just reshapes what's in memory.</summary>
    private void RebuildPaletteRows()
    {
        // A group with teachers A and B gives two rows, one per teacher; a group with none gives
        // one row with a null teacher and an empty name.
        var rows = new List<PaletteRowVm>(Groups.Count);
        foreach (var group in Groups)
        {
            var teachers = _teachersByGroup.GetValueOrDefault(group.Id);
            if (teachers is null || teachers.Count == 0)
            {
                rows.Add(new PaletteRowVm(group, null, string.Empty));
                continue;
            }
            foreach (var teacher in teachers)
                rows.Add(new PaletteRowVm(group, teacher.TeacherId, DisplayNameOf(teacher)));
        }
        _paletteRows = rows;
    }

    /// <summary>A teacher's display name for the picker: the stored first name when there
    /// is one, otherwise the first word of the teacher's full name.</summary>
    private static string DisplayNameOf(TeachingGroupTeacher teacher)
    {
        // A stored first name wins; otherwise the first word of the full name is used, through
        // FirstNameOf.
        if (!string.IsNullOrWhiteSpace(teacher.TeacherFirstName))
            return teacher.TeacherFirstName.Trim();
        return FirstNameOf(teacher.TeacherName);
    }
    /// <summary>
    /// Teachers per group id, filled by LoadAsync with at most one entry per teacher id (the first
    /// one seen).
    /// </summary>
    private readonly Dictionary<long, List<TeachingGroupTeacher>> _teachersByGroup = new();
    public IReadOnlyList<PaletteRowVm> FilteredRows
    {
        get
        {
            // An entry whose ClassId is null applies no class filter; otherwise only rows whose
            // group has a member in that class remain.
            IEnumerable<PaletteRowVm> q = _paletteRows;
            if (_selectedFilterClass?.ClassId is { } cid)
                q = q.Where(r => _classIdsByGroup.TryGetValue(r.Group.Id, out var s) && s.Contains(cid));
            // Search text matches the group name, the group code (a missing code counts as empty)
            // or the teacher display name, ignoring case; for example "mat" matches a group named
            // "Mathematics 7".
            if (!string.IsNullOrWhiteSpace(_groupSearch))
                q = q.Where(r => r.Group.Name.Contains(_groupSearch, StringComparison.OrdinalIgnoreCase)
                                  || (r.Group.Code ?? string.Empty).Contains(_groupSearch, StringComparison.OrdinalIgnoreCase)
                                  || r.TeacherName.Contains(_groupSearch, StringComparison.OrdinalIgnoreCase));
            // With no filter applied, the palette list itself is returned; a filtered sequence
            // that is not already a list is materialized with ToList.
            return q as IReadOnlyList<PaletteRowVm> ?? q.ToList();
        }
    }

    #endregion

    /// <summary>True when any card shows a red conflict. Drives <see cref="PublishCommand"/>.</summary>
    public bool HasAnyConflicts => Entries.Any(e => e.HasConflict);

    #region Status line state

    /// <summary>
    /// Initial text until the first grid load or edit replaces it.
    /// </summary>
    private string _statusMessage = "Ready.";

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    /// <summary>
    /// Set for the whole page reload; while it is set the grid and prompt are hidden and the page
    /// loader shows.
    /// </summary>
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            SetField(ref _isBusy, value);
            OnPropertyChanged(nameof(IsGridBusy));
            OnPropertyChanged(nameof(ShowGrid));
            OnPropertyChanged(nameof(ShowGridOverlay));
            OnPropertyChanged(nameof(ShowPageLoader));
            OnPropertyChanged(nameof(ShowTimetablePrompt));
        }
    }

    /// <summary>
    /// Set only for grid reloads that ask for the loader; the grid stays visible underneath the
    /// overlay.
    /// </summary>
    private bool _isLoadingEntries;
    public bool IsLoadingEntries
    {
        get => _isLoadingEntries;
        private set
        {
            SetField(ref _isLoadingEntries, value);
            OnPropertyChanged(nameof(IsGridBusy));
            OnPropertyChanged(nameof(ShowGrid));
            OnPropertyChanged(nameof(ShowGridOverlay));
        }
    }
    /// <summary>
    /// Example: with a timetable open and entries loading, ShowGrid and ShowGridOverlay are both
    /// true; during a page reload only ShowPageLoader is true.
    /// </summary>
    public bool IsGridBusy => _isBusy || _isLoadingEntries;
    public bool ShowGrid => HasTimetable && !_isBusy;
    public bool ShowGridOverlay => HasTimetable && _isLoadingEntries;
    public bool ShowPageLoader => _isBusy;
    public bool ShowTimetablePrompt => !HasTimetable && !_isBusy;

    #endregion

    /// <summary>1-based day-of-week indexes Mon..Sun (1..7).</summary>
    public IReadOnlyList<int> Days { get; } = Enumerable.Range(1, 7).ToArray();

    #region Data
    public ObservableRangeCollection<Timetable> Timetables { get; } = new();
    public ObservableRangeCollection<TimetableType> Types { get; } = new();
    public ObservableRangeCollection<TimeSlot> Slots { get; } = new();
    public ObservableRangeCollection<TeachingGroup> Groups { get; } = new();
    public ObservableRangeCollection<TimetableEntryCardVm> Entries { get; } = new();
    #endregion

    #region Sprint 5.3: palette highlight sets
    /// <summary>
    /// Cells where the selected palette row may go, as (day, slot id) pairs. The set is replaced
    /// wholesale on each computation, never edited in place.
    /// </summary>
    private HashSet<(int Day, long SlotId)> _availableSlotsForGroup = new();
    public HashSet<(int Day, long SlotId)> AvailableSlotsForGroup
    {
        get => _availableSlotsForGroup;
        private set => _availableSlotsForGroup = value;
    }
    /// <summary>
    /// Cells already holding the selected group. This set raises no notification of its own; it is
    /// assigned before AvailableSlotsForGroup is announced, so a listener reacting to that
    /// notification sees both new sets.
    /// </summary>
    private HashSet<(int Day, long SlotId)> _occupiedSlotsForGroup = new();
    public HashSet<(int Day, long SlotId)> OccupiedSlotsForGroup
    {
        get => _occupiedSlotsForGroup;
        private set => _occupiedSlotsForGroup = value;
    }
    #endregion

    #region Loaders

    /// <summary>
    /// Rebuilds the class filter: the classes covered by the school's teaching groups,
    /// ordered by class code. A filter entry that survived the reload stays selected;
    /// otherwise the open timetable's class is chosen, and failing that All.
    /// </summary>
    private async Task LoadClassFilterAsync(long schoolId)
    {
        // The map is rebuilt from scratch because group membership may have changed since the last
        // load.
        _classIdsByGroup.Clear();
        foreach (var member in await _groupsService.GetAllMembersAsync(schoolId))
        {
            if (!_classIdsByGroup.TryGetValue(member.TeachingGroupId, out var set))
                _classIdsByGroup[member.TeachingGroupId] = set = new HashSet<long>();
            set.Add(member.ClassId);
        }
        // Only classes reached by at least one group get a filter entry, so no class filter can
        // leave the palette empty by having no groups.
        var covered = _classIdsByGroup.Values.SelectMany(s => s).ToHashSet();

        // The selected class id is captured before the list is replaced, because replacing it
        // removes the old entry objects.
        var previous = _selectedFilterClass?.ClassId;
        var classes = await _classes.GetClassesAsync(schoolId);
        FilterClasses.ReplaceAll(new[] { ClassFilterVm.All }.Concat(classes
            .Where(c => covered.Contains(c.Id))
            .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase)
            .Select(c => new ClassFilterVm(c.Id, c.ClassDisplay))));
        var openTimetableClass = CurrentTimetable?.ClassId;
        // Fallback order: the previously selected class if it still exists, then the open
        // timetable's class, then All. The backing field is written directly, so the caller
        // announces FilteredRows afterwards.
        _selectedFilterClass = FilterClasses.FirstOrDefault(f => f.ClassId == previous)
            ?? FilterClasses.FirstOrDefault(f => f.ClassId == openTimetableClass)
            ?? ClassFilterVm.All;
        OnPropertyChanged(nameof(SelectedFilterClass));
    }

    /// <summary>Reloads everything for the current school/year -- invoked on
    /// navigation.</summary>
    private async Task LoadAsync()
    {
        // IsBusy is cleared in the finally block, so a failed load still brings the page out of
        // its loading state.
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            // System types are ensured before the types are listed, so the list always includes
            // them.
            await _types.EnsureSystemTypesAsync(schoolId);
            Types.ReplaceAll(await _types.GetAllAsync(schoolId));
            // Breaks are left out and periods are ordered by SlotOrder, which gives the grid its
            // rows.
            Slots.ReplaceAll((await _slotsRepo.GetAllAsync(schoolId))
                .Where(s => !s.IsBreak)
                .OrderBy(s => s.SlotOrder));
            Groups.ReplaceAll((await _groupsService.GetAllAsync(schoolId, yearId))
                .OrderBy(g => g.Name));
            _teachersByGroup.Clear();
            // Teachers are grouped per teaching group and de-duplicated by teacher id, keeping the
            // first occurrence, so a teacher appears once per group in the palette.
            foreach (var byGroup in (await _groupsService.GetAllTeachersAsync(schoolId)).GroupBy(t => t.TeachingGroupId))
                _teachersByGroup[byGroup.Key] = byGroup.GroupBy(t => t.TeacherId).Select(g => g.First()).ToList();
            // The palette must be rebuilt before FilteredRows is announced below, because the
            // filter reads _paletteRows.
            RebuildPaletteRows();
            await LoadClassFilterAsync(schoolId);
            OnPropertyChanged(nameof(FilteredRows));
            Timetables.ReplaceAll(await _timetables.ListAsync(schoolId));
            // The selection is cleared through the field so no grid load starts, and the user
            // picks a timetable afresh after every reload.
            _currentTimetable = null;
            OnPropertyChanged(nameof(CurrentTimetable));
            OnPropertyChanged(nameof(HasTimetable));
            OnPropertyChanged(nameof(ShowGrid));
            OnPropertyChanged(nameof(ShowTimetablePrompt));
            Entries.Clear();
        }
        finally { IsBusy = false; }
    }

    /// <summary>Reloads the grid for <see cref="CurrentTimetable"/> and re-runs conflict
    /// detection over the loaded entries -- <see cref="TimetableEntryCardVm.HasConflict"/>
    /// is a stored-per-card flag here, not re-derived live from the bound source.</summary>
    public async Task LoadEntriesAsync(bool useLoader = false)
    {
        // Callers that pass false, such as edits, reload silently and then set their own status
        // text.
        if (useLoader) IsLoadingEntries = true;
        try
        {
            if (CurrentTimetable is null)
            {
                // With no timetable there is nothing to validate; the grid is emptied and the
                // status line is left unchanged.
                Entries.ReplaceAllWithNothing();
                return;
            }
            var schoolId = _schoolContext.CurrentSchoolId;
            var timetableId = CurrentTimetable.Id;
            // Weekly loads are read from Groups here, before the work moves to the thread pool, so
            // the bound collection is only read on the calling thread.
            var loadLimits = Groups
                .Where(g => g.WeeklyLoad.HasValue)
                .ToDictionary(g => g.Id, g => g.WeeklyLoad!.Value);

            var (viewModels, conflicts, overloadCount, snapshot) = await Task.Run(async () =>
            {
                // The grid rows, a fresh snapshot and the full conflict pipeline are all run off
                // the UI thread.
                var rows = await _timetables.GetGridAsync(schoolId, timetableId);
                var snapshot = await _snapshots.LoadAsync(schoolId);
                var conflicts = await _conflictDetection.ValidateTimetableAsync(schoolId, timetableId, snapshot);

                // Only conflicts that name an offending entry can mark a card; any others still
                // count toward the status line.
                var conflictedIds = conflicts.Where(c => c.OffendingEntryId.HasValue).Select(c => c.OffendingEntryId!.Value).ToHashSet();

                // Overload counts every row of the group across the whole week. Example: a group
                // with WeeklyLoad 4 and 5 rows is overloaded, so all 5 of its cards are flagged. A
                // group with no WeeklyLoad is never overloaded.
                var groupCounts = rows.GroupBy(r => r.TeachingGroupId).ToDictionary(g => g.Key, g => g.Count());
                var overloadedGroupIds = loadLimits
                    .Where(kv => groupCounts.GetValueOrDefault(kv.Key, 0) > kv.Value)
                    .Select(kv => kv.Key)
                    .ToHashSet();

                var vms = rows.Select(r => new TimetableEntryCardVm(r)
                {
                    HasConflict = conflictedIds.Contains(r.Id) || overloadedGroupIds.Contains(r.TeachingGroupId),
                    ScheduledTeacherName = FirstNameOf(r.TeacherName)
                }).ToList();
                return (vms, conflicts, overloadedGroupIds.Count, snapshot);
            });
            // A newer selection owns the grid now; this older result is dropped.
            if (CurrentTimetable?.Id != timetableId)
                return;
            // The new snapshot is cached for ComputeAvailableSlotsAsync and for later selection
            // changes.
            _snapshot = snapshot;

            Entries.ReplaceAll(viewModels);

            // ONE place decides the status wording, from the one truth the grid and the
            // Publish gate render — the pipeline's own count — plus any weekly-load overage
            // the pipeline cannot report (load is a presentation-side measure).
            var errorCount = conflicts.Count(c => c.Severity == Library.Services.Timetable.ConflictSeverity.Error);
            // Example: 2 errors and 1 overloaded group give "2 error(s), 1 overloaded group(s) —
            // cannot publish."; warnings alone only report their count.
            var warningCount = conflicts.Count(c => c.Severity == Library.Services.Timetable.ConflictSeverity.Warning);
            if (errorCount + overloadCount > 0)
                StatusMessage = $"{errorCount} error(s), {overloadCount} overloaded group(s) — cannot publish.";
            else if (warningCount > 0)
                StatusMessage = $"{warningCount} warning(s).";
            else
                StatusMessage = $"Loaded {Entries.Count} entries.";

            // Announced after the entries are replaced, so the Publish gate is re-evaluated
            // against the new flags.
            OnPropertyChanged(nameof(HasAnyConflicts));
            // The highlights are recomputed against the new entries and snapshot before the loader
            // is hidden.
            await ComputeAvailableSlotsAsync();
        }
        finally
        {
            if (useLoader)
            {
                // The loader is hidden only after the dispatcher has had a chance to render the
                // new grid.
                await YieldUntilPaintedAsync();
                IsLoadingEntries = false;
            }
        }
    }

    /// <summary>Lets the dispatcher render the freshly loaded grid before the loader is hidden.</summary>
    private static Task YieldUntilPaintedAsync()
    {
        // With no running Application there is nothing to wait for, so the task completes at once.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return Task.CompletedTask;
        // An empty callback at Background priority runs only after layout and render work already
        // queued at higher priority.
        return dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background).Task;
    }

    private async Task ComputeAvailableSlotsAsync()
    {
        // The busy scope is disposed when the method returns, after both sets have been published.
        using var busy = Busy.Begin();
        var available = new HashSet<(int, long)>();
        var occupied = new HashSet<(int, long)>();

        // The row is captured once so that a selection change during the await cannot mix two
        // groups' results.
        var row = _selectedRow;
        if (row is not null && CurrentTimetable is not null)
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var timetableId = CurrentTimetable.Id;
            // Occupied cells come from the loaded cards, not from the database.
            foreach (var e in Entries)
            {
                if (e.Model.TeachingGroupId == row.GroupId)
                    occupied.Add((e.DayOfWeek, e.TimeSlotId));
            }

            var snapshot = _snapshot;
            // Null room and day and slot 0 are passed along with the cached snapshot, which is
            // null if no grid has loaded yet; the returned cells become the highlight set.
            var suggestions = await Task.Run(() => _suggestions.SuggestSlotsAsync(schoolId, timetableId, row.GroupId, row.TeacherId, null, 0, 0, snapshot));
            foreach (var suggestion in suggestions)
                available.Add((suggestion.DayOfWeek, suggestion.TimeSlotId));
        }

        // With no selected row or no timetable, both sets become empty and the highlights clear.
        AvailableSlotsForGroup = available;
        OccupiedSlotsForGroup = occupied;
        OnPropertyChanged(nameof(AvailableSlotsForGroup));
    }

    #endregion

    #region Mutations

    /// <summary>
    /// Opens the Timetable window — the catalogue of timetables — and reloads the page
    /// once it closes.
    /// </summary>
    private void OpenTimetableManager()
    {
        // ShowWindow blocks until the manager closes, so the full reload picks up added, renamed
        // or removed timetables.
        ShowWindow<TimetableManagerWindow>();
        _ = LoadAsync();
    }

    private async Task SetPublishedAsync(bool publish)
    {
        // The null check runs inside the busy scope, so the scope is opened and closed even when
        // there is no timetable.
        using var busy = Busy.Begin();
        if (CurrentTimetable is null) return;
        if (publish)
            await _timetables.PublishAsync(_schoolContext.CurrentSchoolId, CurrentTimetable.Id);
        else
            await _timetables.UnpublishAsync(_schoolContext.CurrentSchoolId, CurrentTimetable.Id);
        // The in-memory timetable is updated only after the service call returns, which turns the
        // Publish gate off without another load.
        CurrentTimetable.IsPublished = publish;
        OnPropertyChanged(nameof(CurrentTimetable));
        StatusMessage = publish ? "Timetable published." : "Timetable unpublished.";
    }

    public async Task<bool> DeleteEntryAsync(long entryId)
    {
        try
        {
            // The grid reloads only when the service reports a deletion; on false the page is left
            // as it was.
            var ok = await _timetables.DeleteEntryAsync(_schoolContext.CurrentSchoolId, entryId);
            if (ok) await LoadEntriesAsync();
            return ok;
        }
        catch (ConcurrencyConflictException ex)
        {
            // The grid is reloaded before the message is set, because LoadEntriesAsync writes its
            // own status text and would otherwise overwrite it.
            await LoadEntriesAsync();
            StatusMessage = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure also reloads the grid first and then shows the exception text.
            await LoadEntriesAsync();
            StatusMessage = $"Could not delete the lesson — the change was rolled back and no timetable was modified. {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// The single drop path: a copy (<paramref name="movingEntryId"/> null -- a fresh
    /// lesson from the palette) or a shift (set -- an existing card being dragged to
    /// another slot). A fresh lesson takes <paramref name="teacherId"/> when given,
    /// otherwise the group's main teacher first, then the configured order.
    /// <see cref="ITimetableService.SaveEntryAsync"/> decides whether the placement
    /// stands. Callers own the spinner.
    /// </summary>
    public async Task<SaveEntryResult?> DropGroupAsync(long teachingGroupId, int day, long timeSlotId, long? movingEntryId = null, long? teacherId = null)
    {
        // Null means nothing was attempted or the save threw; a refused placement still returns
        // its result.
        if (CurrentTimetable is null) return null;
        var schoolId = _schoolContext.CurrentSchoolId;

        TimetableEntry candidate;
        if (movingEntryId.HasValue)
        {
            // A move re-reads the stored entry and changes only its day and slot, keeping its
            // teacher and room; an entry that no longer exists ends the drop with null.
            var existing = await _timetables.GetEntryAsync(schoolId, movingEntryId.Value);
            if (existing is null) return null;
            existing.DayOfWeek = day;
            existing.TimeSlotId = timeSlotId;
            candidate = existing;
        }
        else
        {
            // With no explicit teacher, the main teacher wins and then the lowest SortOrder; a
            // group with no teachers gives a null TeacherId.
            var chosenTeacherId = teacherId ?? (await _groupsService.GetTeachersAsync(schoolId, teachingGroupId))
                .OrderByDescending(t => t.IsMainTeacher).ThenBy(t => t.SortOrder)
                .FirstOrDefault()?.TeacherId;
            candidate = new TimetableEntry
            {
                TimetableId = CurrentTimetable.Id,
                DayOfWeek = day,
                TimeSlotId = timeSlotId,
                TeachingGroupId = teachingGroupId,
                TeacherId = chosenTeacherId,
                EntryType = "Lesson",
            };
        }

        SaveEntryResult result;
        try
        {
            // The service decides whether the placement stands. Its refusal arrives as an
            // unsuccessful result, while concurrency and other failures arrive as exceptions.
            result = await _timetables.SaveEntryAsync(schoolId, candidate);
        }
        catch (ConcurrencyConflictException ex)
        {
            await LoadEntriesAsync();
            StatusMessage = ex.Message;
            return null;
        }
        catch (Exception ex)
        {
            await LoadEntriesAsync();
            StatusMessage = $"Could not place the lesson — the change was rolled back and no timetable was modified. {ex.Message}";
            return null;
        }

        // The grid is reloaded before either report, so the messages below replace the reload's
        // status text.
        await LoadEntriesAsync();
        if (result.Success)
        {
            // A move passes 0, which makes ReportJointOutcome skip the combined-group hint.
            ReportJointOutcome(result, movingEntryId.HasValue ? 0 : teachingGroupId);
            return result;
        }

        await ReportRefusalAsync(result, candidate);
        return result;
    }

    /// <summary>
    /// Why a lesson could not be placed, in plain words, plus up to three nearby free
    /// alternatives the user can try instead — the status line names the clash and then
    /// lists the suggested slots.
    /// </summary>
    private async Task ReportRefusalAsync(SaveEntryResult result, TimetableEntry candidate)
    {
        using var busy = Busy.Begin();
        // The first error-severity conflict message explains the refusal; the translated generic
        // text covers a refusal without one.
        var reason = result.Conflicts.FirstOrDefault(c => c.Severity == ConflictSeverity.Error)?.Message
                     ?? _localization.Translate("AcaTimetable_Refused_Generic", "That lesson cannot go here.");
        var alternatives = Array.Empty<string>();
        try
        {
            // Suggestions are searched around the refused day, slot, teacher and room, at most
            // three of them.
            var suggestions = await _suggestions.SuggestSlotsAsync(
                _schoolContext.CurrentSchoolId, candidate.TimetableId,
                candidate.TeachingGroupId, candidate.TeacherId, candidate.RoomId, candidate.DayOfWeek, candidate.TimeSlotId, maxResults: 3);
            alternatives = suggestions.Select(DescribeSlot).ToArray();
        }
        catch (Exception) { /* alternatives are a nicety — the refusal stands alone */ }
        // Example: a refusal with two alternatives becomes the reason followed by "Try instead:
        // <day> <slot>, <day> <slot>."
        StatusMessage = alternatives.Length == 0
            ? reason
            : reason + " " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _localization.Translate("AcaTimetable_Refused_TryInstead", "Try instead: {0}."), string.Join(", ", alternatives));
    }

    private string DescribeSlot(Library.Services.Timetable.SlotSuggestion suggestion)
    {
        // Day values outside 1 to 7 give an empty day name instead of an index error.
        var day = suggestion.DayOfWeek is >= 1 and <= 7
            ? DayNames[suggestion.DayOfWeek - 1]
            : string.Empty;
        var slot = Slots.FirstOrDefault(s => s.Id == suggestion.TimeSlotId)?.Name ?? string.Empty;
        // A slot id not found among the non-break Slots leaves just the day name; for example day
        // 2 with slot "P3" gives the second day name followed by "P3".
        return string.IsNullOrWhiteSpace(slot) ? day : $"{day} {slot}".Trim();
    }

    /// <summary>
    /// Lands the verdict where the work was asked for, in words the department lead
    /// can act on: joint lessons that landed on the detected siblings, and — when a
    /// fresh lesson of a combined group was placed here only — why the other classes
    /// were not reached and what unblocks it.
    /// </summary>
    private void ReportJointOutcome(SaveEntryResult result, long droppedGroupId)
    {
        // A count above one means the save also placed the lesson on sibling class timetables.
        // Example: 3 classes with one skipped gives the placed count and the skipped names.
        if (result.JointClassCount > 1)
        {
            var skipped = result.JointSkipped;
            StatusMessage = skipped is { Count: > 0 }
                ? $"Joint lesson placed on {result.JointClassCount} class timetables. " +
                  $"Skipped (already busy at this period): {string.Join(", ", skipped)}."
                : $"Joint lesson placed on {result.JointClassCount} class timetables.";
            return;
        }

        if (droppedGroupId <= 0) return; // a move, not a fresh lesson
        // Only combined-class groups get the hint; for any other group the status keeps the text
        // from the grid reload.
        if (Groups.FirstOrDefault(g => g.Id == droppedGroupId)?.IsCombinedClasses != true) return;
        // The wording depends on whether the open timetable has a class, since siblings can only
        // be found from that class.
        StatusMessage = CurrentTimetable?.ClassId is not null
            ? "Placed here only — no timetable was found for the group's other classes. " +
              "Create one per class and assign its class under Manage."
            : "Placed here only — this timetable has no class assigned, so the other classes in " +
              "the group could not be found. Set the class under Manage to schedule them together.";
    }

    /// <summary>
    /// Shift-drop: drop a group, then keep dropping it on the following periods of the
    /// same day while they are free, until the group's weekly load is met or a break or
    /// an occupied period is reached. Each placement re-runs the whole conflict pipeline
    /// through <see cref="DropGroupAsync"/>.
    /// </summary>
    public async Task ShiftDropGroupAsync(long groupId, int firstDay, long firstSlotId, long? teacherId = null)
    {
        if (CurrentTimetable is null) return;
        // The first drop always goes ahead; the extension below runs only for a group with a
        // WeeklyLoad.
        await DropGroupAsync(groupId, firstDay, firstSlotId, teacherId: teacherId);

        if (Groups.FirstOrDefault(g => g.Id == groupId)?.WeeklyLoad is not { } total)
            return;

        // This counts the group's cards across the whole week after the first drop's reload.
        // Example: load 4 with 2 cards gives 2 more periods to try.
        var remaining = total - Entries.Count(e => e.Model.TeachingGroupId == groupId);
        if (remaining <= 0) return;

        // Slots are re-read including breaks, so a break between periods ends the run rather than
        // being skipped.
        var allSlots = (await _slotsRepo.GetAllAsync(_schoolContext.CurrentSchoolId))
            .OrderBy(s => s.SlotOrder)
            .ToList();

        var firstIndex = allSlots.FindIndex(s => s.Id == firstSlotId);
        // A first slot not found in the list stops the extension after the single drop.
        if (firstIndex < 0) return;

        for (var i = firstIndex + 1; i < allSlots.Count && remaining > 0; i++)
        {
            var slot = allSlots[i];
            if (slot.IsBreak) break;
            // A period holding any card on that day stops the run, whatever group the card belongs
            // to; each DropGroupAsync reloads Entries, so this check sees the previous placement.
            if (Entries.Any(e => e.DayOfWeek == firstDay && e.TimeSlotId == slot.Id)) break;

            await DropGroupAsync(groupId, firstDay, slot.Id, teacherId: teacherId);
            // One is subtracted for each attempted drop, whether or not the service accepted it.
            remaining--;
        }
    }
    
    #endregion
}
