/*
 * Drives a three-pane promotion screen: last-year classes with students still to register on the
 * left, active target classes in the middle, and this year's registered old students on the right.
 * LoadAsync fills the class lists and the right grid. Choosing a source class reloads the full row
 * list, and the search filter copies matching rows into the visible grid. Ticking rows updates a
 * count that gates the promote command. Promoting inserts one registration per student and then
 * reloads all three panes, while demoting plans a class move, asks the user, and applies it. All
 * loaders share one IsBusy flag and update bound collections through the dispatcher captured at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using Class = ZalsaRen.Library.Models.Class;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Backing VM for the "Register Old Students" form. Lets the user pick a
/// source class (last academic year), shows the students in it who are not already
/// registered in the current academic year, and bulk-promotes selected
/// students to a chosen target class.
/// </summary>
public sealed class RegisterOldStudentsViewModel : ViewModelBase
{
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly ZalsaRen.Library.Services.Students.IClassTransferService _classTransfer;
    /// <summary>
    /// Collection and flag updates after an await are marshalled through this dispatcher so bound
    /// grids are changed on the thread that created the view model.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    private bool _isBusy;
    private string? _statusMessage;
    private string? _errorMessage;
    private Class? _selectedSourceClass;
    private Class? _selectedTargetClass;
    private string _searchText = string.Empty;
    private bool _leftIsEmpty;
    /// <summary>
    /// Starts true so the left pane shows its pick-a-class state, not the empty-result state,
    /// before any source class is chosen.
    /// </summary>
    private bool _leftIsNoSelection = true;
    private int _selectedCount;
    private Class? _selectedRightFilterClass;
    private bool _rightIsEmpty;

    /// <summary>
    /// Raised after every successful promote or demote so that listeners can refresh their own
    /// data.
    /// </summary>
    public event EventHandler? StudentsChanged;

    /// <summary>
    /// After a promote, this holds the target class id and a student id only when exactly one
    /// student was moved. After a demote it is null.
    /// </summary>
    public RegisteredStudent? LastRegistered { get; private set; }

    /// <summary>Unfiltered backing list for the left grid.</summary>
    private readonly List<OldStudentRowViewModel> _allOldStudents = new();

    public RegisterOldStudentsViewModel(
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        ZalsaRen.Library.Services.Students.IClassTransferService classTransfer)
    {
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _classTransfer = classTransfer ?? throw new ArgumentNullException(nameof(classTransfer));
        // Dispatcher.CurrentDispatcher belongs to the calling thread, so the view model must be
        // built on the UI thread for the later InvokeAsync calls to reach it.
        _dispatcher = Dispatcher.CurrentDispatcher;

        SourceClasses = new ObservableCollection<Class>();
        TargetClasses = new ObservableCollection<Class>();
        FilteredOldStudents = new ObservableCollection<OldStudentRowViewModel>();
        RegisteredStudents = new ObservableCollection<RegisteredOldStudentRowViewModel>();
        RightFilterClasses = new ObservableCollection<Class>();

        // Enabled only while at least one row is ticked, a target class is chosen and nothing is
        // loading. RaiseCanPromoteChanged re-queries it whenever the first two change.
        PromoteSelectedCommand = new AsyncRelayCommand(
            _ => PromoteSelectedAsync(),
            _ => CanPromote && !IsBusy);
        SelectAllCommand = new RelayCommand(
            _ => SetAllSelection(true),
            _ => FilteredOldStudents.Count > 0);
        ClearSelectionCommand = new RelayCommand(
            _ => SetAllSelection(false),
            _ => SelectedCount > 0);
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));

        StatusMessage = _localization.Translate("RegOld_Status_Ready", "Ready.");

        // Refreshes the status only when idle, so that a language switch does not overwrite a
        // running "Loading" or "Promoting" message.
        _localization.LanguageChanged += (_, _) =>
        {
            if (!IsBusy) StatusMessage = _localization.Translate("RegOld_Status_Ready", "Ready.");
        };

        // The help service is resolved at click time. If it is not registered, the click does
        // nothing.
        OpenHelpCommand = new RelayCommand(_ =>
        {
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.register-old-students");
        });
    }

    public event EventHandler? CloseRequested;

    /// <summary>Whether an async operation is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    /// <summary>A short status message.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>Inline error message shown to the user; cleared on action.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is computed from the field and is not stored, so its change is raised by hand
        // alongside this one.
        private set
        {
            SetField(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    // ─── PANE 1 — Source (left) ──────────────────────────────────────────

    /// <summary>Last-year classes that still hold unregistered students.</summary>
    public ObservableCollection<Class> SourceClasses { get; }

    /// <summary>Currently selected source class — drives the left grid reload.</summary>
    public Class? SelectedSourceClass
    {
        get => _selectedSourceClass;
        set
        {
            // Reselecting the same class is ignored, which avoids a needless repository reload.
            if (Equals(_selectedSourceClass, value)) return;
            _selectedSourceClass = value;
            OnPropertyChanged();
            ClearError();
            // The field is written directly instead of through SearchText, so the filter does not
            // run over the old class's rows. The reload below applies the filter once the new rows
            // arrive.
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            // Not awaited. Its own catch sends any failure to ErrorMessage.
            _ = LoadOldStudentsAsync();
        }
    }

    /// <summary>Live filter text — applied client-side on the in-memory list.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged();
            ApplySearchFilter();
        }
    }

    // ─── PANE 2 — Middle ────────────────────────────────────────────────

    /// <summary>Active classes of the school — target choices.</summary>
    public ObservableCollection<Class> TargetClasses { get; }

    public Class? SelectedTargetClass
    {
        get => _selectedTargetClass;
        set
        {
            // The promote command is re-queried even when the value did not change, because the
            // SetField result is ignored.
            SetField(ref _selectedTargetClass, value);
            RaiseCanPromoteChanged();
        }
    }

    /// <summary>Rows shown in the left grid after the search filter is applied.</summary>
    public ObservableCollection<OldStudentRowViewModel> FilteredOldStudents { get; }

    public bool LeftIsEmpty
    {
        get => _leftIsEmpty;
        private set => SetField(ref _leftIsEmpty, value);
    }

    /// <summary>True until the user has selected a source class.</summary>
    public bool LeftIsNoSelection
    {
        get => _leftIsNoSelection;
        private set => SetField(ref _leftIsNoSelection, value);
    }

    public int SelectedCount
    {
        get => _selectedCount;
        set
        {
            if (_selectedCount == value) return;
            _selectedCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedCountLabel));
            RaiseCanPromoteChanged();
        }
    }

    /// <summary>
    /// With the fallback format and SelectedCount 3, this produces "3 selected". The SelectedCount
    /// setter raises its change.
    /// </summary>
    public string SelectedCountLabel =>
        string.Format(_localization.Translate("RegOld_Selected_Count", "{0} selected"), SelectedCount);

    public bool CanPromote =>
        SelectedCount > 0 && SelectedTargetClass != null;

    // ─── PANE 3 — Class (right) ─────────────────────────────────────────

    /// <summary>Old students already registered in the current academic year,
    /// filtered by the right-side class filter.</summary>
    public ObservableCollection<RegisteredOldStudentRowViewModel> RegisteredStudents { get; }

    /// <summary>Active classes of the school — drives the right-side class filter.</summary>
    public ObservableCollection<Class> RightFilterClasses { get; }

    /// <summary>Currently selected filter class on the right grid.</summary>
    public Class? SelectedRightFilterClass
    {
        get => _selectedRightFilterClass;
        set
        {
            if (Equals(_selectedRightFilterClass, value)) return;
            _selectedRightFilterClass = value;
            OnPropertyChanged();
            // Not awaited. When no filter class is chosen, the reload sends class id 0.
            _ = LoadRegisteredStudentsAsync();
        }
    }

    public bool RightIsEmpty
    {
        get => _rightIsEmpty;
        private set => SetField(ref _rightIsEmpty, value);
    }

    public ICommand OpenHelpCommand { get; }
    public ICommand PromoteSelectedCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand CloseCommand { get; }

    /// <summary>Initial load — fills the class lists and the right grid.</summary>
    public async Task LoadAsync()
    {
        // Does nothing when the school context is not ready, so all lists stay empty.
        if (!_schoolContext.IsInitialized) return;

        IsBusy = true;
        StatusMessage = _localization.Translate("RegOld_Status_Loading", "Loading...");
        try
        {
            // Both queries start before either is awaited, so they run at the same time. WhenAll
            // rethrows a failure into the catch below.
            Task<IEnumerable<Class>> sourceTask = _studentRepo.GetLastYearClassesWithUnregisteredAsync(
                _schoolContext.CurrentSchoolId,
                _schoolContext.CurrentAcademicYearId);
            Task<IEnumerable<Class>> targetTask = _classRepo.GetClassesAsync(_schoolContext.CurrentSchoolId);

            await Task.WhenAll(sourceTask, targetTask);

            // Reading Result cannot block here because WhenAll has already completed both tasks.
            var sourceClasses = sourceTask.Result.ToList();
            // Only active classes, ordered by code, are used, and the same instances fill both the
            // target list and the right filter list. PromoteSelectedAsync later matches them by
            // Id.
            var targetClasses = targetTask.Result
                .Where(c => c.IsActive)
                .OrderBy(c => c.ClassCode)
                .ToList();

            await _dispatcher.InvokeAsync(() =>
            {
                SourceClasses.Clear();
                foreach (var c in sourceClasses) SourceClasses.Add(c);

                TargetClasses.Clear();
                foreach (var c in targetClasses) TargetClasses.Add(c);

                RightFilterClasses.Clear();
                foreach (var c in targetClasses) RightFilterClasses.Add(c);

                // Returns the left pane to its initial prompt state with no rows and a zero count.
                LeftIsNoSelection = true;
                LeftIsEmpty = false;
                FilteredOldStudents.Clear();
                SelectedCount = 0;
            });

            // IsBusy is a plain flag, not a counter, so this nested load clears it in its own
            // finally before this method finishes.
            await LoadRegisteredStudentsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("RegOld_Status_Ready", "Ready.");
        }
    }

    /// <summary>Reloads the left grid based on the selected source class.</summary>
    private async Task LoadOldStudentsAsync()
    {
        // With no source class, the rows are cleared and the prompt state restored without calling
        // the repository.
        if (_selectedSourceClass == null)
        {
            _allOldStudents.Clear();
            FilteredOldStudents.Clear();
            LeftIsNoSelection = true;
            LeftIsEmpty = false;
            SelectedCount = 0;
            return;
        }

        IsBusy = true;
        StatusMessage = _localization.Translate("RegOld_Status_Loading", "Loading...");
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            var students = await _studentRepo.GetLastYearUnregisteredStudentsAsync(
                schoolId,
                yearId,
                _selectedSourceClass.Id);

            // The rows are materialized before the dispatcher call so that the UI-thread lambda
            // works on a fixed list.
            var dtoList = students.ToList();

            await _dispatcher.InvokeAsync(() =>
            {
                _allOldStudents.Clear();
                foreach (var dto in dtoList)
                {
                    var row = new OldStudentRowViewModel(dto);
                    // Each row reports tick changes back so the selected count stays current. The
                    // handler lives as long as the row, which the next reload discards.
                    row.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(OldStudentRowViewModel.IsSelected))
                            RecountSelected();
                    };
                    _allOldStudents.Add(row);
                }
                // This must be set before ApplySearchFilter, because that method reads it to
                // decide LeftIsEmpty.
                LeftIsNoSelection = false;
                ApplySearchFilter();
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("RegOld_Status_Ready", "Ready.");
        }
    }

    /// <summary>Reloads the right grid based on the right-side class filter.</summary>
    private async Task LoadRegisteredStudentsAsync()
    {
        IsBusy = true;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            // When no filter class is selected, 0 is sent as the class id.
            var filterClassId = _selectedRightFilterClass?.Id ?? 0L;

            var registered = await _studentRepo.GetRegisteredOldStudentsByClassAsync(
                schoolId,
                yearId,
                filterClassId);

            var registeredList = registered.ToList();

            await _dispatcher.InvokeAsync(() =>
            {
                RegisteredStudents.Clear();
                foreach (var dto in registeredList)
                {
                    // Each row gets its own demote command bound to its DTO. It is disabled while
                    // any load or move is running.
                    var cmd = new AsyncRelayCommand(_ => DemoteAsync(dto), _ => !IsBusy);
                    RegisteredStudents.Add(new RegisteredOldStudentRowViewModel(dto, cmd));
                }
                // Drives the empty-state display of the right grid.
                RightIsEmpty = RegisteredStudents.Count == 0;
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Promotes all selected rows to the target class and reloads both grids.</summary>
    private async Task PromoteSelectedAsync()
    {
        // Clears the previous message so that only a failure from this attempt is shown.
        ClearError();

        // These guards repeat the command's CanExecute conditions inside the method.
        if (SelectedTargetClass == null)
        {
            ErrorMessage = _localization.Translate(
                "RegOld_Err_NoTargetClass",
                "Please select a target class before promoting.");
            return;
        }

        // Ticked rows are taken from the full list, so a row hidden by the current search still
        // counts if it was ticked earlier.
        var toPromote = _allOldStudents.Where(r => r.IsSelected).ToList();
        if (toPromote.Count == 0)
        {
            ErrorMessage = _localization.Translate(
                "RegOld_Err_NoSelection",
                "Please check at least one student to promote.");
            return;
        }

        IsBusy = true;
        StatusMessage = _localization.Translate("RegOld_Status_Promoting", "Promoting students...");
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;
            var targetId = SelectedTargetClass.Id;

            // Inserts run one at a time in order. If one throws, the earlier inserts stay in
            // place, the catch shows the message, and the reloads below are skipped.
            foreach (var row in toPromote)
            {
                await _studentRepo.InsertStudentRegistrationWithPreviousClassAsync(
                    schoolId, yearId, targetId, row.StudentId, row.LastClassId);
            }

            // For example, promoting three students gives a null student id, while promoting one
            // gives that student's id.
            LastRegistered = new RegisteredStudent(targetId, toPromote.Count == 1 ? toPromote[0].StudentId : null);
            StudentsChanged?.Invoke(this, EventArgs.Empty);

            // Reloads the left grid from the repository for the same source class.
            await LoadOldStudentsAsync();

            // Assigning the filter through its setter starts the right-grid reload. When the
            // target is not among the filter classes, or is already the filter, the grid is
            // reloaded directly.
            var filterTarget = RightFilterClasses.FirstOrDefault(c => c.Id == targetId);
            if (filterTarget != null && !Equals(_selectedRightFilterClass, filterTarget))
            {
                SelectedRightFilterClass = filterTarget;
            }
            else
            {
                await LoadRegisteredStudentsAsync();
            }

            // The source list is fetched again because promoting can change which last-year
            // classes still have unregistered students.
            IEnumerable<Class> sourceClassesEnum = await _studentRepo
                .GetLastYearClassesWithUnregisteredAsync(schoolId, yearId);
            var latestSourceClasses = sourceClassesEnum.ToList();
            await _dispatcher.InvokeAsync(() =>
            {
                // The reloaded classes are new instances, so the old selection is found again by
                // Id. The field is set directly to avoid the setter reloading the left grid a
                // second time.
                var prevSelectedId = _selectedSourceClass?.Id;
                SourceClasses.Clear();
                foreach (var c in latestSourceClasses) SourceClasses.Add(c);
                if (prevSelectedId.HasValue)
                {
                    var match = SourceClasses.FirstOrDefault(c => c.Id == prevSelectedId.Value);
                    if (match != null)
                    {
                        _selectedSourceClass = match;
                    }
                    else
                    {
                        // When the class is no longer listed, the change is raised so the bound
                        // selector clears too.
                        _selectedSourceClass = null;
                        OnPropertyChanged(nameof(SelectedSourceClass));
                    }
                }
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("RegOld_Status_Ready", "Ready.");
        }
    }

    /// <summary>
    /// Falls back to the numeric id when the code is blank. For example, a null code with id 42
    /// gives "42".
    /// </summary>
    private static string Named(string? code, long classId) =>
        !string.IsNullOrWhiteSpace(code) ? code : classId.ToString();

    /// <summary>
    /// Plans a move back toward the student's previous class, asks the user, applies the chosen
    /// move, and then reloads the right grid.
    /// </summary>
    private async Task DemoteAsync(StudentWithClassDto dto)
    {
        IsBusy = true;
        StatusMessage = _localization.Translate("RegOld_Status_Demoting", "Updating student class...");
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // Plan first so the dialog knows what can move.
            var plan = await _classTransfer.PlanAsync(schoolId,
                _schoolContext.CurrentAcademicYearId, dto.StudentId, dto.ClassId, dto.PreviousClassId);

            // A Cancel answer ends the method with nothing changed. Any other answer is passed to
            // MoveAsync as whether Transfer was chosen.
            var answer = Infrastructure.ClassChangePrompt.Ask(
                plan, dto.FullName, Named(dto.ClassCode, dto.ClassId), Named(dto.PreviousClassCode, dto.PreviousClassId),
                _localization);
            if (answer == Infrastructure.ClassChangeAnswer.Cancel) return;

            await _classTransfer.MoveAsync(schoolId, dto.RegistrationId, plan,
                answer == Infrastructure.ClassChangeAnswer.Transfer);

            // No single newly registered student remains after a demote, so this is cleared.
            LastRegistered = null;
            StudentsChanged?.Invoke(this, EventArgs.Empty);
            await LoadRegisteredStudentsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            StatusMessage = _localization.Translate("RegOld_Status_Ready", "Ready.");
        }
    }

    /// <summary>
    /// Matching is a trimmed, case-insensitive substring test on the full name or the student code.
    /// For example, "  ann " matches "Joanne", and blank text shows every row.
    /// </summary>
    private void ApplySearchFilter()
    {
        FilteredOldStudents.Clear();
        var q = _searchText.Trim();
        var source = string.IsNullOrWhiteSpace(q)
            ? _allOldStudents
            : _allOldStudents.Where(r =>
                r.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.StudentCode.Contains(q, StringComparison.OrdinalIgnoreCase));
        foreach (var r in source) FilteredOldStudents.Add(r);

        // This is true only when a class is selected and nothing matches, so the prompt and the
        // empty message never show at the same time.
        LeftIsEmpty = !LeftIsNoSelection && FilteredOldStudents.Count == 0;
        RecountSelected();
        // Forces WPF to re-evaluate commands such as Select All, whose state depends on the
        // visible row count.
        CommandManager.InvalidateRequerySuggested();
    }

    private void SetAllSelection(bool selected)
    {
        // Only the visible rows are changed. Each change already triggers a recount through the
        // row handler, and the final call covers an empty list.
        foreach (var r in FilteredOldStudents) r.IsSelected = selected;
        RecountSelected();
    }

    private void RecountSelected()
    {
        // Counts only the visible rows.
        SelectedCount = FilteredOldStudents.Count(r => r.IsSelected);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Notifies both the bound CanPromote property and the promote command.
    /// </summary>
    private void RaiseCanPromoteChanged()
    {
        OnPropertyChanged(nameof(CanPromote));
        ((AsyncRelayCommand)PromoteSelectedCommand).RaiseCanExecuteChanged();
    }

    private void ClearError() => ErrorMessage = null;
}
