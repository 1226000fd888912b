/*
 * Loads a catalog of sample class sheets and the school's existing class codes, then drives a
 * department, option and class cascade. Choosing a department rebuilds the option list, and
 * choosing an option rebuilds the grid of selectable rows. Each row wraps one catalog row and
 * refuses selection once its code already exists. It reports selection changes so the view model
 * can recompute the summary and whether import is allowed. Importing sends the ticked rows to the
 * import service for the current school, reports imported and skipped counts, raises
 * ClassesImported and reloads, so the new classes show as already added. Loading and importing
 * both run under the shared busy flag, which also blocks import.
 */
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.ClassImport;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One sample class row with an editable checkbox.
/// Wraps the plain <see cref="SampleClassRow"/> to give it mutable
/// <c>IsSelected</c> / <c>IsAlreadyAdded</c> state for the multi-select grid.
/// </summary>
public sealed class SelectableSampleClass : ViewModelBase
{
    private bool _isSelected;
    private bool _isAlreadyAdded;

    public SelectableSampleClass(SampleClassSheet sheet, SampleClassRow row)
    {
        Sheet = sheet;
        Row = row;
    }

    /// <summary>Fires when <c>IsSelected</c> changes so the parent VM can refresh <c>CanImport</c>.</summary>
    public event EventHandler? SelectionChanged;

