/*
 * Loads the current school and year's teaching groups, group memberships, classes, subject
 * registrations and employees into memory, then filters and pages the group list on the client.
 * Selecting a group fills the editor fields at once and then loads its members, teachers and
 * qualified-teacher result in the background. That background load runs in a fixed order: the
 * subject list comes from the member classes, and the teacher dropdown comes from the subject.
 * Every write goes through ITeachingGroupService and is followed by a reload, except that deleting
 * a group other than the one being edited only drops its row from the list. A full reload
 * (LoadAsync) rebuilds all shared caches and ends with a group selected or a blank new-group
 * editor. A selection reload (LoadSelectionAsync) refreshes only the editor tabs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Timetable.Scheduling;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Manages Teaching Groups — the entities that drive timetable scheduling.
/// Two-pane layout: a searchable, paged group list on the left, and a
/// tabbed editor on the right with Details, Classes (members), and
/// Teachers tabs. All data is loaded on InitializeAsync and after each change;
/// client-side filtering and paging keeps interactions instant.
/// </summary>
public partial class TeachingGroupsManagerViewModel : ViewModelBase
{
    private readonly ITeachingGroupService _service;
    private readonly IClassRepository _classes;
    private readonly IEmployeeRepository _employees;
    private readonly ISubjectRegistrationRepository _subjectReg;
    private readonly ISchoolContext _schoolContext;

    /// <summary>
    /// Fallback labels used when a class id is missing from _classById or a teacher id is missing
    /// from the sync candidates.
    /// </summary>
    private const string UnknownClassLabel = "(class no longer available)";
    private const string UnknownTeacherLabel = "(unknown teacher)";

    /// <summary>
    /// Set by the parent list view before InitializeAsync when a specific group
    /// should open in edit mode (e.g. coming back from the timetable).
    /// </summary>
    public long? RequestedGroupId { get; set; }

    /// <summary>Page size for the group list.</summary>
    public const int PageSize = 50;

    /// <summary>
    /// Groups holds every group for the current school and year, sorted by name. PagedGroups is the
    /// slice of the filtered matches that is on screen.
    /// </summary>
    public ObservableCollection<TeachingGroup> Groups { get; } = new();
    public ObservableCollection<TeachingGroup> PagedGroups { get; } = new();
    public ObservableCollection<ClassFilterVm> FilterClasses { get; } = new();
    /// <summary>
    /// Holds every class, inactive ones included, so members and candidates that point at an
    /// inactive class still get a code. AvailableClasses offers only active classes for adding.
    /// </summary>
    private readonly Dictionary<long, Class> _classById = new();
    public ObservableCollection<ClassPickVm> AvailableClasses { get; } = new();
    public ObservableCollection<MemberRowVm> Members { get; } = new();
    public ObservableCollection<GroupTeacherRowVm> Teachers { get; } = new();
    public ObservableCollection<TeacherCandidateVm> TeacherCandidates { get; } = new();
    public ObservableCollection<SubjectRegistrationDetailDto> AvailableSubjects { get; } = new();

    // Cached on load so the subject and teacher lists filter client-side
    // without reloading from the DB. Subjects are derived from this + member classes.
    private List<SubjectRegistrationDetailDto> _allRegs = new();
    /// <summary>
    /// Refilled in place on each load, whereas _allRegs is replaced with a new list. The list is
    /// sorted by last name, then first name.
    /// </summary>
    private readonly List<EmployeeWithUserDto> _allEmployees = new();

    /// <summary>
    /// The fixed vocabulary the Group Type control offers.
    /// </summary>
    public IReadOnlyList<string> GroupTypes { get; } = new[]
    {
        "SingleClass",
        "CombinedClasses",
        "SubjectGroup",
        "ElectiveGroup",
        "ScienceGroup",
        "ExamGroup",
        "LabGroup",
    };

    // ----- List state -----

    private string _groupSearch = string.Empty;
    /// <summary>
    /// Every change re-runs ApplyFilters, even when the value is unchanged, so typing always jumps
    /// back to the first page.
    /// </summary>
    public string GroupSearch
    {
        get => _groupSearch;
        set { SetField(ref _groupSearch, value); ApplyFilters(); }
    }

    /// <summary>
    /// Whitespace-only text counts as no search, which matches how IsSearchMatch treats it.
    /// </summary>
    public bool HasGroupSearch => !string.IsNullOrWhiteSpace(_groupSearch);

    private ClassFilterVm _selectedFilterClass = ClassFilterVm.All;
    /// <summary>
    /// Changing the class filter re-filters the list and resets paging to page one.
    /// </summary>
    public ClassFilterVm SelectedFilterClass
    {
        get => _selectedFilterClass;
        set { SetField(ref _selectedFilterClass, value); ApplyFilters(); }
    }

    /// <summary>
    /// True when the text search or the class filter is active. Drives the
    /// "Clear filters" button and the filtered count line.
    /// </summary>
    public bool HasAnyFilter => HasGroupSearch || HasClassFilter;

    /// <summary>True when filters are applied but nothing matched.</summary>
    public bool HasNoSearchMatches => HasAnyFilter && _matches.Count == 0;

    // The groups that pass the search and class filter, refreshed by ApplyFilters.
    private List<TeachingGroup> _matches = new();

    /// <summary>
    /// Case-insensitive substring match against the group's Code or Name, with null values treated
    /// as empty. The term is trimmed first, so " 7a " matches the code "7A-MATH".
    /// </summary>
    private bool IsSearchMatch(TeachingGroup g)
    {
        if (string.IsNullOrWhiteSpace(_groupSearch))
            return true;

        var term = _groupSearch.Trim();
        return (g.Code ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)
            || (g.Name ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every group passes when the filter is null or has no class id.
    /// </summary>
    private bool IsClassMatch(TeachingGroup g)
    {
        var filter = _selectedFilterClass?.ClassId;
        if (filter is not { } classId) return true;

        // Groups whose membership we haven't cached can't be ruled out
        // reliably - prefer a false positive over hiding a real match.
        return !_classIdsByGroup.TryGetValue(g.Id, out var ids)
            || ids.Count == 0
            || ids.Contains(classId);
    }

    /// <summary>
    /// Maps a group id to its member class ids. It is filled only by LoadAsync, so members added or
    /// removed in the Classes tab reach the class filter only after the next full load.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _classIdsByGroup = new();

    /// <summary>
    /// With any filter active this shows "matches of total", for example "12 of 80". Otherwise it
    /// shows "1 group" for one group and "{n} groups" for any other count, including "0 groups".
    /// </summary>
    public string GroupCountSummary
    {
        get
        {
            var total = Groups.Count;
            if (HasAnyFilter)
                return string.Format(
                    Localize("TeachingGroups_Count_Filtered", "{0} of {1}"),
                    _matches.Count, total);
            return total switch
            {
                1 => Localize("TeachingGroups_Count_One", "1 group"),
                _ => string.Format(Localize("TeachingGroups_Count_Total", "{0} groups"), total),
            };
        }
    }

    // ----- Paging -----

    private int _pageIndex;

    /// <summary>
    /// Never less than 1, so an empty result still reads "Page 1 of 1". With 101 matches the
    /// division gives 2.02, which rounds up to 3 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(_matches.Count / (double)PageSize));
    /// <summary>
    /// The pager is shown only when the matches exceed one page (more than 50).
    /// </summary>
    public bool HasPages => _matches.Count > PageSize;
    public bool CanGoPrevious => _pageIndex > 0;
    public bool CanGoNext => _pageIndex < PageCount - 1;
    public string PageSummary => string.Format(Localize("Common_PageOf", "Page {0} of {1}"), _pageIndex + 1, PageCount);

    /// <summary>
    /// Re-runs the search/class filter over the full group list. Paging resets
    /// to the first page by default; saving a group keeps its page so the
    /// record the user is editing does not vanish from the screen.
    /// </summary>
    private void ApplyFilters(bool keepPage = false)
    {
        // Rebuilt from the full Groups list on every call; the match list is never narrowed
        // incrementally.
        _matches = Groups
            .Where(g => IsSearchMatch(g) && IsClassMatch(g))
            .ToList();

        if (!keepPage)
            _pageIndex = 0;

        RebuildPage();
    }

    /// <summary>Clamps the page index and copies the current page into PagedGroups.</summary>
    private void RebuildPage()
    {
        // The clamp is needed because the match list can shrink under the current page. For
        // example, index 2 with 60 matches gives PageCount 2, so the index becomes 1.
        _pageIndex = Math.Clamp(_pageIndex, 0, PageCount - 1);

        PagedGroups.Clear();
        // Page index 1 skips 50 matches and takes the next 50, which are matches 51 to 100.
        foreach (var group in _matches.Skip(_pageIndex * PageSize).Take(PageSize))
            PagedGroups.Add(group);

        // Re-raising Selected lets a list bound to it re-apply the current group after PagedGroups
        // is refilled. The setter ignores null, so this clear cannot drop the selection.
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasGroupSearch));
        OnPropertyChanged(nameof(HasClassFilter));
        OnPropertyChanged(nameof(HasAnyFilter));
        OnPropertyChanged(nameof(HasNoSearchMatches));
        OnPropertyChanged(nameof(GroupCountSummary));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(PageSummary));
        // Asks WPF to re-query command CanExecute, so the paging buttons follow the new page
        // index.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Jumps to the page that holds the given group, if it still matches.</summary>
    private void GoToPageContaining(TeachingGroup group)
    {
        if (group is null) return;

        // A group that no longer passes the filters leaves the page unchanged. Otherwise index 73
        // puts it on page index 1 (73 / 50).
        var index = _matches.IndexOf(group);
        if (index < 0) return;

        _pageIndex = index / PageSize;
        RebuildPage();
    }

    // ----- Selection / edit state -----

    private TeachingGroup? _selected;
    public TeachingGroup? Selected
    {
        get => _selected;
        set
        {
            // Null is ignored, so a list clearing its selection during paging or filtering never
            // wipes the editor. StartNew clears the selection through the field instead.
            if (value is null) return;
            SetField(ref _selected, value);
            OnPropertyChanged(nameof(HasSelection));
            PopulateEditFields(value);
            // Started without awaiting, so the member, teacher and candidate lists fill in after
            // the setter returns. The edit fields are already set at that point, and the load
            // reads EditSubjectId.
            _ = LoadSelectionAsync();
        }
    }

    public bool HasSelection => _selected is not null;

    private string _editName = string.Empty;
    public string EditName { get => _editName; set => SetField(ref _editName, value); }

    private string _editCode = string.Empty;
    public string EditCode { get => _editCode; set => SetField(ref _editCode, value); }

    private string _editType = "SingleClass";
    public string EditType { get => _editType; set => SetField(ref _editType, value); }

    private string _editWeeklyLoad = string.Empty;
    public string EditWeeklyLoad
    {
        get => _editWeeklyLoad;
        set
        {
            // Every change to the weekly-load text rebuilds the split choices.
            SetField(ref _editWeeklyLoad, value);
            RefreshBlockChoices();
        }
    }

    /// <summary>
    /// When the load is valid, the first entry is always "Automatic", whose Pattern is null; the
    /// alternatives follow it.
    /// </summary>
    public ObservableCollection<BlockPatternChoiceVm> BlockChoices { get; } = new();

    private BlockPatternChoiceVm? _selectedBlockChoice;
    public BlockPatternChoiceVm? SelectedBlockChoice
    {
        get => _selectedBlockChoice;
        set => SetField(ref _selectedBlockChoice, value);
    }

    /// <summary>
    /// True only when at least one alternative exists besides the Automatic entry.
    /// </summary>
    public bool HasBlockChoices => BlockChoices.Count > 1;

    /// <summary>
    /// Rebuilds the block-split choices for the current weekly load, and keeps the
    /// current selection when it still appears in the new list.
    /// </summary>
    private void RefreshBlockChoices()
    {
        // The pattern is captured before the list is cleared so the user's choice can be restored.
        // A null pattern here means Automatic was chosen.
        var previous = SelectedBlockChoice?.Pattern;
        BlockChoices.Clear();

        // Non-numeric, zero or negative text leaves no choices and no selection.
        var weeklyLoad = int.TryParse(_editWeeklyLoad, out var load) ? load : 0;
        if (weeklyLoad <= 0)
        {
            OnPropertyChanged(nameof(HasBlockChoices));
            SelectedBlockChoice = null;
            return;
        }

        var automatic = LessonBlocks.Plan(weeklyLoad);
        BlockChoices.Add(new BlockPatternChoiceVm(null, "Automatic (" + DescribeSplit(automatic) + ")"));

        // The Pattern string stored for each alternative is LessonBlocks.Describe of that split,
        // and SaveAsync writes this same string to BlockPattern.
        foreach (var alternative in LessonBlocks.Alternatives(weeklyLoad))
        {
            BlockChoices.Add(new BlockPatternChoiceVm(
                LessonBlocks.Describe(alternative),
                DescribeSplit(alternative)));
        }

        // A previous pattern that still appears is kept, a previous null matches Automatic, and
        // anything else falls back to Automatic.
        SelectedBlockChoice = BlockChoices.FirstOrDefault(c => c.Pattern == previous)
            ?? BlockChoices[0];

        OnPropertyChanged(nameof(HasBlockChoices));
    }

    /// <summary>
    /// An empty split shows a dash, one block reads "… on one day", and two or more blocks read "…
    /// across N days", for example "… across 3 days" for three blocks.
    /// </summary>
    private static string DescribeSplit(IReadOnlyList<int> blocks) => blocks.Count switch
    {
        0 => "—",
        1 => LessonBlocks.Describe(blocks) + " on one day",
        _ => $"{LessonBlocks.Describe(blocks)} across {blocks.Count} days",
    };

    /// <summary>
    /// Set from the loaded group in PopulateEditFields and from SelectedSubject. It is the value
    /// SaveAsync stores and the one the candidate query uses.
    /// </summary>
    private long? _editSubjectId;
    public long? EditSubjectId { get => _editSubjectId; set => SetField(ref _editSubjectId, value); }

    private SubjectRegistrationDetailDto? _selectedSubject;

    /// <summary>
    /// Raised while SelectedSubject is set from code, so its setter does not start a second
    /// candidate query during loading or reset.
    /// </summary>
    private bool _syncingSubject;

    /// <summary>
    /// The subject this group teaches — the source of the suggested teachers.
    /// Changing it re-syncs the qualified-teacher ribbon.
    /// </summary>
    public SubjectRegistrationDetailDto? SelectedSubject
    {
        get => _selectedSubject;
        set
        {
            SetField(ref _selectedSubject, value);
            // Setting the subject to null also clears EditSubjectId. If LoadAvailableSubjects
            // cannot find the group's subject among its member classes' active registrations, the
            // editor's subject id is emptied.
            EditSubjectId = value?.SubjectId;
            if (!_syncingSubject)
                _ = RefreshTeacherCandidatesAsync();
        }
    }

    /// <summary>
    /// When true (the default), the teacher dropdown is restricted to teachers
    /// actually qualified for the group's subject. Untick to assign a teacher
    /// the mapping doesn't know about.
    /// </summary>
    private bool _showOnlyQualified = true;
    public bool ShowOnlyQualified
    {
        get => _showOnlyQualified;
        set { SetField(ref _showOnlyQualified, value); RebuildTeacherCandidates(); }
    }

    public TeacherCandidateVm? TeacherToAdd
    {
        get => _teacherToAdd;
        // CanAddTeacher depends on this value, so its change is raised here too.
        set { SetField(ref _teacherToAdd, value); OnPropertyChanged(nameof(CanAddTeacher)); }
    }
    private TeacherCandidateVm? _teacherToAdd;

    /// <summary>
    /// Requires both a selected group and a chosen teacher; AddTeacherCommand uses it as its
    /// CanExecute.
    /// </summary>
    public bool CanAddTeacher => HasSelection && _teacherToAdd is not null;

    private ClassPickVm? _classToAdd;
    public ClassPickVm? ClassToAdd { get => _classToAdd; set => SetField(ref _classToAdd, value); }

    // ----- Banners -----

    private bool _hasTeacherDivergence;
    /// <summary>
    /// The banner flags below are set from the latest qualified-teacher result and are all reset by
    /// StartNew and by a refresh with nothing selected.
    /// </summary>
    public bool HasTeacherDivergence
    {
        get => _hasTeacherDivergence;
        set => SetField(ref _hasTeacherDivergence, value);
    }

    private string _teacherDivergenceMessage = string.Empty;
    public string TeacherDivergenceMessage
    {
        get => _teacherDivergenceMessage;
        set => SetField(ref _teacherDivergenceMessage, value);
    }

    private bool _hasNoQualifiedTeacher;
    public bool HasNoQualifiedTeacher
    {
        get => _hasNoQualifiedTeacher;
        set => SetField(ref _hasNoQualifiedTeacher, value);
    }

    private bool _hasNoSubject;
    public bool HasNoSubject
    {
        get => _hasNoSubject;
        set => SetField(ref _hasNoSubject, value);
    }

    // ----- Commands -----

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand AddClassCommand { get; }
    public ICommand RemoveMemberCommand { get; }
    public ICommand AddTeacherCommand { get; }
    public ICommand RemoveTeacherCommand { get; }
    public ICommand SyncTeachersCommand { get; }
    public ICommand SyncAllTeachersCommand { get; }
    public ICommand GenerateCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand OpenHelpCommand { get; }
    public ICommand FirstPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand LastPageCommand { get; }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        set { SetField(ref _statusMessage, value); OnPropertyChanged(nameof(HasStatusMessage)); }
    }
    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);
    /// <summary>
    /// The latest qualified-teacher result for the selected group. An empty instance stands for no
    /// selection, and both the teacher dropdown and the divergence message are built from it.
    /// </summary>
    private TeacherSyncResult _lastSync = new();

    // ----- Setup -----

    public TeachingGroupsManagerViewModel(
        ITeachingGroupService service,
        IClassRepository classes,
        IEmployeeRepository employees,
        ISubjectRegistrationRepository subjectReg,
        ISchoolContext schoolContext)
    {
        // Every dependency is required, and a null one throws at construction.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _employees = employees ?? throw new ArgumentNullException(nameof(employees));
        _subjectReg = subjectReg ?? throw new ArgumentNullException(nameof(subjectReg));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        NewCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        // Enabled when a list row passes its group as the parameter, or when the editor has a
        // selection and passes nothing.
        DeleteCommand = new AsyncRelayCommand(p => DeleteAsync(p as TeachingGroup), p => p is TeachingGroup || HasSelection);
        AddClassCommand = new AsyncRelayCommand(_ => AddClassAsync(), _ => HasSelection && ClassToAdd is not null);
        // These two commands take the row as the parameter and have no CanExecute; a null or
        // wrong-typed parameter does nothing.
        RemoveMemberCommand = new AsyncRelayCommand(p => RemoveMemberAsync(p as MemberRowVm));
        AddTeacherCommand = new AsyncRelayCommand(_ => AddTeacherAsync(), _ => CanAddTeacher);
        RemoveTeacherCommand = new AsyncRelayCommand(p => RemoveTeacherAsync(p as GroupTeacherRowVm));
        SyncTeachersCommand = new AsyncRelayCommand(_ => SyncTeachersAsync(), _ => HasSelection);
        SyncAllTeachersCommand = new AsyncRelayCommand(_ => SyncAllTeachersAsync());
        GenerateCommand = new AsyncRelayCommand(_ => GenerateGroupsAsync());

        // Writes the backing fields directly so the filters run once, instead of once per setter,
        // and the page resets a single time.
        ClearSearchCommand = new RelayCommand(_ =>
        {
            _groupSearch = string.Empty;
            _selectedFilterClass = ClassFilterVm.All;
            OnPropertyChanged(nameof(GroupSearch));
            OnPropertyChanged(nameof(SelectedFilterClass));
            ApplyFilters();
        });

        // Each pager command moves _pageIndex and then calls RebuildPage, which clamps the index
        // and raises the state the buttons depend on.
        FirstPageCommand = new RelayCommand(_ => { _pageIndex = 0; RebuildPage(); }, _ => CanGoPrevious);
        PreviousPageCommand = new RelayCommand(_ => { _pageIndex--; RebuildPage(); }, _ => CanGoPrevious);
        NextPageCommand = new RelayCommand(_ => { _pageIndex++; RebuildPage(); }, _ => CanGoNext);
        LastPageCommand = new RelayCommand(_ => { _pageIndex = PageCount - 1; RebuildPage(); }, _ => CanGoNext);
        // If no help service is registered, the cast yields null and the command does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(ZalsaRen.Windows.Services.IHelpService))
                as ZalsaRen.Windows.Services.IHelpService)?.OpenTo("forms.teaching-groups"));
    }

    /// <summary>
    /// RequestedGroupId must be set before this call for LoadAsync to open that group.
    /// </summary>
    public Task InitializeAsync() => LoadAsync();

    /// <summary>
    /// EditWeeklyLoad is set before the block choice so BlockChoices already reflects this group's
    /// load. The stored BlockPattern is then picked, with Automatic as the fallback, or none if the
    /// load is empty.
    /// </summary>
    private void PopulateEditFields(TeachingGroup g)
    {
        EditName = g.Name;
        EditCode = g.Code;
        EditType = g.GroupType;
        EditWeeklyLoad = g.WeeklyLoad?.ToString() ?? string.Empty;
        EditSubjectId = g.SubjectId;

        SelectedBlockChoice = BlockChoices.FirstOrDefault(c => c.Pattern == g.BlockPattern)
            ?? BlockChoices.FirstOrDefault();
    }

    // ----- Loading -----

    private async Task LoadAsync()
    {
        // School and year are read once, so every query in one load uses the same pair.
        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId = _schoolContext.CurrentAcademicYearId;

        // Reset the group list before repopulating, so new-school changes
        // (or a manual refresh) always start from a clean slate.
        Groups.Clear();
        foreach (var g in (await _service.GetAllAsync(schoolId, yearId)).OrderBy(g => g.Name))
            Groups.Add(g);

        _classIdsByGroup.Clear();
        // Memberships for the whole school are fetched in one call and grouped by group id for the
        // class filter.
        foreach (var m in await _service.GetAllMembersAsync(schoolId))
        {
            if (!_classIdsByGroup.TryGetValue(m.TeachingGroupId, out var ids))
                _classIdsByGroup[m.TeachingGroupId] = ids = new HashSet<long>();

            ids.Add(m.ClassId);
        }

        _classById.Clear();
        AvailableClasses.Clear();
        var classes = await _classes.GetClassesAsync(schoolId);
        foreach (var c in classes)
            _classById[c.Id] = c;

        // Only active classes can be added to a group, ordered by class code ignoring case.
        foreach (var c in classes
            .Where(c => c.IsActive)
            .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
        {
            AvailableClasses.Add(new ClassPickVm(c));
        }

        // Must run after _classIdsByGroup is filled, because the filter offers only classes that
        // belong to some group.
        BuildClassFilter(classes);

        // keepPage keeps the user on the same page across a reload; RebuildPage clamps it if the
        // list shrank.
        ApplyFilters(keepPage: true);

        // Cache subject + employee lookups, clearing first so a year change
        // or an add/edit elsewhere always starts from a fresh copy.
        var regs = await _subjectReg.GetAllDetailAsync(schoolId);
        _allRegs = regs.ToList();
        _allEmployees.Clear();
        var employees = await _employees.GetEmployeesWithUserAsync(schoolId, yearId);
        _allEmployees.AddRange(employees
            .OrderBy(e => e.LastName)
            .ThenBy(e => e.FirstName));

        // Preselect the requested group before falling into "new" mode.
        if (RequestedGroupId.HasValue && Groups.FirstOrDefault(g => g.Id == RequestedGroupId.Value) is { } requested)
        {
            Selected = requested;
            GoToPageContaining(requested);
        }
        else
        {
            StartNew();
        }
    }

    /// <summary>
    /// Populates the class filter from the classes that actually back a group.
    /// Preserves the current choice when that class is still present, otherwise
    /// falls back to "All".
    /// </summary>
    private void BuildClassFilter(IEnumerable<Class> classes)
    {
        // The union of all member class ids; classes outside every group are left out of the
        // filter, and inactive classes stay in if they are still members.
        var covered = _classIdsByGroup.Values.SelectMany(ids => ids).ToHashSet();
        var previous = _selectedFilterClass?.ClassId;

        FilterClasses.Clear();
        FilterClasses.Add(ClassFilterVm.All);

        foreach (var c in classes
            .Where(c => covered.Contains(c.Id))
            .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
        {
            FilterClasses.Add(new ClassFilterVm(c.Id, c.ClassDisplay));
        }

        // The field is written directly so the setter does not filter early; the ApplyFilters call
        // that follows in LoadAsync uses this value.
        _selectedFilterClass = FilterClasses.FirstOrDefault(f => f.ClassId == previous)
            ?? ClassFilterVm.All;

        OnPropertyChanged(nameof(SelectedFilterClass));
    }

    // Bumped by each selection load so an older, overlapping load stops filling the tabs.
    private int _selectionLoadVersion;

    private async Task LoadSelectionAsync()
    {
        // Order matters. Members load first, and the subject list and selected subject are derived
        // from them. The subject reconciliation can change EditSubjectId, which the candidate
        // query that runs last depends on.
        var version = ++_selectionLoadVersion;
        await LoadMembersAsync();
        if (version != _selectionLoadVersion) return;
        await LoadTeachersAsync();
        if (version != _selectionLoadVersion) return;
        await RefreshTeacherCandidatesAsync();
    }

    private async Task LoadMembersAsync()
    {
        Members.Clear();
        if (Selected is null) return;

        // The members of one group are read by the selected group's id.
        var version = _selectionLoadVersion;
        var members = await _service.GetMembersAsync(_schoolContext.CurrentSchoolId, Selected.Id);
        if (version != _selectionLoadVersion) return;
        foreach (var m in members)
            Members.Add(new MemberRowVm(m, DescribeClass(m.ClassId)));

        // Subjects are derived from the member classes, so this must run after
        // the members are in place — and again whenever they change.
        LoadAvailableSubjects();
    }

    private async Task LoadTeachersAsync()
    {
        Teachers.Clear();
        if (Selected is null) return;

        var version = _selectionLoadVersion;
        var teachers = await _service.GetTeachersAsync(_schoolContext.CurrentSchoolId, Selected.Id);
        if (version != _selectionLoadVersion) return;
        foreach (var t in teachers)
            Teachers.Add(new GroupTeacherRowVm(t));
    }

    /// <summary>
    /// Formats a class as "code – name", or returns the fallback label when the id is not cached.
    /// </summary>
    private string DescribeClass(long classId)
    {
        if (!_classById.TryGetValue(classId, out var c)) return UnknownClassLabel;
        return $"{c.ClassCode} – {c.ClassName}";
    }

    /// <summary>
    /// Distinct subjects taught by the members of the currently-loaded group.
    /// Only registrations for classes already in Members are considered, so
    /// picking the wrong subject is impossible by construction.
    /// </summary>
    private void LoadAvailableSubjects()
    {
        // Only active registrations of classes already in Members are considered.
        var memberClassIds = Members.Select(m => m.Model.ClassId).ToHashSet();

        // seen.Add is true only the first time a SubjectId appears, so each subject is listed
        // once. When two member classes register the same subject, the earlier registration in
        // _allRegs is kept.
        var seen = new HashSet<long>();
        var subjects = _allRegs
            .Where(r => r.IsActive && memberClassIds.Contains(r.ClassId))
            .Where(r => seen.Add(r.SubjectId))
            .OrderBy(r => r.SubjectCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _syncingSubject = true;
        try
        {
            AvailableSubjects.Clear();
            foreach (var s in subjects)
                AvailableSubjects.Add(s);

            // Re-selects the group's subject if it is still offered, otherwise null. The guard
            // stops the setter from starting its own candidate query, because LoadSelectionAsync
            // runs that query next.
            SelectedSubject = EditSubjectId.HasValue
                ? AvailableSubjects.FirstOrDefault(s => s.SubjectId == EditSubjectId.Value)
                : null;
        }
        finally
        {
            _syncingSubject = false;
        }
    }

    private async Task RefreshTeacherCandidatesAsync()
    {
        // With no group selected, the cached result and banners are reset. The dropdown is then
        // rebuilt from an empty candidate set, so it is empty while ShowOnlyQualified is on and
        // otherwise lists every employee as unqualified.
        if (Selected is null)
        {
            _lastSync       = new();
            HasNoSubject    = false;
            HasTeacherDivergence = false;
            HasNoQualifiedTeacher = false;
            TeacherDivergenceMessage = string.Empty;
            RebuildTeacherCandidates();
            return;
        }

        // The query uses EditSubjectId, the editor's current and possibly unsaved subject, so
        // picking a subject previews its qualified teachers before saving.
        _lastSync = await _service.GetQualifiedTeachersAsync(
            _schoolContext.CurrentSchoolId,
            _schoolContext.CurrentAcademicYearId,
            Selected.Id,
            EditSubjectId);

        HasNoSubject          = _lastSync.SkipReason == TeacherSyncSkipReason.NoSubject;
        HasTeacherDivergence  = _lastSync.HasDivergence;
        // The no-qualified-teacher banner appears only when the result carries no skip reason, so
        // it never shows alongside the no-subject banner.
        HasNoQualifiedTeacher = _lastSync.SkipReason == TeacherSyncSkipReason.None
                                && _lastSync.HasNoQualifiedTeacher;
        TeacherDivergenceMessage = BuildDivergenceMessage(_lastSync);

        RebuildTeacherCandidates();
    }

    private string BuildDivergenceMessage(TeacherSyncResult sync)
    {
        if (!sync.HasDivergence)
            return string.Empty;

        // An employee can appear once per class among the candidates, so duplicates are grouped
        // and the first name found is used.
        var nameById = sync.Candidates
            .GroupBy(c => c.EmployeeId)
            .ToDictionary(g => g.Key, g => g.First().TeacherName);

        // Each class in TeachersByClass becomes "class → teacher names", or "class → —" when it
        // has none. The parts are joined with "; ", for example "7A – … → name; 7B – … → —".
        var parts = sync.TeachersByClass.Select(kv =>
        {
            var clsLabel = DescribeClass(kv.Key);
            var who = kv.Value.Count == 0
                ? "—"
                : string.Join(", ", kv.Value.Select(id =>
                    nameById.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n) ? n : UnknownTeacherLabel));
            return $"{clsLabel} → {who}";
        });

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Builds the teacher dropdown from cached sync candidates and cached
    /// employee list. Re-runs without any DB call when toggling the qualified
    /// filter.
    /// </summary>
    private void RebuildTeacherCandidates()
    {
        // The chosen teacher's id is captured before clearing so the choice can survive a rebuild.
        var previous = TeacherToAdd?.EmployeeId;

        TeacherCandidates.Clear();

        // Maps each qualified employee to the distinct codes of the classes they qualify for, with
        // "?" for an unknown class. Candidate rows in 7A, 7B and 7A become "7A, 7B".
        var qualifiedById = _lastSync.Candidates
            .GroupBy(c => c.EmployeeId)
            .ToDictionary(
                g => g.Key,
                g => string.Join(", ", g.Select(x => _classById.TryGetValue(x.ClassId, out var c) ? c.ClassCode : "?").Distinct()));

        // Only employees in the cached employee list can appear, so a candidate missing from it is
        // never offered.
        foreach (var emp in _allEmployees)
        {
            var qualified = qualifiedById.ContainsKey(emp.EmployeeId);
            if (!qualified && ShowOnlyQualified) continue;

            TeacherCandidates.Add(new TeacherCandidateVm(
                emp.EmployeeId,
                $"{emp.FirstName} {emp.LastName}".Trim(),
                qualified,
                qualified ? qualifiedById[emp.EmployeeId] : string.Empty));
        }

        // Qualified first, then alphabetical — predictable ordering.
        var sorted = TeacherCandidates
            .OrderByDescending(c => c.IsQualified)
            .ThenBy(c => c.Display)
            .ToList();
        // The bound collection is cleared and refilled rather than replaced, because the property
        // has no setter.
        TeacherCandidates.Clear();
        foreach (var c in sorted)
            TeacherCandidates.Add(c);

        // The chosen teacher is restored if still listed; otherwise it becomes null, which
        // disables Add.
        TeacherToAdd = previous is { } p
            ? TeacherCandidates.FirstOrDefault(c => c.EmployeeId == p)
            : null;
    }

    private void StartNew()
    {
        // The field is cleared directly because the Selected setter ignores null. The change is
        // then raised by hand.
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(HasSelection));
        EditName = string.Empty;
        EditCode = string.Empty;
        EditType = "SingleClass";
        // Clearing the load text also empties BlockChoices through its setter.
        EditWeeklyLoad = string.Empty;
        EditSubjectId = null;
        // Guarded so clearing the subject does not start a candidate query for a group that no
        // longer exists in the editor.
        _syncingSubject = true;
        try   { SelectedSubject = null; }
        finally { _syncingSubject = false; }
        Members.Clear();
        Teachers.Clear();
        AvailableSubjects.Clear();
        TeacherCandidates.Clear();
        _lastSync = new();
        HasNoSubject = false;
        HasTeacherDivergence = false;
        HasNoQualifiedTeacher = false;
        TeacherDivergenceMessage = string.Empty;
    }

    // ----- Commands -----

    private async Task SaveAsync()
    {
        using var busy = Busy.Begin();
        // A blank name or code ends the save silently, with nothing written.
        if (string.IsNullOrWhiteSpace(EditName) || string.IsNullOrWhiteSpace(EditCode))
            return;

        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId = _schoolContext.CurrentAcademicYearId;

        // Non-numeric, zero or negative load text is stored as no weekly load.
        int? weeklyLoad = int.TryParse(EditWeeklyLoad, out var wl) && wl > 0 ? wl : null;

        long savedGroupId;
        bool subjectChanged;
        var existing = Selected;
        if (existing is not null)
        {
            // The comparison happens before the group is overwritten, because afterwards both
            // sides would always be equal.
            subjectChanged = existing.SubjectId != EditSubjectId;
            existing.Name = EditName;
            existing.Code = EditCode;
            existing.GroupType = EditType;
            existing.WeeklyLoad = weeklyLoad;
            // A null pattern, meaning Automatic or no choices, is stored as no block pattern.
            existing.BlockPattern = SelectedBlockChoice?.Pattern;
            existing.SubjectId = EditSubjectId;
            await _service.UpdateAsync(schoolId, existing);
            savedGroupId = existing.Id;
        }
        else
        {
            // A new group needs a teacher sync only when a subject was chosen.
            subjectChanged = EditSubjectId.HasValue;
            var created = new TeachingGroup
            {
                AcademicYearId = yearId,
                Name = EditName,
                Code = EditCode,
                GroupType = EditType,
                WeeklyLoad = weeklyLoad,
                BlockPattern = SelectedBlockChoice?.Pattern,
                SubjectId = EditSubjectId,
                IsActive = true,
            };
            savedGroupId = await _service.CreateAsync(schoolId, created);
        }

        // The sync runs after the save, so the service works from the stored subject.
        if (subjectChanged)
            await _service.SyncTeachersFromSubjectAsync(schoolId, yearId, savedGroupId);

        // The reload ends with the requested group or a blank editor, so the saved group is
        // re-selected after it. If the group is not in the reloaded list, the null is ignored and
        // the reload's state stays.
        await LoadAsync();

        var refreshed = Groups.FirstOrDefault(g => g.Id == savedGroupId);
        Selected = refreshed;
        GoToPageContaining(refreshed);
    }

    /// <summary>
    /// Deletes the given group, or the selected one when none is supplied
    /// (the editor's Delete button passes no parameter).
    /// </summary>
    private async Task DeleteAsync(TeachingGroup? group)
    {
        var target = group ?? Selected;
        if (target is null) return;

        // The confirmation text is "code — name", or just the name when the code is blank.
        var label = string.IsNullOrWhiteSpace(target.Code)
            ? target.Name
            : target.Code + " — " + target.Name;

        // The dialog defaults to No, so pressing Enter does not delete.
        var confirm = MessageBox.Show(
            string.Format(Localize("TeachingGroups_Delete_Confirm", "Delete the teaching group '{0}'?\n\nIts class members and teacher assignments go with it. Timetable entries already placed for this group will no longer resolve to it."), label),
            Localize("TeachingGroups_Delete_Title", "Delete teaching group"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
            return;

        await _service.DeleteAsync(_schoolContext.CurrentSchoolId, target.Id);

        // Only a deletion of the group being edited resets the editor; a row deleted from the list
        // leaves the current edit alone.
        if (Selected?.Id == target.Id)
        {
            StartNew();
            await LoadAsync();
        }
        else
        {
            Groups.Remove(target);
            _classIdsByGroup.Remove(target.Id);
            BuildClassFilter(_classById.Values);
            ApplyFilters(keepPage: true);
        }
        StatusMessage = string.Format(Localize("TeachingGroups_Delete_Done", "Deleted teaching group '{0}'."), label);
    }

    private async Task AddClassAsync()
    {
        using var busy = Busy.Begin();
        if (Selected is null || ClassToAdd is null) return;

        // Membership changes which teachers qualify, so teachers are re-synced before the tabs
        // reload. The group list and class filter keep their old membership data until the next
        // full load.
        await _service.AddClassAsync(
            _schoolContext.CurrentSchoolId,
            Selected.Id,
            ClassToAdd.Class.Id);

        await _service.SyncTeachersFromSubjectAsync(
            _schoolContext.CurrentSchoolId,
            _schoolContext.CurrentAcademicYearId,
            Selected.Id);

        await LoadSelectionAsync();
    }

    private async Task RemoveMemberAsync(MemberRowVm? member)
    {
        using var busy = Busy.Begin();
        if (member is null || Selected is null) return;

        // Removal uses the membership row's id, not the class id.
        await _service.RemoveMemberAsync(_schoolContext.CurrentSchoolId, member.Model.Id);

        await _service.SyncTeachersFromSubjectAsync(
            _schoolContext.CurrentSchoolId,
            _schoolContext.CurrentAcademicYearId,
            Selected.Id);

        await LoadSelectionAsync();
    }

    private async Task AddTeacherAsync()
    {
        using var busy = Busy.Begin();
        if (Selected is null || TeacherToAdd is null) return;
        // Teachers added by hand are never the main teacher.
        await _service.AddTeacherAsync(
            _schoolContext.CurrentSchoolId,
            Selected.Id,
            TeacherToAdd.EmployeeId,
            isMainTeacher: false);
        // Only the teacher tab reloads; the candidate list and banners keep their current values.
        TeacherToAdd = null;
        await LoadTeachersAsync();
    }

    private async Task RemoveTeacherAsync(GroupTeacherRowVm? teacher)
    {
        using var busy = Busy.Begin();
        if (teacher is null) return;
        // Removal uses the assignment row's id, not the employee id.
        await _service.RemoveTeacherAsync(_schoolContext.CurrentSchoolId, teacher.Model.Id);
        await LoadTeachersAsync();
    }

    private async Task SyncTeachersAsync()
    {
        using var busy = Busy.Begin();
        if (Selected is null) return;

        var result = await _service.SyncTeachersFromSubjectAsync(
            _schoolContext.CurrentSchoolId,
            _schoolContext.CurrentAcademicYearId,
            Selected.Id);

        await LoadTeachersAsync();
        await RefreshTeacherCandidatesAsync();
        // This command uses the year-wide sync message format, so the single group's
        // NeedsAttention flag is shown as a count of 1 or 0.
        StatusMessage = string.Format(
            Localize("TeachingGroups_Status_SyncResult", "Teacher sync: {0} added, {1} removed, {2} group(s) need attention."),
            result.Added, result.Removed, result.NeedsAttention ? 1 : 0);
    }

    private async Task SyncAllTeachersAsync()
    {
        // The first value of the result is ignored; only the added, removed and warning counts are
        // reported.
        var (_, added, removed, warnings) = await _service.SyncTeachersForYearAsync(
            _schoolContext.CurrentSchoolId,
            _schoolContext.CurrentAcademicYearId);

        // The id is captured before the reload, because LoadAsync ends by selecting the requested
        // group or a blank editor.
        var selectedId = Selected?.Id;
        await LoadAsync();
        if (selectedId is { } id && Groups.FirstOrDefault(g => g.Id == id) is { } refreshed)
        {
            Selected = refreshed;
            GoToPageContaining(refreshed);
        }

        StatusMessage = string.Format(
            Localize("TeachingGroups_Status_SyncResult", "Teacher sync: {0} added, {1} removed, {2} group(s) need attention."),
            added, removed, warnings);
        MessageBox.Show(StatusMessage, Localize("TeachingGroups_Button_SyncAllTeachers", "Sync all teachers"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Looks up a string resource by key and returns the fallback when there is no application, the
    /// key is missing, or the resource is not a string.
    /// </summary>
    private static string Localize(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;

    private async Task GenerateGroupsAsync()
    {
        StatusMessage = string.Empty;
        var schoolId = _schoolContext.CurrentSchoolId;
        var yearId = _schoolContext.CurrentAcademicYearId;

        // The count covers only newly created groups, so 0 means every group already existed. The
        // list is reloaded either way.
        var count = await _service.GenerateFromSubjectRegistrationAsync(schoolId, yearId);
        await LoadAsync();
        MessageBox.Show(
            count == 0 ? "No new teaching groups created (all already exist)." : $"Successfully created {count} teaching group(s).",
            "Auto-Generate Groups",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
