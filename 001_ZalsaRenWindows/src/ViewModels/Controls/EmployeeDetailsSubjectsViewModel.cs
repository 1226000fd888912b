/*
 * Splits the current school's subject registrations into the ones this employee already teaches
 * and the ones still open, and lets staff move rows between the two lists. LoadAsync fetches every
 * registration with its assignment on a worker thread, then replaces both collections and rebuilds
 * the class filter list. Each row's ToggleCommand calls back into ToggleAsync, which inserts or
 * deletes the teaching record and moves the row to the other list at its sorted position.
 * FilteredAvailableRows is recomputed on every read from the class filter and the search text, so
 * each setter that affects it raises its change notification by hand.
 */
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.ViewModels.Controls;

public class EmployeeDetailsSubjectsViewModel : ViewModelBase
{
    private readonly ISubjectTeacherRepository _repo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Used both to query the registrations and as the EmployeeId of new teaching records.
    /// </summary>
    private readonly long _employeeId;
    /// <summary>
    /// Only passed on to the subject wizard; defaults to empty when no name is given.
    /// </summary>
    private readonly string _employeeName = string.Empty;

    public ObservableRangeCollection<EmployeeSubjectRowVm> AssignedRows { get; } = [];
    public ObservableRangeCollection<EmployeeSubjectRowVm> AvailableRows { get; } = [];

    private ClassFilterItem? _selectedClassFilter;
    public ObservableRangeCollection<ClassFilterItem> AvailableClasses { get; } = [];

    public ClassFilterItem? SelectedClassFilter
    {
        get => _selectedClassFilter;
        set
        {
            // FilteredAvailableRows and FilteredAvailableIsEmpty have no backing fields, so
            // bindings refresh only through these manual notifications.
            SetField(ref _selectedClassFilter, value);
            OnPropertyChanged(nameof(FilteredAvailableRows));
            OnPropertyChanged(nameof(FilteredAvailableIsEmpty));
        }
    }

    private string _subjectSearch = string.Empty;
    public string SubjectSearch
    {
        get => _subjectSearch;
        set
        {
            SetField(ref _subjectSearch, value);
            OnPropertyChanged(nameof(FilteredAvailableRows));
            OnPropertyChanged(nameof(FilteredAvailableIsEmpty));
        }
    }

    /// <summary>
    /// Starts from AvailableRows, keeps only the selected class unless the filter is All Classes
    /// (ClassId null), then keeps rows whose title, code or class name contains the search text,
    /// ignoring case. A blank search skips the text step. Example: class 12 with search "math"
    /// leaves only class-12 rows that contain "math" in one of those three fields.
    /// </summary>
    public IReadOnlyList<EmployeeSubjectRowVm> FilteredAvailableRows
    {
        get
        {
            IEnumerable<EmployeeSubjectRowVm> rows = AvailableRows;

            if (_selectedClassFilter?.ClassId is { } cid)
                rows = rows.Where(r => r.ClassId == cid);

            if (!string.IsNullOrWhiteSpace(_subjectSearch))
                rows = rows.Where(r =>
                    r.SubjectTitle.Contains(_subjectSearch, StringComparison.OrdinalIgnoreCase) ||
                    r.SubjectCode.Contains(_subjectSearch,  StringComparison.OrdinalIgnoreCase) ||
                    r.ClassName.Contains(_subjectSearch,    StringComparison.OrdinalIgnoreCase));

            // A sequence that is already a read-only list is returned without copying; a filtered
            // sequence is turned into a new list.
            return rows as IReadOnlyList<EmployeeSubjectRowVm> ?? rows.ToList();
        }
    }

    // ── Search toggle ─────────────────────────────────────────────────────────

    private bool _isSearchExpanded;
    public bool IsSearchExpanded
    {
        get => _isSearchExpanded;
        private set
        {
            SetField(ref _isSearchExpanded, value);
            OnPropertyChanged(nameof(IsClassFilterVisible));
        }
    }

    /// <summary>
    /// The class filter and the search box are shown one at a time.
    /// </summary>
    public bool IsClassFilterVisible => !_isSearchExpanded;

    /// <summary>
    /// Closing the search clears the text, so the class filter alone applies again. Opening it
    /// resets the filter to the first entry, which after a rebuild is All Classes, so the search
    /// covers every class. Before any load FirstOrDefault gives null, which also means no class
    /// filter.
    /// </summary>
    public void ToggleSearch()
    {
        if (_isSearchExpanded)
        {
            SubjectSearch     = string.Empty;
            IsSearchExpanded  = false;
        }
        else
        {
            SelectedClassFilter = AvailableClasses.FirstOrDefault();
            IsSearchExpanded    = true;
        }
    }

