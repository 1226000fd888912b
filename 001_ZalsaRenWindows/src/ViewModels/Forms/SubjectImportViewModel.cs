/*
 * Backs the subject import window, as ClassImportViewModel does for classes: loads the sample
 * subject catalogue and the school's existing subject codes, drives a department, option and
 * subject cascade, and imports the ticked rows that are not yet on file. Existing subjects show
 * as already added and cannot be ticked.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.SubjectImport;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>One sample subject row with a tick box; an already-added row cannot be ticked.</summary>
public sealed class SelectableSampleSubject : ViewModelBase
{
    /// <summary>
    /// Stays false whenever the row is already added, because the setter below masks the value.
    /// </summary>
    private bool _isSelected;

    public SelectableSampleSubject(SampleSubjectSheet sheet, SampleSubjectRow row, bool isAlreadyAdded)
    {
        Sheet = sheet;
        Row = row;
        IsAlreadyAdded = isAlreadyAdded;
    }

    /// <summary>
    /// Raised only when the stored tick really changes, so the parent view model can recount its
    /// summary.
    /// </summary>
    public event EventHandler? SelectionChanged;

    public SampleSubjectSheet Sheet { get; }
    public SampleSubjectRow Row { get; }
    public string SubjectCode => Row.SubjectCode;
    public string SubjectTitle => Row.SubjectTitle;
    public string? CategoryName => Row.CategoryName;
    public int Coefficient => Row.Coefficient;
    public int? TotalMark => Row.TotalMark;
    public bool IsAlreadyAdded { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // An already-added row always stores false, so Select all leaves it unticked. Because
            // nothing changes for such a row, it also raises no event.
            if (SetFieldChanged(ref _isSelected, value && !IsAlreadyAdded))
                SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

public sealed class SubjectImportViewModel : ViewModelBase
{
    private readonly ISubjectImportService _importService;
    private readonly ISchoolContext _schoolContext;
    /// <summary>
    /// Every sample sheet from the last load; each sheet carries one department and option with
    /// their subject rows. The whole list is replaced on each load.
    /// </summary>
    private List<SampleSubjectSheet> _catalog = new();
    /// <summary>
    /// This case-insensitive set is only used until the first load. After that the field holds
    /// whatever set the service returns, with that set's comparer.
    /// </summary>
    private HashSet<string> _existingCodes = new(StringComparer.OrdinalIgnoreCase);
    private CodeName? _selectedDepartment;
    private CodeName? _selectedOption;
    private bool _isBusy;
    private string? _errorMessage;
    private string? _statusMessage;
    private string _summary = string.Empty;

    public SubjectImportViewModel(ISubjectImportService importService, ISchoolContext schoolContext)
    {
        _importService = importService ?? throw new ArgumentNullException(nameof(importService));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        ImportSelectedCommand = new AsyncRelayCommand(_ => ImportSelectedAsync(), _ => CanImport);
        SelectAllCommand = new RelayCommand(_ => SetAllSelected(true));
        DeselectAllCommand = new RelayCommand(_ => SetAllSelected(false));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));

        // Loading starts without being awaited, so the lists fill after the window opens.
        _ = LoadAsync();
    }

    public event EventHandler? CloseRequested;

    public ObservableCollection<CodeName> Departments { get; } = new();
    public ObservableCollection<CodeName> Options { get; } = new();
    public ObservableCollection<SelectableSampleSubject> SampleSubjects { get; } = new();

    public ICommand ImportSelectedCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand DeselectAllCommand { get; }
    public ICommand CloseCommand { get; }

    public CodeName? SelectedDepartment
    {
        get => _selectedDepartment;
        // The options are rebuilt on every set, even to the same department. That picks the first
        // option and rebuilds the subject rows, which drops any ticks.
        set { SetField(ref _selectedDepartment, value); RefreshOptions(); }
    }

    public CodeName? SelectedOption
    {
        get => _selectedOption;
        // Setting an option always rebuilds the subject rows and clears their ticks.
        set { SetField(ref _selectedOption, value); RefreshSubjects(); }
    }

    /// <summary>
    /// CanImport depends on the busy flag, so its change is announced here too.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { SetField(ref _isBusy, value); OnPropertyChanged(nameof(CanImport)); } }
    public string? ErrorMessage { get => _errorMessage; private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);
    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    public string Summary { get => _summary; private set => SetField(ref _summary, value); }
    /// <summary>
    /// Worked out again on each read by scanning every row.
    /// </summary>
    public bool CanImport => !_isBusy && SampleSubjects.Any(s => s.IsSelected);

    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // The catalogue is read on a thread-pool thread, while the existing codes are fetched
            // afterwards. The collection changes below run once the awaits resume on the caller's
            // context.
            _catalog = await Task.Run(() => _importService.LoadCatalogAsync(schoolId));
            _existingCodes = await _importService.GetExistingSubjectCodesAsync(schoolId);

            // The department code is remembered so that a reload, such as the one after an import,
            // keeps the user's department when it still exists.
            var previous = SelectedDepartment?.Code;
            Departments.Clear();
            // Departments are de-duplicated by code, ignoring case, and the first sheet's name is
            // kept before sorting by name. For example, sheets coded "SCI" and "sci" give one
            // entry.
            foreach (var d in _catalog.Select(s => new CodeName(s.DepartmentCode, s.DepartmentName))
                         .GroupBy(d => d.Code, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(d => d.Name))
                Departments.Add(d);
            // This assignment drives the cascade: options are rebuilt, the first option is chosen
            // and the subject rows are rebuilt against the fresh existing codes. Newly imported
            // subjects therefore show as already added. The previous option is not restored.
            SelectedDepartment = Departments.FirstOrDefault(d => string.Equals(d.Code, previous, StringComparison.OrdinalIgnoreCase))
                              ?? Departments.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not load the sample subject catalog: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshOptions()
    {
        Options.Clear();
        // With no department, the options stay empty and the option is set to null, which leaves
        // the subject list empty.
        if (SelectedDepartment is not null)
            foreach (var o in _catalog
                         .Where(s => string.Equals(s.DepartmentCode, SelectedDepartment.Code, StringComparison.OrdinalIgnoreCase))
                         .Select(s => new CodeName(s.OptionCode, s.OptionName))
                         .GroupBy(o => o.Code, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(o => o.Name))
                Options.Add(o);
        SelectedOption = Options.FirstOrDefault();
    }

    private void RefreshSubjects()
    {
        // Handlers are detached before the old rows are dropped, so discarded rows can no longer
        // trigger a recount.
        foreach (var old in SampleSubjects) old.SelectionChanged -= OnSelectionChanged;
        SampleSubjects.Clear();

        // The sheet is found by option code alone, taking the first match in the catalogue
        // whatever its department.
        var sheet = SelectedOption is null ? null
            : _catalog.FirstOrDefault(s => string.Equals(s.OptionCode, SelectedOption.Code, StringComparison.OrdinalIgnoreCase));
        foreach (var row in sheet?.Subjects ?? [])
        {
            // The null-forgiving mark holds because the loop body runs only when a sheet was
            // found.
            var item = new SelectableSampleSubject(sheet!, row, _existingCodes.Contains(row.SubjectCode));
            item.SelectionChanged += OnSelectionChanged;
            SampleSubjects.Add(item);
        }
        RefreshSummary();
    }

    private void OnSelectionChanged(object? sender, EventArgs e) => RefreshSummary();

    private void SetAllSelected(bool selected)
    {
        // Each changed row triggers its own recount through SelectionChanged. The final call also
        // covers the case where no row changed.
        foreach (var item in SampleSubjects) item.IsSelected = selected;
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        var added = SampleSubjects.Count(s => s.IsAlreadyAdded);
        // For example, 10 rows with 3 already added and 4 ticked read "4 of 7 selected | 3 already
        // added".
        Summary = $"{SampleSubjects.Count(s => s.IsSelected)} of {SampleSubjects.Count - added} selected | {added} already added";
        OnPropertyChanged(nameof(CanImport));
    }

    private async Task ImportSelectedAsync()
    {
        // Each selection carries its sheet's department and option along with the row, so the
        // service is told where every subject belongs.
        var selections = SampleSubjects.Where(s => s.IsSelected).Select(s => new SubjectImportSelection
        {
            DepartmentCode = s.Sheet.DepartmentCode,
            DepartmentName = s.Sheet.DepartmentName,
            OptionCode = s.Sheet.OptionCode,
            OptionName = s.Sheet.OptionName,
            CategoryName = s.Row.CategoryName,
            Row = s.Row,
        }).ToList();
        // Nothing is sent and the busy flag is left untouched when no row is ticked.
        if (selections.Count == 0) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var result = await _importService.ImportAsync(_schoolContext.CurrentSchoolId, selections);
            // The skipped count is mentioned only when the service skipped something.
            StatusMessage = result.SkippedCount > 0
                ? $"{result.ImportedCount} subject(s) imported, {result.SkippedCount} skipped (already added)."
                : $"{result.ImportedCount} subject(s) imported.";
            // The reload fetches fresh existing codes and rebuilds the rows. It also clears
            // ErrorMessage and resets IsBusy itself, but it leaves StatusMessage as set above.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Import failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
