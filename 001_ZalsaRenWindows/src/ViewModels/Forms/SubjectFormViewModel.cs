/*
 * Drives a master-detail subject screen for the current school. LoadAsync reads subjects,
 * categories and options off the UI thread, wraps each subject in a display row with resolved
 * names, and ApplyFilter narrows that in-memory list into the bound collection. In create mode,
 * typing a code or title also filters the list, so matching existing subjects show up while the
 * form is filled. Save refuses a duplicate code, then inserts or updates depending on whether a
 * row is being edited (_editTarget), clears the form and reloads. Delete updates the repository
 * and then both local lists; the category and import dialogs trigger a reload once they close.
 */
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.SubjectImport;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Backing ViewModel for SubjectFormWindow. Master-detail layout: filter box + subject list
/// on the left, inline form on the right (click any row to edit). Covers create, edit, and
/// delete of subjects in the flat Subject model (code, title, GCE, coefficient, mark).
/// </summary>
public class SubjectFormViewModel : ViewModelBase
{
    private readonly ISubjectRepository         _subjectRepo;
    private readonly ISubjectCategoryRepository _categoryRepo;
    private readonly IOptionRepository          _optionRepo;
    private readonly ISchoolContext             _schoolContext;
    private readonly IIdGenerator               _idGenerator;
    private readonly ISyncTracker               _syncTracker;
    private readonly ILocalizationService       _localization;

    /// <summary>
    /// Full, unfiltered rows from the last load; Subjects only ever holds a filtered, title-ordered
    /// subset of these same row instances, which is why a delete removes the row from both.
    /// </summary>
    private List<EditableSubjectRow> _allSubjects = new();

    // ---------------------------------------------------------------------------
    // Collections
    // ---------------------------------------------------------------------------

    public ObservableRangeCollection<EditableSubjectRow>        Subjects   { get; } = new();
    /// <summary>
    /// After a load, the first entry is always the Id 0 "(no category)" entry, followed by the
    /// school's categories; ClearForm and BeginEdit rely on that position.
    /// </summary>
    public ObservableRangeCollection<SubjectCategory>   Categories { get; } = new();
    public ObservableRangeCollection<Option>                 Options    { get; } = new();

