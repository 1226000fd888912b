/*
 * Drives a student import window. It loads the school's active classes and an index of existing
 * students, lets staff tick classes and save a blank workbook for them, then reads a filled
 * workbook and turns the chosen sheet's students into row view models. Each row is checked against
 * the duplicate index by normalized first name, last name and birth date, and the sheet's class
 * code picks the target class. Import sends the selected error-free rows to the service, clears
 * the rows and rebuilds the duplicate index. Long steps set IsBusy, which blocks the commands, and
 * every step reports through ErrorMessage or StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using Microsoft.Win32;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.StudentImport;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class ImportStudentsViewModel : ViewModelBase
{
    private readonly IStudentImportService _importService;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly IThemePersistenceService _preferences;

    private bool _isBusy;
    private string _busyMessage = string.Empty;
    private string? _errorMessage;
    private string? _statusMessage;
    private string _classSearchText = string.Empty;
    private bool _isClassDropDownOpen;
    private string _classSelectionSummary = string.Empty;
    private string? _selectedFilePath;
    private StudentTemplateSheet? _selectedSheet;
    private Class? _targetClass;
    private string _summary = string.Empty;

    /// <summary>
    /// Holds the sheet list returned by the last successful read; Sheets mirrors it for binding.
    /// </summary>
    private List<StudentTemplateSheet> _sheets = new();
    /// <summary>
    /// Maps a normalized name-and-birth-date key to the warning text shown on a matching row; the
    /// keys are already normalized, so an ordinal comparer is enough.
    /// </summary>
    private readonly Dictionary<string, string> _duplicateIndex = new(StringComparer.Ordinal);

    public ImportStudentsViewModel(
        IStudentImportService importService,
        ISchoolContext schoolContext,
        ILocalizationService localization,
        IThemePersistenceService preferences)
    {
        _importService = importService ?? throw new ArgumentNullException(nameof(importService));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));

        // Template download and file browsing are blocked only while busy; import also needs a
        // target class and at least one usable row, as CanImport spells out.
        DownloadTemplateCommand = new AsyncRelayCommand(_ => DownloadTemplateAsync(), _ => !IsBusy);
        BrowseFileCommand = new AsyncRelayCommand(_ => BrowseFileAsync(), _ => !IsBusy);
        ImportCommand = new AsyncRelayCommand(_ => ImportAsync(), _ => CanImport);
        SelectAllRowsCommand = new RelayCommand(_ => SetAllRowsSelected(true));
        DeselectAllRowsCommand = new RelayCommand(_ => SetAllRowsSelected(false));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.student-import"));

        // Summary, ClassSelectionSummary and the no-file text are translated when they are
        // computed, so a language switch must rebuild or re-raise them.
        _localization.LanguageChanged += (_, _) =>
        {
            RefreshSummary();
            RefreshClassSelection();
            OnPropertyChanged(nameof(SelectedFileName));
        };

        // Sets the initial prompt text before any class has loaded, when the count is zero.
        RefreshClassSelection();
        // Started without awaiting; LoadAsync catches its own failures and shows them in
        // ErrorMessage.
        _ = LoadAsync();
    }

    #region Collections

    /// <summary>All active classes of the school, with the selection checkbox.</summary>
    public ObservableCollection<SelectableClass> Classes { get; } = new();

    /// <summary>The subset of <see cref="Classes"/> matching the class dropdown search text.</summary>
    public ObservableCollection<SelectableClass> FilteredClasses { get; } = new();

    /// <summary>One entry per class sheet read from the selected workbook.</summary>
    public ObservableCollection<StudentTemplateSheet> Sheets { get; } = new();

    /// <summary>Same classes projected to the domain type, used as the import target.</summary>
    public ObservableCollection<Class> TargetClasses { get; } = new();

    public ObservableCollection<ImportStudentRowViewModel> Rows { get; } = new();

    #endregion

    #region Commands

    public ICommand DownloadTemplateCommand { get; }
    public ICommand BrowseFileCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand SelectAllRowsCommand { get; }
    public ICommand DeselectAllRowsCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenHelpCommand { get; }

    #endregion

    #region Observable properties

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only a real change is passed on; CanImport depends on IsBusy, so it is re-raised
            // too.
            if (!SetFieldChanged(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(CanImport));
        }
    }

    public string BusyMessage
    {
        get => _busyMessage;
        private set => SetField(ref _busyMessage, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is raised on every set, even when the message did not change.
            SetField(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string ClassSearchText
    {
        get => _classSearchText;
        set
        {
            if (!SetFieldChanged(ref _classSearchText, value)) return;
            RefreshFilteredClasses();
        }
    }

    public bool IsClassDropDownOpen
    {
        get => _isClassDropDownOpen;
        set
        {
            if (!SetFieldChanged(ref _isClassDropDownOpen, value)) return;
            // Opening the dropdown clears a leftover search so the full class list shows; the
            // length check skips a needless refilter when the search is already empty.
            if (value && _classSearchText.Length > 0) ClassSearchText = string.Empty;
        }
    }

    public bool HasFilteredClasses => FilteredClasses.Count > 0;

    public int SelectedClassCount => Classes.Count(c => c.IsSelected);

    /// <summary>
    /// Three-state value for the header checkbox: with 5 classes, 0 selected gives false, 3 gives
    /// null and 5 gives true; an empty class list also gives false.
    /// </summary>
    public bool? AreAllClassesSelected
    {
        get
        {
            if (Classes.Count == 0) return false;

            var selected = SelectedClassCount;
            if (selected == 0) return false;

            return selected == Classes.Count ? true : null;
        }
        // A null from the view is treated as false, so it deselects the visible classes.
        set => SetAllClassesSelected(value ?? false);
    }

    public string ClassSelectionSummary
    {
        get => _classSelectionSummary;
        private set => SetField(ref _classSelectionSummary, value);
    }

    public string? SelectedFilePath
    {
        get => _selectedFilePath;
        private set
        {
            if (!SetFieldChanged(ref _selectedFilePath, value)) return;
            OnPropertyChanged(nameof(SelectedFileName));
            OnPropertyChanged(nameof(HasFile));
        }
    }

    /// <summary>
    /// Falls back to a translated placeholder until a workbook has been read successfully.
    /// </summary>
    public string SelectedFileName =>
        !string.IsNullOrEmpty(_selectedFilePath)
            ? Path.GetFileName(_selectedFilePath)
            : _localization.Translate("StudentImport_NoFileSelected", "No file selected");

    public bool HasFile => !string.IsNullOrEmpty(_selectedFilePath);

    public StudentTemplateSheet? SelectedSheet
    {
        get => _selectedSheet;
        set
        {
            if (!SetFieldChanged(ref _selectedSheet, value)) return;
            // Choosing a sheet rebuilds the rows and resolves the target class from that sheet.
            LoadRowsFromSelectedSheet();
        }
    }

    public Class? TargetClass
    {
        get => _targetClass;
        set
        {
            // Picking a target by hand changes CanImport and the summary.
            if (!SetFieldChanged(ref _targetClass, value)) return;
            OnPropertyChanged(nameof(CanImport));
            RefreshSummary();
        }
    }

    public bool HasRows => Rows.Count > 0;

    public string Summary
    {
        get => _summary;
        private set => SetField(ref _summary, value);
    }

    public int SelectedRowCount => Rows.Count(r => r.IsSelected);
    public int ErrorRowCount => Rows.Count(r => r.HasErrors);

    /// <summary>
    /// True only when not busy, a target class is set and at least one row is both selected and
    /// free of errors.
    /// </summary>
    public bool CanImport => !IsBusy
        && _targetClass is not null
        && Rows.Any(r => r.IsSelected && !r.HasErrors);

    #endregion

    public event EventHandler? StudentsImported;
    public event EventHandler<bool>? CloseRequested;

    #region Loading

    private async Task LoadAsync()
    {
        IsBusy = true;
        BusyMessage = _localization.Translate("StudentImport_Busy_Loading", "Loading classes...");
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var classes = await _importService.GetActiveClassesAsync(schoolId);

            // Old class items are unsubscribed before the list is replaced, so they stop calling
            // RefreshClassSelection.
            foreach (var existing in Classes)
                existing.SelectionChanged -= OnClassSelectionChanged;

            Classes.Clear();
            TargetClasses.Clear();

            foreach (var cls in classes)
            {
                var selectable = new SelectableClass(cls);
                selectable.SelectionChanged += OnClassSelectionChanged;
                Classes.Add(selectable);
                // TargetClasses gets the same classes in the same order as the selectable list.
                TargetClasses.Add(cls);
            }

            RefreshFilteredClasses();
            RefreshClassSelection();

            // Loaded after the classes; rows built after it completes are checked against it, and
            // its own failures are swallowed inside.
            await LoadDuplicateIndexAsync(schoolId);
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("StudentImport_Error_LoadClasses", "Could not load classes: {0}"),
                ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Indexes the school's active students by (first name, last name, date of birth) so each row can be
    /// flagged as a possible duplicate. The lookup keeps working if this index is unavailable.
    /// </summary>
    private async Task LoadDuplicateIndexAsync(long schoolId)
    {
        try
        {
            var students = await _importService.GetDuplicateIndexAsync(schoolId, _schoolContext.CurrentAcademicYearId);

            // The index is rebuilt from scratch each time, which lets ImportAsync refresh it after
            // students are added.
            _duplicateIndex.Clear();
            foreach (var dto in students)
            {
                // A student without a parsable birth date, or with both names blank, gets an empty
                // key and is left out.
                var key = BuildDuplicateKey(dto.FirstName, dto.LastName, ParseIndexDate(dto.DateOfBirth));
                // When several students share a key, the first one returned keeps the entry and
                // later ones are skipped.
                if (key.Length == 0 || _duplicateIndex.ContainsKey(key)) continue;
                _duplicateIndex[key] = DescribeMatch(dto);
            }
        }
        catch (Exception)
        {
            // Duplicate detection is informative only; the import must still work without it.
        }
    }

    /// <summary>
    /// Builds the warning from the existing student's code, followed by " - " and the class name
    /// when there is one.
    /// </summary>
    private string DescribeMatch(StudentNameMatchDto dto)
    {
        var location = string.IsNullOrWhiteSpace(dto.ClassName)
            ? dto.StudentCode
            : $"{dto.StudentCode} - {dto.ClassName}";

        return string.Format(
            _localization.Translate(
                "StudentImport_Warning_PossibleDuplicate",
                "A student with this name and date of birth already exists ({0})."),
            location);
    }

    #endregion

    #region Template

    private async Task DownloadTemplateAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        // Template sheets are made for every ticked class, including ones hidden by the current
        // search.
        var selected = Classes.Where(c => c.IsSelected).Select(c => c.Class).ToList();
        if (selected.Count == 0)
        {
            ErrorMessage = _localization.Translate(
                "StudentImport_Template_NoClassSelected",
                "Select at least one class to generate a template for.");
            return;
        }

        var academicYear = _schoolContext.CurrentAcademicYearName ?? string.Empty;
        var dialog = new SaveFileDialog
        {
            Title = _localization.Translate("StudentImport_SaveTemplate_Title", "Save Student Import Template"),
            Filter = "Excel Workbook|*.xlsx",
            DefaultExt = "xlsx",
            FileName = $"StudentImportTemplate_{Sanitize(academicYear)}.xlsx",
            InitialDirectory = ResolveStartFolder()
        };

        // A cancelled dialog returns before the busy state is set.
        if (dialog.ShowDialog() != true) return;

        // The folder is remembered as soon as a path is chosen, even if writing the template then
        // fails.
        RememberFolderOf(dialog.FileName);

        IsBusy = true;
        BusyMessage = _localization.Translate("StudentImport_Busy_WritingTemplate", "Creating template...");

        try
        {
            var path = dialog.FileName;
            var schoolCode = _schoolContext.CurrentSchoolCode ?? string.Empty;
            var language = _localization.CurrentLanguage;

            // Writing runs on the thread pool so the window stays responsive; selected was built
            // with ToList, so ticking classes meanwhile does not change what is written.
            await Task.Run(() => _importService.WriteTemplate(path, selected, academicYear, schoolCode, language));

            StatusMessage = string.Format(
                _localization.Translate("StudentImport_Template_Saved", "Template with {0} class sheet(s) saved to {1}"),
                selected.Count,
                path);
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("StudentImport_Error_TemplateFailed", "Could not save the template: {0}"),
                ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    #region File

    private async Task BrowseFileAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        var dialog = new OpenFileDialog
        {
            Title = _localization.Translate("StudentImport_OpenFile_Title", "Select the completed template"),
            Filter = "Excel Workbook|*.xlsx;*.xlsm",
            InitialDirectory = ResolveStartFolder()
        };

        if (dialog.ShowDialog() != true) return;

        RememberFolderOf(dialog.FileName);

        IsBusy = true;
        BusyMessage = _localization.Translate("StudentImport_Busy_Parsing", "Reading the workbook...");

        try
        {
            var path = dialog.FileName;
            // Reading also runs on the thread pool; if it throws, the previous file name, sheets
            // and rows stay as they were.
            _sheets = await Task.Run(() => _importService.ReadWorkbook(path));

            // The path is recorded only after the workbook was read without an exception.
            SelectedFilePath = path;

            Sheets.Clear();
            foreach (var sheet in _sheets)
                Sheets.Add(sheet);

            if (Sheets.Count == 0)
            {
                // Rows from an earlier file are cleared so none of them can be imported alongside
                // this error.
                ClearRows();
                ErrorMessage = _localization.Translate(
                    "StudentImport_Error_NoSheets",
                    "No student sheets were found in this workbook. Use a template downloaded from this window.");
                return;
            }

            // Selecting the first sheet fills Rows through the SelectedSheet setter.
            SelectedSheet = Sheets[0];
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("StudentImport_Error_ReadFailed", "Could not read the workbook: {0}"),
                ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void LoadRowsFromSelectedSheet()
    {
        // StatusMessage is cleared here, so a caller that wants a status after changing the sheet
        // must set it afterwards.
        ClearRows();
        StatusMessage = null;

        if (_selectedSheet is null) return;

        foreach (var student in _selectedSheet.Students)
        {
            var row = new ImportStudentRowViewModel(student, _localization);

            // Example: first name "Anne-Marie" and "ANNE  MARIE" with the same last name and birth
            // date give the same key, "anne marie|" plus the last name and the date as yyyy-MM-dd,
            // so both hit one index entry.
            var key = BuildDuplicateKey(row.FirstName, row.LastName, row.DateOfBirth);
            if (key.Length > 0 && _duplicateIndex.TryGetValue(key, out var match))
                row.MarkPossibleDuplicate(match);

            // Each row's StateChanged refreshes the summary and CanImport; ClearRows removes these
            // handlers again.
            row.StateChanged += OnRowStateChanged;
            Rows.Add(row);
        }

        // Resolved after all rows are added; it may set or clear ErrorMessage.
        ResolveTargetClass(_selectedSheet);
        OnPropertyChanged(nameof(HasRows));
        RefreshSummary();
    }

    /// <summary>
    /// Picks the class sheet's target class. When the sheet's class code matches an active class it is
    /// adopted; otherwise the operator must choose one manually.
    /// </summary>
    private void ResolveTargetClass(StudentTemplateSheet sheet)
    {
        // Codes are compared ignoring case; with no match, TargetClass becomes null and CanImport
        // stays false until a class is chosen.
        var match = TargetClasses.FirstOrDefault(c =>
            string.Equals(c.ClassCode, sheet.ClassCode, StringComparison.OrdinalIgnoreCase));

        TargetClass = match;

        if (match is null)
        {
            ErrorMessage = string.Format(
                _localization.Translate(
                    "StudentImport_Error_UnknownClass",
                    "Class code '{0}' was not recognised. Choose the target class below."),
                string.IsNullOrWhiteSpace(sheet.ClassCode) ? sheet.SheetName : sheet.ClassCode);
            return;
        }

        // A recognized class clears any earlier error, including one left by a previous sheet.
        ErrorMessage = null;
    }

    private void ClearRows()
    {
        // Handlers are removed before clearing so discarded rows no longer trigger summary
        // refreshes.
        foreach (var row in Rows)
            row.StateChanged -= OnRowStateChanged;

        Rows.Clear();
        OnPropertyChanged(nameof(HasRows));
        RefreshSummary();
    }

    private void OnRowStateChanged(object? sender, EventArgs e) => RefreshSummary();

    private void SetAllClassesSelected(bool selected)
    {
        // Only the rows visible in the dropdown are toggled, so filtering acts as a scope.
        foreach (var cls in FilteredClasses)
            cls.IsSelected = selected;

        // Each toggled item has already refreshed the text; this final call still runs when no
        // class was visible to toggle.
        RefreshClassSelection();
    }

    private void OnClassSelectionChanged(object? sender, EventArgs e) => RefreshClassSelection();

    private void RefreshFilteredClasses()
    {
        // A blank search shows every class; otherwise a class stays if its name or code contains
        // the trimmed term, ignoring case in the current culture.
        var term = _classSearchText.Trim();

        FilteredClasses.Clear();

        foreach (var cls in Classes)
        {
            if (term.Length == 0
                || cls.ClassName.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
                || cls.ClassCode.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                FilteredClasses.Add(cls);
            }
        }

        OnPropertyChanged(nameof(HasFilteredClasses));
    }

    private void RefreshClassSelection()
    {
        var selected = SelectedClassCount;

        // With 8 classes: none selected shows the prompt, all 8 give "All 8 classes" and 3 give "3
        // of 8 classes selected"; an empty list counts as none.
        ClassSelectionSummary = selected == 0
            ? _localization.Translate("StudentImport_Classes_None", "Select classes...")
            : selected == Classes.Count
                ? string.Format(_localization.Translate("StudentImport_Classes_All", "All {0} classes"), selected)
                : string.Format(_localization.Translate("StudentImport_Classes_Some", "{0} of {1} classes selected"), selected, Classes.Count);

        OnPropertyChanged(nameof(SelectedClassCount));
        OnPropertyChanged(nameof(AreAllClassesSelected));
    }

    private void SetAllRowsSelected(bool selected)
    {
        foreach (var row in Rows)
            row.IsSelected = selected;

        // One refresh after the loop covers all the changed rows.
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        // Counts are taken live from Rows; the first count is of selected rows, which can include
        // rows with errors, while ImportAsync takes only error-free ones.
        Summary = string.Format(
            _localization.Translate(
                "StudentImport_Summary_Format",
                "{0} of {1} rows ready | {2} error(s) | {3} possible duplicate(s)"),
            SelectedRowCount,
            Rows.Count,
            ErrorRowCount,
            Rows.Count(r => r.IsPossibleDuplicate));

        OnPropertyChanged(nameof(SelectedRowCount));
        OnPropertyChanged(nameof(ErrorRowCount));
        // CanImport depends on row selection and errors, so it is re-raised with the counts.
        OnPropertyChanged(nameof(CanImport));
    }

    #endregion

    #region Import

    private async Task ImportAsync()
    {
        // Returns without any message when no target class is set; the same happens below when no
        // selected row is free of errors.
        if (_targetClass is null) return;

        ErrorMessage = null;
        StatusMessage = null;

        // Rows are converted before the busy state is set, so an empty selection returns without
        // touching the UI.
        var students = Rows
            .Where(r => r.IsSelected && !r.HasErrors)
            .Select(r => r.ToStudent())
            .ToList();

        if (students.Count == 0) return;

        IsBusy = true;
        BusyMessage = _localization.Translate("StudentImport_Busy_Importing", "Importing students...");

        try
        {
            // The target is captured so the service call and the result message use the same
            // class.
            var targetClass = _targetClass;
            var result = await _importService.ImportAsync(
                _schoolContext.CurrentSchoolId,
                _schoolContext.CurrentAcademicYearId,
                targetClass.Id,
                students);

            // Clearing the sheet after the rows runs LoadRowsFromSelectedSheet with a null sheet,
            // which returns early and leaves TargetClass as it was.
            ClearRows();
            SelectedSheet = null;

            // Set after the sheet is cleared, because clearing the sheet resets StatusMessage.
            StatusMessage = string.Format(
                _localization.Translate("StudentImport_Result_Format", "{0} student(s) imported into {1}."),
                result.ImportedCount,
                targetClass.ClassName);

            // Raised before the index reload, and only when the service call succeeded.
            StudentsImported?.Invoke(this, EventArgs.Empty);

            // The index is rebuilt so a later file is checked against a fresh list from the
            // service.
            await LoadDuplicateIndexAsync(_schoolContext.CurrentSchoolId);
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("StudentImport_Error_ImportFailed", "Import failed: {0}"),
                ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// An empty result means no match is possible: it comes back when the birth date is missing or
    /// both names normalize to nothing; one empty name is still allowed, giving for example
    /// "|smith|" plus the date.
    /// </summary>
    private static string BuildDuplicateKey(string? firstName, string? lastName, DateTime? dob)
    {
        if (dob is null) return string.Empty;

        var first = NormalizeName(firstName);
        var last = NormalizeName(lastName);
        if (first.Length == 0 && last.Length == 0) return string.Empty;

        return $"{first}|{last}|{dob.Value:yyyy-MM-dd}";
    }

    /// <summary>
    /// Blank or unparsable text gives null, so that student is left out of the index; parsing uses
    /// the invariant culture and drops the time of day.
    /// </summary>
    private static DateTime? ParseIndexDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return null;
        return parsed.Date;
    }

    /// <summary>Case and diacritic insensitive key fragment, so 'André' and 'ANDRÉ' collapse together.</summary>
    private static string NormalizeName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // then drops, so "é" becomes "e".
        var decomposed = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        var lastWasSeparator = false;

        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;

            // Runs of spaces and hyphens collapse to one space and leading ones are skipped, so
            // "Jean - Luc" becomes "jean luc".
            if (char.IsWhiteSpace(c) || c == '-')
            {
                if (sb.Length > 0 && !lastWasSeparator)
                {
                    sb.Append(' ');
                    lastWasSeparator = true;
                }
                continue;
            }

            // Other punctuation, such as an apostrophe, is removed without leaving a space, so
            // "O'Brien" becomes "obrien".
            if (!char.IsLetterOrDigit(c)) continue;

            sb.Append(c);
            lastWasSeparator = false;
        }

        // Trim removes the space a trailing separator leaves, as in "Jean-" becoming "jean".
        return sb.ToString().Trim();
    }

    private string ResolveStartFolder()
    {
        try
        {
            // Falls back to the Documents folder when nothing is stored, the folder no longer
            // exists or loading the preference throws.
            var remembered = _preferences.LoadLastStudentImportFolder();
            if (!string.IsNullOrWhiteSpace(remembered) && Directory.Exists(remembered))
                return remembered;
        }
        catch (Exception)
        {
            // A missing preference is only a missing shortcut.
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private void RememberFolderOf(string filePath)
    {
        try
        {
            // Saving is best effort: any failure is ignored and the dialog flow continues.
            var folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder))
                _preferences.SaveLastStudentImportFolder(folder);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', so "A/B" gives "A_B"; an empty
    /// value gives "Template".
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);

        return sb.Length == 0 ? "Template" : sb.ToString();
    }

    #endregion
}

/// <summary>A class row in the import window, with its selection checkbox.</summary>
public sealed class SelectableClass : ViewModelBase
{
    private bool _isSelected;

    public SelectableClass(Class cls)
    {
        Class = cls;
    }

    public Class Class { get; }

    /// <summary>
    /// Pass-through properties let the dropdown bind to the wrapped class's code, name and display
    /// text directly.
    /// </summary>
    public string ClassCode => Class.ClassCode;
    public string ClassName => Class.ClassName;
    public string ClassDisplay => Class.ClassDisplay;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetFieldChanged(ref _isSelected, value)) return;
            // Raised only on a real change; the import view model listens to refresh the selection
            // summary and header checkbox.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectionChanged;
}
