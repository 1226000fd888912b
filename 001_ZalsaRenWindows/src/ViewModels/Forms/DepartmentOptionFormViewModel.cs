/*
 * Backs a screen listing the current school's departments and, for the selected department, its
 * options. Each list has one shared entry form. Edit copies a row into the form and flags that row
 * with IsEditing; Save updates the flagged row or, when no row is flagged, inserts a new record
 * and appends a wrapper for it. Changing SelectedDepartment reloads the options, and
 * LoadDepartmentsAsync rebuilds the departments and reselects the previous one by id. Deletes ask
 * for confirmation first, and repository failures are reported through ErrorMessage rather than
 * thrown.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

/// <summary>
/// ViewModel for managing Departments and their Options.
/// Uses direct commands for per-row Edit/Delete — no ribbon wiring needed.
/// </summary>
public class DepartmentOptionFormViewModel : ViewModelBase
{
    private readonly IDepartmentRepository _deptRepo;
    private readonly IOptionRepository _optRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;

    /// <summary>
    /// Both collections hold wrappers around repository models. DepartmentCount and OptionCount are
    /// not derived from them; they are set by hand after every change.
    /// </summary>
    public ObservableCollection<EditableDepartment> Departments { get; } = new();
    public ObservableCollection<EditableOption> Options { get; } = new();

    private EditableDepartment? _selectedDepartment;
    private int _optionsLoadVersion;
    public EditableDepartment? SelectedDepartment
    {
        get => _selectedDepartment;
        set
        {
            // This is a reference comparison, so reselecting the same wrapper does nothing and its
            // options are not reloaded.
            if (_selectedDepartment == value) return;
            _selectedDepartment = value;
            OnPropertyChanged(nameof(SelectedDepartment));
            OnPropertyChanged(nameof(HasSelectedDepartment));
            // The load is started without being awaited. LoadOptionsAsync catches its own
            // exceptions into ErrorMessage, so a failed load still shows up on screen.
            _ = LoadOptionsAsync();
        }
    }

    public bool HasSelectedDepartment => _selectedDepartment is not null;

    // ── Department form fields ─────────────────────────────────
    private string _deptCode       = string.Empty;
    private string _deptName       = string.Empty;
    private string _deptDescription = string.Empty;
    private bool   _deptIsActive   = true;

    public string DeptCode
    {
        get => _deptCode;
        set { SetField(ref _deptCode, value); RaiseCanSaveDept(); }
    }
    public string DeptName
    {
        get => _deptName;
        set { SetField(ref _deptName, value); RaiseCanSaveDept(); }
    }
    public string DeptDescription
    {
        get => _deptDescription;
        set => SetField(ref _deptDescription, value);
    }
    public bool DeptIsActive
    {
        get => _deptIsActive;
        set => SetField(ref _deptIsActive, value);
    }

    // ── Option form fields ─────────────────────────────────────
    private string _optCode     = string.Empty;
    private string _optName     = string.Empty;
    private bool   _optIsActive = true;

    public string OptCode
    {
        get => _optCode;
        set { SetField(ref _optCode, value); RaiseCanSaveOpt(); }
    }
    public string OptName
    {
        get => _optName;
        set { SetField(ref _optName, value); RaiseCanSaveOpt(); }
    }
    public bool OptIsActive
    {
        get => _optIsActive;
        set => SetField(ref _optIsActive, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private int _departmentCount;
    public int DepartmentCount
    {
        get => _departmentCount;
        private set => SetField(ref _departmentCount, value);
    }

    private int _optionCount;
    public int OptionCount
    {
        get => _optionCount;
        private set => SetField(ref _optionCount, value);
    }

    // ── Commands ───────────────────────────────────────────────
    public ICommand OpenHelpCommand       { get; }
    public ICommand SaveDepartmentCommand  { get; }
    public ICommand EditDepartmentCommand  { get; }   // receives EditableDepartment
    public ICommand DeleteDepartmentCommand { get; }  // receives EditableDepartment
    public ICommand SaveOptionCommand     { get; }
    public ICommand EditOptionCommand      { get; }   // receives EditableOption
    public ICommand DeleteOptionCommand    { get; }   // receives EditableOption

    public DepartmentOptionFormViewModel(
        IDepartmentRepository deptRepo,
        IOptionRepository optRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _deptRepo      = deptRepo      ?? throw new ArgumentNullException(nameof(deptRepo));
        _optRepo       = optRepo       ?? throw new ArgumentNullException(nameof(optRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator   = idGenerator   ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker   = syncTracker   ?? throw new ArgumentNullException(nameof(syncTracker));

        // Save stays disabled until both code and name are non-blank. The DeptCode and DeptName
        // setters call RaiseCanSaveDept so that WPF re-queries this predicate.
        SaveDepartmentCommand = new AsyncRelayCommand(
            _ => SaveDeptAsync(),
            _ => CanSaveDept);

        // Row commands receive the row as the command parameter. A parameter of any other type
        // arrives as null, and the handler then returns without acting.
        EditDepartmentCommand = new AsyncRelayCommand(
            p => BeginEditDeptAsync(p as EditableDepartment));

        DeleteDepartmentCommand = new AsyncRelayCommand(
            p => DeleteDeptAsync(p as EditableDepartment));

        // Options can be saved only while a department is selected, because a new option takes
        // that department's id.
        SaveOptionCommand = new AsyncRelayCommand(
            _ => SaveOptAsync(),
            _ => CanSaveOpt && HasSelectedDepartment);

        EditOptionCommand = new AsyncRelayCommand(
            p => BeginEditOptAsync(p as EditableOption));

        DeleteOptionCommand = new AsyncRelayCommand(
            p => DeleteOptAsync(p as EditableOption));

        OpenHelpCommand = new RelayCommand(_ =>
        {
            // App.Services is already a Microsoft-style IServiceProvider, so
            // reach for the help service directly.
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)
                ?.OpenTo("forms.department");
        });

        // The load is started without being awaited, so the constructor returns before any
        // departments arrive.
        _ = LoadDepartmentsAsync();
    }

    // ── Load ───────────────────────────────────────────────────

    public async Task LoadDepartmentsAsync()
    {
        await UiPause.LetTheWindowPaintAsync();
        ErrorMessage = null;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;
            var depts = await _deptRepo.GetDepartmentsAsync(schoolId);
            // The list is rebuilt from fresh wrappers. Any earlier IsEditing flag is lost, and the
            // old selected wrapper is no longer in the collection.
            Departments.Clear();
            foreach (var d in depts)
                Departments.Add(new EditableDepartment(d));
            DepartmentCount = Departments.Count;

            // Restore selection if we were on a department
            if (_selectedDepartment is not null)
            {
                // A match by model id finds the new wrapper for the previously selected
                // department. Assigning it passes the setter's reference check, because it is a
                // different instance, and reloads its options. With no match the selection becomes
                // null and the options list empties.
                var match = Departments.FirstOrDefault(d => d.Model.Id == _selectedDepartment.Model.Id);
                SelectedDepartment = match;
            }
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private async Task LoadOptionsAsync()
    {
        // The list is cleared before the null check and the fetch. Switching departments therefore
        // never leaves the previous department's options on screen, and a null selection leaves an
        // empty list with a count of 0.
        int version = ++_optionsLoadVersion;
        Options.Clear();
        OptionCount = 0;
        if (_selectedDepartment is null) return;

        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;
            var opts = await _optRepo.GetOptionsByDepartmentAsync(schoolId, _selectedDepartment.Model.Id);
            if (version != _optionsLoadVersion) return;
            foreach (var o in opts)
                Options.Add(new EditableOption(o));
            OptionCount = Options.Count;
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    // ── Department CRUD ────────────────────────────────────────

    private bool CanSaveDept => !string.IsNullOrWhiteSpace(_deptCode) && !string.IsNullOrWhiteSpace(_deptName);
    /// <summary>
    /// This invalidates every command's can-execute state, not only Save's. CanSaveDept requires
    /// only code and name, so the description may stay blank.
    /// </summary>
    private void RaiseCanSaveDept() => CommandManager.InvalidateRequerySuggested();

    private async Task SaveDeptAsync()
    {
        // The using declaration disposes the Busy scope when the method exits, whether it succeeds
        // or fails.
        using var busy = Busy.Begin();
        ErrorMessage = null;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            // The edit target is the row flagged by BeginEditDeptAsync. That method and
            // ClearDeptForm keep at most one flag set; with none set, the form is saved as a new
            // department.
            var editing = Departments.FirstOrDefault(d => d.IsEditing);
            if (editing is not null)
            {
                editing.Model.DepartmentCode = DeptCode.Trim();
                editing.Model.DepartmentName = DeptName.Trim();
                editing.Model.Details        = DeptDescription.Trim();
                editing.Model.IsActive       = DeptIsActive;
                await _deptRepo.UpdateDepartmentAsync(schoolId, editing.Model);
                // Refresh raises change notifications so that bound row cells re-read the model
                // just changed in place.
                editing.Refresh();
                editing.IsEditing = false;
            }
            else
            {
                var dept = new Department
                {
                    SchoolId       = schoolId,
                    DepartmentCode = DeptCode.Trim(),
                    DepartmentName = DeptName.Trim(),
                    Details        = DeptDescription.Trim(),
                    IsActive       = DeptIsActive,
                };
                await _deptRepo.InsertDepartmentAsync(schoolId, dept);
                // The wrapper is appended only after the insert call returns, so a failed insert
                // leaves the list unchanged.
                Departments.Add(new EditableDepartment(dept));
                DepartmentCount = Departments.Count;
            }
            // Reached only on success. After an exception the form keeps its values, so the user
            // can correct them and save again.
            ClearDeptForm();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    /// <summary>
    /// Returns a completed task because the command takes a task-returning delegate; the work
    /// itself is synchronous.
    /// </summary>
    private Task BeginEditDeptAsync(EditableDepartment? row)
    {
        if (row is null) return Task.CompletedTask;
        // Clearing every flag first keeps a single row in edit mode, which SaveDeptAsync relies
        // on.
        foreach (var d in Departments) d.IsEditing = false;
        row.IsEditing     = true;
        DeptCode          = row.Model.DepartmentCode;
        DeptName          = row.Model.DepartmentName;
        // A null description becomes an empty string because SaveDeptAsync calls Trim on
        // DeptDescription.
        DeptDescription   = row.Model.Details ?? string.Empty;
        DeptIsActive      = row.Model.IsActive;
        return Task.CompletedTask;
    }

    private async Task DeleteDeptAsync(EditableDepartment? row)
    {
        if (row is null) return;
        // The message box is modal. Any answer other than Yes, including closing the box, cancels
        // the delete.
        var result = System.Windows.MessageBox.Show(
            $"Delete department '{row.Model.DepartmentName}'? All its options will also be deleted.",
            "Confirm Delete",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (result != System.Windows.MessageBoxResult.Yes) return;

        ErrorMessage = null;
        try
        {
            await _deptRepo.DeleteDepartmentAsync(_schoolContext.CurrentSchoolId, row.Model.Id);
            Departments.Remove(row);
            DepartmentCount = Departments.Count;
            // If the deleted department was selected, the setter clears the selection and empties
            // the options list.
            if (SelectedDepartment?.Model.Id == row.Model.Id)
                SelectedDepartment = null;
            // Clearing the form also abandons any edit in progress, even one on a different row.
            ClearDeptForm();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private void ClearDeptForm()
    {
        // The code and name setters re-query command state, so Save disables again; the loop below
        // also ends any edit in progress.
        DeptCode        = string.Empty;
        DeptName        = string.Empty;
        DeptDescription = string.Empty;
        DeptIsActive    = true;
        foreach (var d in Departments) d.IsEditing = false;
    }

    // ── Option CRUD ────────────────────────────────────────────

    private bool CanSaveOpt => !string.IsNullOrWhiteSpace(_optCode) && !string.IsNullOrWhiteSpace(_optName);
    private void RaiseCanSaveOpt() => CommandManager.InvalidateRequerySuggested();

    private async Task SaveOptAsync()
    {
        using var busy = Busy.Begin();
        // The Busy scope is opened before this check, so it is disposed on this early return too.
        if (_selectedDepartment is null) return;

        ErrorMessage = null;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            // Follows the single-flag rule used for departments: the row marked by
            // BeginEditOptAsync is updated, and otherwise a new option is inserted.
            var editing = Options.FirstOrDefault(o => o.IsEditing);
            if (editing is not null)
            {
                editing.Model.OptionCode = OptCode.Trim();
                editing.Model.OptionName = OptName.Trim();
                editing.Model.IsActive   = OptIsActive;
                await _optRepo.UpdateOptionAsync(schoolId, editing.Model);
                editing.Refresh();
                editing.IsEditing = false;
            }
            else
            {
                // The new option belongs to whichever department is selected when Save runs.
                var opt = new ZalsaRen.Library.Models.Option
                {
                    SchoolId     = schoolId,
                    DepartmentId = _selectedDepartment.Model.Id,
                    OptionCode   = OptCode.Trim(),
                    OptionName   = OptName.Trim(),
                    IsActive     = OptIsActive,
                };
                await _optRepo.InsertOptionAsync(schoolId, opt);
                Options.Add(new EditableOption(opt));
                OptionCount = Options.Count;
            }
            // Reached only on success; on failure the form keeps its values, as it does for
            // departments.
            ClearOptForm();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private Task BeginEditOptAsync(EditableOption? row)
    {
        if (row is null) return Task.CompletedTask;
        foreach (var o in Options) o.IsEditing = false;
        row.IsEditing      = true;
        OptCode            = row.Model.OptionCode;
        OptName            = row.Model.OptionName;
        OptIsActive        = row.Model.IsActive;
        return Task.CompletedTask;
    }

    private async Task DeleteOptAsync(EditableOption? row)
    {
        if (row is null) return;
        var result = System.Windows.MessageBox.Show(
            $"Delete option '{row.Model.OptionName}'?",
            "Confirm Delete",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (result != System.Windows.MessageBoxResult.Yes) return;

        ErrorMessage = null;
        try
        {
            await _optRepo.DeleteOptionAsync(_schoolContext.CurrentSchoolId, row.Model.Id);
            // Only the option row and the option count change here; the department list and the
            // selection stay as they are.
            Options.Remove(row);
            OptionCount = Options.Count;
            ClearOptForm();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private void ClearOptForm()
    {
        OptCode     = string.Empty;
        OptName     = string.Empty;
        OptIsActive = true;
        foreach (var o in Options) o.IsEditing = false;
    }
}

// ── Wrapper types ──────────────────────────────────────────────

public class EditableDepartment : ViewModelBase
{
    /// <summary>
    /// SaveDeptAsync changes this model in place; the reference itself never changes.
    /// </summary>
    public Department Model { get; }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set => SetField(ref _isEditing, value);
    }

    public EditableDepartment(Department model)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(Model));
        // The empty property name follows the Model notification so that bindings on this wrapper
        // re-read every property after the model's fields have changed.
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>
/// Uses the same pattern as EditableDepartment: the option model is held by reference, SaveOptAsync
/// edits it in place, and Refresh re-notifies the bindings.
/// </summary>
public class EditableOption : ViewModelBase
{
    public ZalsaRen.Library.Models.Option Model { get; }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set => SetField(ref _isEditing, value);
    }

    public EditableOption(ZalsaRen.Library.Models.Option model)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(Model));
        OnPropertyChanged(string.Empty);
    }
}