    public ICommand ToggleSearchCommand { get; }

    public bool AssignedIsEmpty        => AssignedRows.Count == 0;
    /// <summary>
    /// Runs the whole filter each time it is read.
    /// </summary>
    public bool FilteredAvailableIsEmpty => !FilteredAvailableRows.Any();

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    // ── Constructor ──

    public EmployeeDetailsSubjectsViewModel(
        long employeeId,
        ISubjectTeacherRepository repo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        string? employeeName = null)
    {
        _employeeId   = employeeId;
        // The name is optional, but each service is required and a null one throws.
        _employeeName = employeeName ?? string.Empty;
        _repo         = repo         ?? throw new ArgumentNullException(nameof(repo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization  = localization  ?? throw new ArgumentNullException(nameof(localization));

        ToggleSearchCommand = new RelayCommand(_ => ToggleSearch());
        AddSubjectCommand   = new RelayCommand(_ => OpenWizard());

        AssignedRows.CollectionChanged  += (_, _) => OnPropertyChanged(nameof(AssignedIsEmpty));
        // Any change to AvailableRows also refreshes the filtered view and its empty flag.
        AvailableRows.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(FilteredAvailableRows));
            OnPropertyChanged(nameof(FilteredAvailableIsEmpty));
        };
    }

    // ── Public API ──