    // ---------------------------------------------------------------------------
    // Properties
    // ---------------------------------------------------------------------------

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The equality guard skips re-filtering when the binding writes back the same text.
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged();
            // Filtering runs on every change against the in-memory list only; no repository call
            // is made.
            ApplyFilter();
        }
    }

    private string _searchText = string.Empty;

    public string SubjectCode
    {
        get => _subjectCode;
        // Null is turned into an empty string so the Trim calls in ApplyFilter and SaveAsync never
        // see null; the list is only re-filtered in create mode, and in edit mode it is left as it
        // is.
        set { SetField(ref _subjectCode, value ?? string.Empty); RaiseCanSave(); if (!IsEditMode) ApplyFilter(); }
    }

    private string _subjectCode = string.Empty;

    public string SubjectTitle
    {
        get => _subjectTitle;
        // Same rule as SubjectCode: null becomes empty, CanSave is re-raised, and the list is
        // re-filtered only when not editing.
        set { SetField(ref _subjectTitle, value ?? string.Empty); RaiseCanSave(); if (!IsEditMode) ApplyFilter(); }
    }

    private string _subjectTitle = string.Empty;

    public string GceCode
    {
        get => _gceCode;
        set => SetField(ref _gceCode, value ?? string.Empty);
    }

    private string _gceCode = string.Empty;

    public int Coefficient
    {
        get => _coefficient;
        set => SetField(ref _coefficient, value);
    }

    /// <summary>
    /// Default coefficient of 2 and total mark of 20 are the same values ClearForm restores after
    /// each save or cancel.
    /// </summary>
    private int _coefficient = 2;

    public int? TotalMark
    {
        get => _totalMark;
        set => SetField(ref _totalMark, value);
    }

    private int? _totalMark = 20;

    public Option? SelectedOption
    {
        get => _selectedOption;
        // Save needs an option, so CanSave is re-raised whenever this changes, including when
        // BeginEdit finds no option matching the subject's OptionId and sets null.
        set { SetField(ref _selectedOption, value); RaiseCanSave(); }
    }

    private Option? _selectedOption;

    // The "(no category)" sentinel (Id=0) is the first entry.
    public SubjectCategory? SelectedCategory
    {
        get => _selectedCategory;
        set => SetField(ref _selectedCategory, value);
    }

    private SubjectCategory? _selectedCategory;

    // ---------------------------------------------------------------------------
    // Edit state
    // ---------------------------------------------------------------------------

    private bool _isBusy;

    /// <summary>
    /// Computed from _editTarget, so every place that changes _editTarget must raise
    /// PropertyChanged for IsEditMode itself, as BeginEdit, CancelEdit and ClearForm do.
    /// </summary>
    public bool IsEditMode => _editTarget != null;

    private EditableSubjectRow? _editTarget;

    // ---------------------------------------------------------------------------
    // Error state
    // ---------------------------------------------------------------------------

    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from this value, so its change notification is raised here too.
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    private string? _errorMessage;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // Disable Save while busy or required fields are empty.
    public bool CanSave => !_isBusy
        && !string.IsNullOrWhiteSpace(SubjectCode)
        && !string.IsNullOrWhiteSpace(SubjectTitle)
        && SelectedOption != null;

    // ---------------------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------------------

    public ICommand SaveCommand             { get; }
    public ICommand CancelEditCommand       { get; }
    public ICommand EditSubjectCommand      { get; }
    public ICommand DeleteSubjectCommand    { get; }
    public ICommand OpenCategoryFormCommand { get; }
    public ICommand OpenImportSubjectsCommand { get; }

    /// <summary>
    /// Raised only by CloseCommand, always with true.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    public ICommand CloseCommand    { get; }
    public ICommand OpenHelpCommand { get; }

    // ---------------------------------------------------------------------------
    // Constructor
    // ---------------------------------------------------------------------------

    public SubjectFormViewModel(
        ISubjectRepository subjectRepo,
        ISubjectCategoryRepository categoryRepo,
        IOptionRepository optionRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker,
        ILocalizationService localization)
    {
        // Every dependency is required; a missing one fails at construction rather than at first
        // use.
        _subjectRepo   = subjectRepo   ?? throw new ArgumentNullException(nameof(subjectRepo));
        _categoryRepo  = categoryRepo  ?? throw new ArgumentNullException(nameof(categoryRepo));
        _optionRepo    = optionRepo    ?? throw new ArgumentNullException(nameof(optionRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator   = idGenerator   ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker   = syncTracker   ?? throw new ArgumentNullException(nameof(syncTracker));
        _localization  = localization  ?? throw new ArgumentNullException(nameof(localization));

        SaveCommand = new AsyncRelayCommand(
            _ => SaveAsync(),
            _ => CanSave);

        CancelEditCommand = new RelayCommand(_ => CancelEdit());

        EditSubjectCommand = new RelayCommand(p => BeginEdit(p as EditableSubjectRow));

        DeleteSubjectCommand = new AsyncRelayCommand(p => DeleteAsync(p as EditableSubjectRow));

        OpenCategoryFormCommand = new RelayCommand(_ => OpenCategoryForm());

        OpenImportSubjectsCommand = new RelayCommand(_ => OpenImportSubjectsForm());

        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
        // The help service is resolved from App.Services at click time; if it is not registered,
        // GetService returns null and the click does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.subject"));

        // Fire-and-forget: the constructor returns before data arrives, and LoadAsync turns its
        // own failures into ErrorMessage, so nothing escapes this discarded task.
        _ = LoadAsync();
    }

    // ---------------------------------------------------------------------------
    // Load
    // ---------------------------------------------------------------------------

    public async Task LoadAsync()
    {
        ErrorMessage = null;
        try
        {
            // The school id is read once, before the background task, so all three queries use the
            // same school.
            var schoolId = _schoolContext.CurrentSchoolId;

            // Capture all DB data into locals off the UI thread.
            var (subjects, categories, options) = await Task.Run(async () =>
            {
                // The three queries run one after another inside a single background task and are
                // materialised there, so only plain lists return to the caller.
                var subj = (await _subjectRepo.GetSubjectsAsync(schoolId)).ToList();
                var cats = (await _categoryRepo.GetCategoriesAsync(schoolId)).ToList();
                var opts = (await _optionRepo.GetOptionsAsync(schoolId)).ToList();
                return (subj, cats, opts);
            });

            // Category and option maps (id → name) to set text properties on each row.
            var categoryMap = categories.ToDictionary(c => c.Id, c => c.CategoryName);
            // ToDictionary throws if two items share an Id; that ends in the catch below and the
            // load is reported as failed.
            var optionMap   = options.ToDictionary(o => o.Id, o => o.OptionName);

            // Categories: prepend a "(no category)" entry so null CategoryId is representable.
            var noCategory = new SubjectCategory { Id = 0, CategoryName = "(no category)" };
            // SaveAsync maps this Id 0 entry back to a null CategoryId, so choosing it saves a
            // subject with no category.
            var categoryListWithNone = new[] { noCategory }.Concat(categories).ToList();
            Categories.ReplaceAll(categoryListWithNone);

            Options.ReplaceAll(options);
            // Select defaults if nothing is stored yet (first entry in the newly loaded sets).
            if (SelectedOption is null) SelectedOption = Options.FirstOrDefault();
            if (SelectedCategory is null) SelectedCategory = Categories.FirstOrDefault();

            // Names are looked up once per load. A subject with CategoryId 7 and no category 7 in
            // the map, or with a null CategoryId, gets an empty category name; an unknown OptionId
            // likewise gives an empty option name.
            _allSubjects = subjects
                .Select(s => new EditableSubjectRow(
                    s,
                    s.CategoryId.HasValue && categoryMap.TryGetValue(s.CategoryId.Value, out var cName) ? cName : string.Empty,
                    optionMap.GetValueOrDefault(s.OptionId, string.Empty)))
                .ToList();

            ApplyFilter();
        }
        catch (Exception ex)
        {
            // Any failure in the queries or the mapping ends here. Because _allSubjects and
            // Subjects are assigned only after the steps that can fail, the previously shown list
            // stays on screen.
            ErrorMessage = "Could not load subjects: " + ex.Message;
        }
    }

    // ---------------------------------------------------------------------------
    // Local filtering
    // ---------------------------------------------------------------------------

    private void ApplyFilter()
    {
        // Terms are combined with OR. With SearchText "math" and code "PH" in create mode, a row
        // shows if its title, code or GCE code contains either term, ignoring case.
        var terms = new List<string>();

        var search = SearchText.Trim();
        if (!string.IsNullOrWhiteSpace(search)) terms.Add(search);

        // Form fields count as terms only while creating; in edit mode only SearchText filters.
        if (!IsEditMode)
        {
            var codeTerm = SubjectCode.Trim();
            var titleTerm = SubjectTitle.Trim();
            if (!string.IsNullOrWhiteSpace(codeTerm)) terms.Add(codeTerm);
            // The title is skipped when it equals the code ignoring case, so the same text is not
            // tested twice.
            if (!string.IsNullOrWhiteSpace(titleTerm) &&
                !titleTerm.Equals(codeTerm, StringComparison.OrdinalIgnoreCase))
                terms.Add(titleTerm);
        }

        // With no filter terms, show everything in title order.
        IEnumerable<EditableSubjectRow> filtered = terms.Count == 0
            ? _allSubjects
            : _allSubjects.Where(r =>
                terms.Any(term =>
                    r.Subject.SubjectTitle.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    r.Subject.SubjectCode.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (r.Subject.GceCode?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)));

        // Both branches end here, so the list is always ordered by title.
        Subjects.ReplaceAll(filtered.OrderBy(r => r.Subject.SubjectTitle));
    }

    // ---------------------------------------------------------------------------
    // Save (create or update)
    // ---------------------------------------------------------------------------

    private async Task SaveAsync()
    {
        using var _ = Busy.Begin();
        ErrorMessage = null;
        // Setting _isBusy and raising CanSave turns Save off during the awaits below; the finally
        // block always turns it back on, even after the early duplicate return.
        _isBusy = true;
        RaiseCanSave();

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // The code is trimmed once and that same value is used for the duplicate check and the
            // saved record, so " MA " and "MA" count as the same code.
            var code     = SubjectCode.Trim();

            // Reject a code that already exists (ignoring the row being edited).
            if (await _subjectRepo.SubjectCodeExistsAsync(schoolId, code, _editTarget?.Subject.Id))
            {
                ErrorMessage = string.Format(
                    _localization.Translate("TeachWizard_Error_DuplicateCode", "A subject with the code {0} is already in this school's catalog."),
                    code);
                // On a duplicate the form keeps its contents and edit mode so the user can correct
                // the code.
                return;
            }

            // A new subject is sent with Id 0. CategoryId is null when the sentinel (Id 0) or
            // nothing is selected, and IsActive is always written as true, on update as well.
            var subject = new Subject
            {
                Id             = _editTarget?.Subject.Id ?? 0,
                SchoolId       = schoolId,
                CategoryId     = SelectedCategory?.Id > 0 ? SelectedCategory.Id : null,
                OptionId       = SelectedOption!.Id,
                SubjectCode    = code,
                SubjectTitle   = SubjectTitle.Trim(),
                GceCode        = string.IsNullOrWhiteSpace(GceCode) ? null : GceCode.Trim(),
                Coefficient    = Coefficient,
                TotalMark      = TotalMark,
                IsActive       = true,
            };

            // The presence of an edit target is the only thing that chooses between insert and
            // update.
            if (_editTarget == null) await _subjectRepo.InsertSubjectAsync(schoolId, subject);
            else                    await _subjectRepo.UpdateSubjectAsync(schoolId, subject);

            // Clearing the form before reloading means the reload's ApplyFilter sees empty form
            // fields and leaves edit mode, so the full list reappears under SearchText alone.
            ClearForm();
            // LoadAsync catches its own errors, so a failed reload shows a load message rather
            // than "Save failed".
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(
                _localization.Translate("SubjectForm_Error_Save", "Save failed: {0}"), ex.Message);
        }
        finally
        {
            _isBusy = false;
            RaiseCanSave();
        }
    }

    // ---------------------------------------------------------------------------
    // Delete
    // ---------------------------------------------------------------------------

    private async Task DeleteAsync(EditableSubjectRow? row)
    {
        using var _ = Busy.Begin();
        // A null or non-row command parameter does nothing.
        if (row == null) return;
        ErrorMessage = null;

        try
        {
            await _subjectRepo.DeleteSubjectAsync(_schoolContext.CurrentSchoolId, row.Subject.Id);
            // The list is not reloaded; removing the same row instance from both lists is enough
            // because Subjects holds instances taken from _allSubjects.
            _allSubjects.Remove(row);
            Subjects.Remove(row);
            // Rows are matched by subject Id, so deleting the subject currently in the form also
            // ends edit mode and clears the form.
            if (_editTarget?.Subject.Id == row.Subject.Id) CancelEdit();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Delete failed: " + ex.Message;
        }
    }

    // ---------------------------------------------------------------------------
    // Edit / Cancel
    // ---------------------------------------------------------------------------

    private void BeginEdit(EditableSubjectRow? row)
    {
        if (row == null) return;
        // _editTarget is set before the fields, so the SubjectCode and SubjectTitle setters see
        // edit mode and do not re-filter the list as the form fills.
        _editTarget  = row;
        SubjectCode  = row.Subject.SubjectCode;
        SubjectTitle = row.Subject.SubjectTitle;
        GceCode      = row.Subject.GceCode ?? string.Empty;
        Coefficient  = row.Subject.Coefficient;
        TotalMark    = row.Subject.TotalMark;
        // Options are matched by Id against the loaded collection; if none matches, SelectedOption
        // becomes null and Save stays disabled.
        SelectedOption = Options.FirstOrDefault(o => o.Id == row.Subject.OptionId);
        // Select the matching category or default to "(no category)" entry.
        SelectedCategory = row.Subject.CategoryId.HasValue
            ? Categories.FirstOrDefault(c => c.Id == row.Subject.CategoryId.Value)
            : Categories.FirstOrDefault(); // the "(no category)" sentinel is first
        // IsEditMode is computed, so its change must be announced explicitly once the target is
        // set.
        OnPropertyChanged(nameof(IsEditMode));
        RaiseCanSave();
    }

    private void CancelEdit()
    {
        // Clearing the target first puts the setters in ClearForm into create mode, and the final
        // ApplyFilter leaves only SearchText filtering since the form is empty.
        _editTarget = null;
        ClearForm();
        OnPropertyChanged(nameof(IsEditMode));
        ApplyFilter();
    }

    // ---------------------------------------------------------------------------
    // UI helpers
    // ---------------------------------------------------------------------------

    private void OpenCategoryForm()
    {
        try
        {
            // The category manager's ViewModel is built here with this screen's repository and
            // school context rather than taken from the container.
            var vm     = new SubjectCategoryFormViewModel(_categoryRepo, _schoolContext);
            var window = new Views.Forms.SubjectCategoryFormWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
            // ShowDialog blocks until the window closes, so the reload below picks up any
            // categories added or renamed there.
            window.ShowDialog();
            _ = LoadAsync(); // refresh categories after the Category Manager closes
        }
        catch (Exception ex) { ErrorMessage = "Could not open Category Manager: " + ex.Message; }
    }

    private void OpenImportSubjectsForm()
    {
        try
        {
            // A missing registration throws here and is reported through ErrorMessage by the catch
            // below.
            var importService = App.Services.GetService(typeof(ISubjectImportService)) as ISubjectImportService
                ?? throw new InvalidOperationException("ISubjectImportService not registered");
            var vm     = new SubjectImportViewModel(importService, _schoolContext);
            var window = new Views.Forms.SubjectImportWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
            // The reload runs only after this modal window closes.
            window.ShowDialog();
            // Refresh the subject list so newly imported rows appear.
            _ = LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = "Could not open Import Subjects: " + ex.Message; }
    }

    /// <summary>
    /// Used after a save and by CancelEdit; it restores the defaults and selects the first option
    /// and the "(no category)" entry.
    /// </summary>
    private void ClearForm()
    {
        SubjectCode  = string.Empty;
        SubjectTitle = string.Empty;
        GceCode      = string.Empty;
        Coefficient  = 2;
        TotalMark    = 20;
        SelectedOption  = Options.FirstOrDefault();
        SelectedCategory = Categories.FirstOrDefault();  // "(no category)" sentinel
        // The target is cleared last, so when called from edit mode the field resets above do not
        // re-filter the list.
        _editTarget = null;
        OnPropertyChanged(nameof(IsEditMode));
    }

    /// <summary>
    /// Called after every change that affects CanSave: the required fields, the option and the busy
    /// flag.
    /// </summary>
    private void RaiseCanSave() => OnPropertyChanged(nameof(CanSave));
}

/// <summary>
/// Presentation row for the subject list: wraps the flat subject with its
/// pre-resolved category/option names and a title-derived initial for the avatar glyph.
/// </summary>
public sealed class EditableSubjectRow : ViewModelBase
{
    /// <summary>
    /// Category and option names are fixed when the row is built, so a renamed category shows its
    /// new name only after a reload. Initial takes the title's first character in upper case, for
    /// example "algebra" gives "A", and an empty or whitespace title gives "?".
    /// </summary>
    public EditableSubjectRow(Subject subject, string categoryName, string optionName)
    {
        Subject      = subject;
        CategoryName = categoryName;
        OptionName   = optionName;
    }

    /// <summary>
    /// ApplyFilter, BeginEdit, SaveAsync and DeleteAsync all read the subject through this
    /// property.
    /// </summary>
    public Subject Subject      { get; }
    public string CategoryName { get; }
    public string OptionName   { get; }

    /// <summary>First letter of the subject title, for the xaml avatar glyph.</summary>
    public string Initial => !string.IsNullOrWhiteSpace(Subject.SubjectTitle)
        ? Subject.SubjectTitle[0].ToString().ToUpper()
        : "?";
}