    public SampleClassSheet Sheet { get; }
    public SampleClassRow Row { get; }
    public string ClassCode => Row.ClassCode;
    public string ClassName => Row.ClassName;
    public string OptionName => Sheet.OptionName;
    /// <summary>
    /// First character of the trimmed class name in upper case, so "  biology" gives "B"; a null or
    /// blank name gives "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Row.ClassName)
        ? "?"
        : Row.ClassName.Trim()[0].ToString().ToUpperInvariant();

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // An already-added row can never hold a selection: setting true on it stores false,
            // and the event fires only when the stored value actually changes.
            var effective = value && !_isAlreadyAdded;
            if (!SetFieldChanged(ref _isSelected, effective)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsAlreadyAdded
    {
        get => _isAlreadyAdded;
        set
        {
            if (!SetFieldChanged(ref _isAlreadyAdded, value)) return;
            // Clears the field directly rather than through IsSelected, so a row that becomes
            // already added fires SelectionChanged once, after both flags are settled.
            if (value && _isSelected)
            {
                _isSelected = false;
                OnPropertyChanged(nameof(IsSelected));
            }
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

public sealed class ClassImportViewModel : ViewModelBase
{
    private readonly IClassImportService _importService;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    public event EventHandler? ClassesImported;
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// Each sheet carries department and option codes and names plus its class rows; the code set
    /// starts case-insensitive, and after loading it is whatever set the service returns.
    /// </summary>
    private List<SampleClassSheet> _catalog = new();
    private HashSet<string> _existingCodes = new(StringComparer.OrdinalIgnoreCase);

    // Department/Option dropdowns
    public ObservableCollection<CodeName> Departments { get; } = new();
    public ObservableCollection<CodeName> Options { get; } = new();

    /// <summary>Flat list of actual class rows shown in the multi-select grid.</summary>
    public ObservableCollection<SelectableSampleClass> SampleClasses { get; } = new();

    // Commands
    public ICommand ImportSelectedCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand DeselectAllCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenHelpCommand { get; }

    // Selection state
    private CodeName? _selectedDepartment;
    public CodeName? SelectedDepartment
    {
        get => _selectedDepartment;
        set
        {
            // RefreshOptions runs on every assignment, even an unchanged one. It picks the first
            // option, and that rebuilds the grid.
            SetField(ref _selectedDepartment, value);
            RefreshOptions();
        }
    }

    private CodeName? _selectedOption;
    public CodeName? SelectedOption
    {
        get => _selectedOption;
        set
        {
            SetField(ref _selectedOption, value);
            RefreshClasses();
        }
    }

    private bool _isBusy;
    /// <summary>
    /// Raising CanImport here disables the import command for the whole of a load or import.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { SetField(ref _isBusy, value); OnPropertyChanged(nameof(CanImport)); } }

    private string _busyMessage = string.Empty;
    public string BusyMessage { get => _busyMessage; private set => SetField(ref _busyMessage, value); }

    private string? _errorMessage;
    public string? ErrorMessage { get => _errorMessage; private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private string? _statusMessage;
    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    private string _summary = string.Empty;
    public string Summary { get => _summary; private set => SetField(ref _summary, value); }

    public bool HasClasses => SampleClasses.Count > 0;

    /// <summary>
    /// True only when not busy and at least one ticked row is not already added.
    /// </summary>
    public bool CanImport => !_isBusy && SampleClasses.Any(c => c.IsSelected && !c.IsAlreadyAdded);

    public ClassImportViewModel(IClassImportService importService, ISchoolContext schoolContext, ILocalizationService localization)
    {
        _importService = importService ?? throw new ArgumentNullException(nameof(importService));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        ImportSelectedCommand = new AsyncRelayCommand(_ => ImportSelectedAsync(), _ => CanImport);
        SelectAllCommand      = new RelayCommand(_ => SetAllSelected(true));
        DeselectAllCommand    = new RelayCommand(_ => SetAllSelected(false));
        CloseCommand          = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
        // The help service is looked up in the application container at the moment of use; if none
        // is registered, the command does nothing.
        OpenHelpCommand       = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.class-import"));

        // Rebuilds the summary text so its counts appear in the newly chosen language.
        _localization.LanguageChanged += (_, _) => RefreshSummary();

        // Starts loading without awaiting; LoadAsync catches its own exceptions and shows them
        // through ErrorMessage.
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        BusyMessage = _localization.Translate("ClassImport_Busy_Loading", "Loading sample classes...");
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // The catalog load starts on a thread-pool thread, and the awaits resume on the
            // caller's context, so the collections below are changed there.
            _catalog = await Task.Run(() => _importService.LoadCatalogAsync(schoolId));
            _existingCodes = await _importService.GetExistingClassCodesAsync(schoolId);

            // One entry per department code, compared case-insensitively, keeping the first
            // sheet's name and sorting by name; two SCI/Science sheets and one ART/Arts sheet give
            // Arts, Science.
            var depts = _catalog
                .Select(s => new CodeName(s.DepartmentCode, s.DepartmentName))
                .GroupBy(d => d.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(d => d.Name)
                .ToList();

            // Captured before Clear so a reload keeps the same department if its code still
            // exists, else the first one; assigning it starts the option and grid rebuild.
            var previousDeptCode = SelectedDepartment?.Code;
            Departments.Clear();
            foreach (var d in depts) Departments.Add(d);
            SelectedDepartment = Departments.FirstOrDefault(d => string.Equals(d.Code, previousDeptCode, StringComparison.OrdinalIgnoreCase))
                              ?? Departments.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // The exception text is inserted into the localized template.
            ErrorMessage = string.Format(_localization.Translate("ClassImport_Error_LoadCatalog", "Could not load the sample class catalog: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshOptions()
    {
        Options.Clear();
        if (SelectedDepartment is not null)
        {
            // Only options from sheets in the chosen department, deduplicated by code
            // case-insensitively and sorted by name.
            var options = _catalog
                .Where(s => string.Equals(s.DepartmentCode, SelectedDepartment.Code, StringComparison.OrdinalIgnoreCase))
                .Select(s => new CodeName(s.OptionCode, s.OptionName))
                .GroupBy(o => o.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(o => o.Name)
                .ToList();
            foreach (var o in options) Options.Add(o);
        }
        // With no department or no options this assigns null, and RefreshClasses then leaves the
        // grid empty.
        SelectedOption = Options.FirstOrDefault();
    }

    private void RefreshClasses()
    {
        // Unsubscribe old rows to avoid memory leaks.
        foreach (var old in SampleClasses)
            old.SelectionChanged -= OnSelectionChanged;

        SampleClasses.Clear();

        // The sheet is found by department and option code, taking the first match in catalog order.
        var selected = SelectedOption is null
            ? null
            : _catalog.FirstOrDefault(s => string.Equals(s.DepartmentCode, SelectedDepartment?.Code, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(s.OptionCode, SelectedOption.Code, StringComparison.OrdinalIgnoreCase));

        if (selected is not null)
        {
            foreach (var row in selected.Classes)
            {
                // IsAlreadyAdded is set in the initializer before the handler is attached, so
                // building the grid causes no per-row summary refresh; one refresh runs at the
                // end.
                var item = new SelectableSampleClass(selected, row)
                {
                    IsAlreadyAdded = _existingCodes.Contains(row.ClassCode),
                };
                item.SelectionChanged += OnSelectionChanged;
                SampleClasses.Add(item);
            }
        }

        OnPropertyChanged(nameof(HasClasses));
        RefreshSummary();
    }

    private void OnSelectionChanged(object? sender, EventArgs e) => RefreshSummary();

    /// <summary>
    /// Skips already-added rows. Each changed row already refreshes the summary, and the final call
    /// covers the case where no row changed.
    /// </summary>
    private void SetAllSelected(bool selected)
    {
        foreach (var item in SampleClasses)
            if (!item.IsAlreadyAdded) item.IsSelected = selected;
        RefreshSummary();
    }

    /// <summary>
    /// Five rows with two already added and one ticked give "1 of 3 selected | 2 already added";
    /// CanImport is re-raised because the command's can-execute reads it.
    /// </summary>
    private void RefreshSummary()
    {
        var total    = SampleClasses.Count(c => !c.IsAlreadyAdded);
        var selected = SampleClasses.Count(c => c.IsSelected && !c.IsAlreadyAdded);
        var added    = SampleClasses.Count(c => c.IsAlreadyAdded);
        Summary = string.Format(_localization.Translate("ClassImport_Summary_Format", "{0} of {1} selected | {2} already added"), selected, total, added);
        OnPropertyChanged(nameof(CanImport));
    }

    private async Task ImportSelectedAsync()
    {
        // Each ticked row becomes one selection carrying its sheet's department and option codes
        // and names plus the row itself.
        var selections = SampleClasses
            .Where(c => c.IsSelected && !c.IsAlreadyAdded)
            .Select(c => new ClassImportSelection
            {
                DepartmentCode = c.Sheet.DepartmentCode,
                DepartmentName = c.Sheet.DepartmentName,
                OptionCode = c.Sheet.OptionCode,
                OptionName = c.Sheet.OptionName,
                Row = c.Row,
            })
            .ToList();

        // With nothing to send, the busy state and messages stay untouched.
        if (selections.Count == 0) return;

        IsBusy = true;
        BusyMessage = _localization.Translate("ClassImport_Busy_Importing", "Importing classes...");
        ErrorMessage = null;
        try
        {
            var result = await _importService.ImportAsync(_schoolContext.CurrentSchoolId, selections);
            // The longer message is used only when the service reports skipped rows.
            StatusMessage = result.SkippedCount > 0
                ? string.Format(_localization.Translate("ClassImport_Result_WithSkipped", "{0} class(es) imported, {1} skipped (already added)."), result.ImportedCount, result.SkippedCount)
                : string.Format(_localization.Translate("ClassImport_Result_Format", "{0} class(es) imported."), result.ImportedCount);

            ClassesImported?.Invoke(this, EventArgs.Empty);
            // Reloads the catalog and existing codes so the imported rows show as already added;
            // LoadAsync clears IsBusy in its own finally, before this method's finally does.
            await LoadAsync();
            // Rebuilds the options and the grid once more from the reloaded catalog, again
            // selecting the first option.
            RefreshOptions();
        }
        catch (Exception ex)
        {
            // Exceptions from the import call or from ClassesImported handlers land here; a failed
            // reload does not, since LoadAsync reports its own errors.
            ErrorMessage = string.Format(_localization.Translate("ClassImport_Error_ImportFailed", "Import failed: {0}"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