    public async Task LoadAsync()
    {
        IsBusy        = true;
        StatusMessage = _localization.Translate("EmployeeSubjects_Loading", "Loading subject assignments...");

        try
        {
            // The ids are copied into locals before Task.Run, so the background work uses the
            // values from the moment the load starts.
            var schoolId   = _schoolContext.CurrentSchoolId;
            var employeeId = _employeeId;

            // The query and the row building run off the UI thread. Rows with a SubjectTeacherId
            // go to the assigned list and the rest go to the available list. Each row keeps a
            // reference to this instance for its toggle command.
            var (assigned, available) = await Task.Run(async () =>
            {
                var rows = await _repo.GetRegistrationsWithAssignmentAsync(schoolId, employeeId);
                var a = new List<EmployeeSubjectRowVm>();
                var v = new List<EmployeeSubjectRowVm>();
                foreach (var r in rows)
                {
                    var vm = new EmployeeSubjectRowVm(this)
                    {
                        RegistrationId  = r.RegistrationId,
                        ClassId         = r.ClassId,
                        ClassCode       = r.ClassCode,
                        ClassName       = r.ClassName,
                        SubjectTitle    = r.SubjectTitle,
                        SubjectCode     = r.SubjectCode,
                        Coefficient     = r.Coefficient,
                        SubjectTeacherId = r.SubjectTeacherId,
                        IsAssigned      = r.SubjectTeacherId.HasValue,
                    };
                    (vm.IsAssigned ? a : v).Add(vm);
                }
                return (a, v);
            });

            // The bound collections are replaced only after the await, so the worker thread never
            // touches them.
            AssignedRows.ReplaceAll(assigned);
            AvailableRows.ReplaceAll(available);

            // Must come after AvailableRows is replaced, because the class list is built from it.
            RebuildAvailableClasses();

            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            // Errors go into the status text and are not rethrown. Both lists keep their previous
            // contents, because they are replaced only on success.
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Flips one row's assignment. Assigning inserts a non-main SubjectTeacher for the current
    /// school and academic year and stores the returned id on the row. Unassigning deletes by that
    /// id and clears it. An assigned row with no id is left unchanged. If the repository call
    /// throws, the lists are not touched.
    /// </summary>
    internal async Task ToggleAsync(EmployeeSubjectRowVm row)
    {
        var schoolId = _schoolContext.CurrentSchoolId;

        if (!row.IsAssigned)
        {
            var st = new SubjectTeacher
            {
                SchoolId             = schoolId,
                AcademicYearId       = _schoolContext.CurrentAcademicYearId,
                ClassId              = row.ClassId,
                SubjectRegistrationId = row.RegistrationId,
                EmployeeId           = _employeeId,
                IsMainTeacher        = false,
            };
            var newId = await _repo.InsertAsync(schoolId, st);
            row.SubjectTeacherId = newId;
            row.IsAssigned       = true;
            // The row moves between the lists in memory instead of triggering a reload.
            AvailableRows.Remove(row);
            InsertSorted(AssignedRows, row);
        }
        else
        {
            if (row.SubjectTeacherId.HasValue)
            {
                await _repo.DeleteAsync(schoolId, row.SubjectTeacherId.Value);
                row.SubjectTeacherId = null;
                row.IsAssigned       = false;
                AssignedRows.Remove(row);
                InsertSorted(AvailableRows, row);
            }
        }

        // Runs after either branch because the classes offered come only from AvailableRows. For
        // example, assigning the last open subject of a class drops that class from the filter.
        RebuildAvailableClasses();
    }

    /// <summary>
    /// The list always starts with All Classes (ClassId null), followed by one entry per class
    /// present in AvailableRows. These are ordered by class code in the current culture, ignoring
    /// case, and each takes its code and name from the class's first row.
    /// </summary>
    private void RebuildAvailableClasses()
    {
        var currentId = _selectedClassFilter?.ClassId;

        AvailableClasses.ReplaceAll(
            new[] { new ClassFilterItem { ClassId = null, ClassName = _localization.Translate("Common_AllClasses", "All Classes") } }
            .Concat(
                AvailableRows
                    .GroupBy(r => r.ClassId)
                    .OrderBy(g => g.First().ClassCode, StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => new ClassFilterItem
                    {
                        ClassId   = g.Key,
                        ClassCode = g.First().ClassCode,
                        ClassName = g.First().ClassName,
                    })));

        // Keeps the previous class if it still has available rows. Otherwise, or when All Classes
        // or nothing was selected, it falls back to index 0, which is All Classes. The field is
        // written directly, so the setter's notifications are raised below.
        _selectedClassFilter = (currentId is null
            ? AvailableClasses[0]
            : AvailableClasses.FirstOrDefault(c => c.ClassId == currentId)) ?? AvailableClasses[0];
        OnPropertyChanged(nameof(SelectedClassFilter));
        OnPropertyChanged(nameof(FilteredAvailableRows));
        OnPropertyChanged(nameof(FilteredAvailableIsEmpty));
    }

    /// <summary>
    /// Scans to the first row that sorts after the new one, by class name and then subject title
    /// (ordinal, ignoring case), and inserts there. If no row sorts after it, the new row is
    /// appended. Example: inserting (Form 2, Biology) into [(Form 1, Maths), (Form 2, Chemistry)]
    /// stops at index 1.
    /// </summary>
    private static void InsertSorted(ObservableRangeCollection<EmployeeSubjectRowVm> col, EmployeeSubjectRowVm row)
    {
        int i;
        for (i = 0; i < col.Count; i++)
        {
            var cmp = string.Compare(col[i].ClassName, row.ClassName, StringComparison.OrdinalIgnoreCase);
            if (cmp > 0 || (cmp == 0 && string.Compare(col[i].SubjectTitle, row.SubjectTitle, StringComparison.OrdinalIgnoreCase) > 0))
                break;
        }
        col.Insert(i, row);
    }

    /// <summary>
    /// Raised only after the wizard reports a change.
    /// </summary>
    public event EventHandler? AssignmentsChanged;
    public ICommand AddSubjectCommand { get; }

    /// <summary>
    /// If SubjectWizardLauncher.Open returns false, nothing happens. Otherwise listeners are
    /// notified and the lists reload. LoadAsync is not awaited, and its failures show up in
    /// StatusMessage.
    /// </summary>
    private void OpenWizard()
    {
        var owner = Application.Current?.MainWindow;
        if (!SubjectWizardLauncher.Open(owner, _employeeId, _employeeName))
            return;

        AssignmentsChanged?.Invoke(this, EventArgs.Empty);
        _ = LoadAsync();
    }
}

// ── Row VM ──

public class EmployeeSubjectRowVm : ViewModelBase
{
    private readonly EmployeeDetailsSubjectsViewModel _parent;

    public long RegistrationId { get; set; }
    public long ClassId        { get; set; }
    public string ClassCode    { get; set; } = string.Empty;
    public string ClassName    { get; set; } = string.Empty;
    public string SubjectTitle { get; set; } = string.Empty;
    public string SubjectCode  { get; set; } = string.Empty;
    public int Coefficient     { get; set; }
    /// <summary>
    /// Null while the row is unassigned, and the id of the teaching record once it is assigned.
    /// </summary>
    public long? SubjectTeacherId { get; set; }

    public EmployeeSubjectRowVm(EmployeeDetailsSubjectsViewModel parent) => _parent = parent;

    private bool _isAssigned;
    public bool IsAssigned
    {
        get => _isAssigned;
        set => SetField(ref _isAssigned, value);
    }

    private ICommand? _toggleCommand;
    /// <summary>
    /// Created on first use and cached. Each run hands this row to the parent's ToggleAsync.
    /// </summary>
    public ICommand ToggleCommand => _toggleCommand ??= new AsyncRelayCommand(_ => _parent.ToggleAsync(this));
}
