/*
 * Backs a WPF form that either registers a new pupil or edits one passed in as a
 * StudentWithClassDto; the choice is fixed at construction and decides which commands can run.
 * LoadAsync must be awaited after construction to fill the class list, select the pupil's current
 * class and, in insert mode only, build the in-memory name index behind the similar-name and
 * duplicate hints. Any change to a name reruns that matching, and changes to class, first name,
 * gender or busy state re-evaluate the save commands. A chosen photo stays staged as a file path
 * until a save, which resizes it into the per-user StudentPhotos folder under the student code and
 * stores only the file name. Saving in edit mode writes the pupil record first, then asks for
 * confirmation of any class change through the transfer service before moving the registration.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Infrastructure;
using Microsoft.Win32;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// ViewModel for the Student Registration and Edit form.
/// Handles both insert and edit modes.
/// </summary>
public sealed class StudentFormViewModel : ViewModelBase
{
    /// <summary>
    /// Dependencies are required; the constructor throws ArgumentNullException for any null one.
    /// </summary>
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IIdGenerator _idGenerator;
    private readonly IStudentCodeGenerator _codeGenerator;
    private readonly IImageProcessor _imageProcessor;
    private readonly ILocalizationService _localization;
    private readonly IClassTransferService _classTransfer;
    private readonly Dispatcher _dispatcher;

    /// <summary>The student being edited, or null in insert mode.</summary>
    private readonly StudentWithClassDto? _existing;

    // ── Staged Photo ────────────────────────────────────────────────────
    private string? _pendingPhotoPath;
    /// <summary>
    /// Holds the stored photo file name from the edited record; UpdateAsync keeps it unless a new
    /// photo is staged, and DeleteAsync removes that file.
    /// </summary>
    private string? _originalImageUrl; // existing image filename in edit mode

    /// <summary>
    /// Set after a successful insert or update to the pupil's class id and student id, before
    /// StudentSaved fires.
    /// </summary>
    public RegisteredStudent? LastRegistered { get; private set; }
    /// <summary>
    /// The flag is true after a successful save, update or delete and false when the user cancels.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;
    public event EventHandler? StudentSaved;
    public event EventHandler? StudentDeleted;
    /// <summary>Fired after a save when "Save and Continue" is used, to signal the View to clear for next entry.</summary>
    public event EventHandler? FieldsCleared;

    // ── Constructors ─────────────────────────────────────────────────────
    public StudentFormViewModel(
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        IStudentCodeGenerator codeGenerator,
        IImageProcessor imageProcessor,
        ILocalizationService localization,
        IClassTransferService classTransfer)
        : this(studentRepo, classRepo, schoolContext, idGenerator, codeGenerator,
               imageProcessor, localization, classTransfer, existing: null)
    { }

    /// <summary>
    /// One entry per pupil from the name index: the row shown in the hint list, its normalized
    /// first and last names, and the "first last" key that typed tokens are searched in.
    /// </summary>
    private readonly List<(StudentNameMatchRowViewModel Row, string First, string Last, string Key)> _searchIndex = new();
    /// <summary>
    /// Caps the visible hint list; with 11 matches, 8 rows show and SimilarOverflowCount becomes 3.
    /// </summary>
    private const int MaxSuggestions = 8;
    private int _similarOverflowCount;
    private bool _showDuplicateWarning;
    private string? _duplicateWarningMessage;

    public ObservableCollection<StudentNameMatchRowViewModel> SimilarStudents { get; } = new();

    /// <summary>
    /// Mode is assigned before PopulateFromDto, so the name setters it triggers see edit mode and
    /// RefreshNameHints returns at once. Commands are created after the pre-fill, which is why
    /// RaiseCanSaveChanged uses null-conditional casts that skip commands that don't exist yet.
    /// </summary>
    public StudentFormViewModel(
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        IStudentCodeGenerator codeGenerator,
        IImageProcessor imageProcessor,
        ILocalizationService localization,
        IClassTransferService classTransfer,
        StudentWithClassDto? existing)
    {
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _codeGenerator = codeGenerator ?? throw new ArgumentNullException(nameof(codeGenerator));
        _imageProcessor = imageProcessor ?? throw new ArgumentNullException(nameof(imageProcessor));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _classTransfer = classTransfer ?? throw new ArgumentNullException(nameof(classTransfer));
        // Captured here, so the view model has to be constructed on the UI thread whose dispatcher
        // owns the bound view; LoadAsync and LoadSearchIndexAsync marshal collection changes onto
        // it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _existing = existing;

        Classes = new ObservableCollection<Class>();
        Mode = existing is null ? StudentFormMode.Insert : StudentFormMode.Edit;

        // Pre-fill if editing
        if (existing is not null)
        {
            PopulateFromDto(existing);
        }

        // Commands
        SaveAndContinueCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: false), _ => CanSave && IsInsertMode);
        SaveAndCloseCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true), _ => CanSave && IsInsertMode);
        UpdateCommand = new AsyncRelayCommand(_ => UpdateAsync(), _ => CanSave && IsEditMode);
        // Delete does not depend on CanSave, so a record can be deleted even while required fields
        // are blank.
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => IsEditMode && !IsBusy);
        CancelCommand = new RelayCommand(_ => RequestClose(false));
        SelectPhotoCommand = new RelayCommand(_ => SelectPhoto());
        CapturePhotoCommand = new RelayCommand(_ => CapturePhoto());
        ClearPhotoCommand = new RelayCommand(_ => ClearPhoto(), _ => HasPhoto);

        // The header strings are computed on each read, so a language change only has to raise
        // their names for the view to fetch new translations.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(HeaderTutorial));
        };

        // The help service is resolved when the command runs; if none is registered the command
        // does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(Services.IHelpService)) as Services.IHelpService)?.OpenTo("forms.student"));
    }

    // ── Mode ─────────────────────────────────────────────────────────────
    public StudentFormMode Mode { get; }
    public bool IsInsertMode => Mode == StudentFormMode.Insert;
    public bool IsEditMode => Mode == StudentFormMode.Edit;

    // ── Headers ───────────────────────────────────────────────────────────
    public string WindowTitle => IsEditMode
        ? _localization.Translate("StudentForm_Title_Edit", "Edit Student")
        : _localization.Translate("StudentForm_Title_Insert", "Register New Student");

    public string HeaderTitle => IsEditMode
        ? _localization.Translate("StudentForm_Header_Edit", "Edit Student Record")
        : _localization.Translate("StudentForm_Header_Insert", "Register New Student");

    public string HeaderTutorial => IsEditMode
        ? _localization.Translate("StudentForm_Tutorial_Edit", "Update the fields below and click Update Record, or delete the student.")
        : _localization.Translate("StudentForm_Tutorial_Insert", "Fill in the required fields below. Fields marked (optional) may be left blank.");

    // ── Classes list ─────────────────────────────────────────────────────
    public ObservableCollection<Class> Classes { get; }

    // ── Similar students / duplicate detection (insert mode only) ────────

    public bool HasSimilarStudents => SimilarStudents.Count > 0;

    /// <summary>
    /// Raises HasSimilarOverflow as well, because that property is derived from this count and has
    /// no setter of its own.
    /// </summary>
    public int SimilarOverflowCount
    {
        get => _similarOverflowCount;
        private set
        {
            if (SetField(ref _similarOverflowCount, value))
                OnPropertyChanged(nameof(HasSimilarOverflow));
        }
    }

    public bool HasSimilarOverflow => _similarOverflowCount > 0;

    /// <summary>True when a student with the exact same normalized first AND last name is on record.</summary>
    public bool ShowDuplicateWarning
    {
        get => _showDuplicateWarning;
        private set => SetField(ref _showDuplicateWarning, value);
    }

    /// <summary>Message shown with <see cref="ShowDuplicateWarning"/>.</summary>
    public string? DuplicateWarningMessage
    {
        get => _duplicateWarningMessage;
        private set => SetField(ref _duplicateWarningMessage, value);
    }

    // ── Selected class ────────────────────────────────────────────────────
    private Class? _selectedClass;
    /// <summary>
    /// Clearing the error and re-evaluating commands only happens when the value really changes,
    /// because SetField returns false for an equal value.
    /// </summary>
    public Class? SelectedClass
    {
        get => _selectedClass;
        set { if (SetField(ref _selectedClass, value)) { ClearError(); RaiseCanSaveChanged(); } }
    }

    // ── Student fields ────────────────────────────────────────────────────
    private string _firstName = string.Empty;
    public string FirstName
    {
        get => _firstName;
        set
        {
            // Null is stored as an empty string so normalization and the CanSave whitespace check
            // always get a string.
            if (SetField(ref _firstName, value ?? string.Empty))
            {
                ClearError();
                RaiseCanSaveChanged();
                RefreshNameHints();
            }
        }
    }

    private string _lastName = string.Empty;
    public string LastName
    {
        get => _lastName;
        set
        {
            // Last name is optional, so unlike the first-name setter it does not clear the error
            // or re-evaluate the save commands; it still reruns the hints because full-name
            // matching needs both names.
            if (SetField(ref _lastName, value ?? string.Empty))
                RefreshNameHints();
        }
    }

    private string? _selectedGender;
    public string? SelectedGender
    {
        get => _selectedGender;
        // Blank or whitespace input is stored as null, so CanSave and Validate treat "" and "  "
        // as no gender chosen.
        set { if (SetField(ref _selectedGender, string.IsNullOrWhiteSpace(value) ? null : value)) { ClearError(); RaiseCanSaveChanged(); } }
    }

    private DateTime? _dateOfBirth;
    public DateTime? DateOfBirth
    {
        get => _dateOfBirth;
        set { if (SetField(ref _dateOfBirth, value)) { ClearError(); RaiseCanSaveChanged(); } }
    }

    private string _placeOfBirth = string.Empty;
    public string PlaceOfBirth { get => _placeOfBirth; set => SetField(ref _placeOfBirth, value ?? string.Empty); }

    private string _govUniqueIdentifier = string.Empty;
    public string GovUniqueIdentifier { get => _govUniqueIdentifier; set => SetField(ref _govUniqueIdentifier, value ?? string.Empty); }

    private string _address = string.Empty;
    public string Address { get => _address; set => SetField(ref _address, value ?? string.Empty); }

    // ── Photo ─────────────────────────────────────────────────────────────
    private BitmapImage? _displayPhoto;
    public BitmapImage? DisplayPhoto
    {
        get => _displayPhoto;
        private set
        {
            // HasPhoto is derived from this field and needs its own notification, and the requery
            // lets WPF re-check command states such as ClearPhotoCommand's HasPhoto condition.
            SetField(ref _displayPhoto, value);
            OnPropertyChanged(nameof(HasPhoto));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasPhoto => _displayPhoto is not null;

    // ── Busy / Error ──────────────────────────────────────────────────────
    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set { if (SetField(ref _isBusy, value)) RaiseCanSaveChanged(); } }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        internal set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// Only class, first name and gender are required; the other fields may be blank and are saved
    /// as null.
    /// </summary>
    public bool CanSave =>
        !IsBusy &&
        SelectedClass is not null &&
        !string.IsNullOrWhiteSpace(FirstName) &&
        !string.IsNullOrWhiteSpace(SelectedGender);

    // ── Commands ──────────────────────────────────────────────────────────
    public ICommand OpenHelpCommand { get; }
    public ICommand SaveAndContinueCommand { get; }
    public ICommand SaveAndCloseCommand { get; }
    public ICommand UpdateCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SelectPhotoCommand { get; }
    public ICommand CapturePhotoCommand { get; }
    public ICommand ClearPhotoCommand { get; }

    // ── Load ──────────────────────────────────────────────────────────────
    public async Task LoadAsync()
    {
        // The finally block resets IsBusy whether loading classes or the search index fails or
        // succeeds.
        IsBusy = true;
        try
        {
            var classes = await _classRepo.GetClassesAsync(_schoolContext.CurrentSchoolId);
            _dispatcher.Invoke(() =>
            {
                Classes.Clear();
                // Classes are listed in case-insensitive order of class code.
                foreach (var c in classes.OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
                    Classes.Add(c);

                // In edit mode the pupil's class is chosen by id; if it is not in the loaded list
                // SelectedClass stays null and saving is blocked until a class is picked.
                if (_existing is not null)
                    SelectedClass = Classes.FirstOrDefault(c => c.Id == _existing.ClassId);
            });

            // The search index is only needed when registering a new student.
            if (IsInsertMode)
                await LoadSearchIndexAsync();
        }
        catch (Exception ex)
        {
            // Only class loading can end up here, because LoadSearchIndexAsync handles its own
            // errors.
            ErrorMessage = "Failed to load classes: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Indexes every pupil name for the current school and academic year, normalized once here so
    /// that each keystroke only compares strings.
    /// </summary>
    private async Task LoadSearchIndexAsync()
    {
        try
        {
            var rows = await _studentRepo.GetStudentNameSearchIndexAsync(
                _schoolContext.CurrentSchoolId,
                _schoolContext.CurrentAcademicYearId);

            // The index and SimilarStudents are both changed on the dispatcher thread, so
            // RefreshNameHints never sees a half-built list.
            _dispatcher.Invoke(() =>
            {
                _searchIndex.Clear();

                foreach (var dto in rows)
                {
                    var first = NormalizeName(dto.FirstName);
                    var last = NormalizeName(dto.LastName);

                    // Matched against "first last" so tokens from either name can hit.
                    var key = string.IsNullOrEmpty(last) ? first : first + " " + last;
                    // A pupil with no last name is keyed by the first name alone, so there is no
                    // trailing space in the key.
                    _searchIndex.Add((new StudentNameMatchRowViewModel(dto), first, last, key));
                }

                // Called again once the index is loaded, so a name typed while it was still
                // loading gets its hints.
                RefreshNameHints();
            });
        }
        catch
        {
            // Not worth failing the form over. Worst case the dup hints simply show nothing.
        }
    }

    /// <summary>
    /// Recomputes the similar-name list. Split out from <see cref="FirstName"/>/<see cref="LastName"/>
    /// because both have to be current for a full-name match to be honest.
    /// </summary>
    private void RefreshNameHints()
    {
        // Edit mode never builds the index, so hints are skipped entirely.
        if (!IsInsertMode)
            return;

        var typedFirst = NormalizeName(FirstName);
        var typedLast = NormalizeName(LastName);

        // The list is rebuilt on every call, so the shown rows always match the current name.
        SimilarStudents.Clear();

        // Word-order insensitive on purpose: every typed token must appear somewhere in the
        // indexed full name, whatever order the names were entered in.
        var tokens = (typedFirst + " " + typedLast)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // An empty index or an empty name still resets the overflow count and the duplicate state,
        // so no stale warning remains after the name is cleared.
        if (_searchIndex.Count == 0 || tokens.Length == 0)
        {
            SimilarOverflowCount = 0;
            OnPropertyChanged(nameof(HasSimilarStudents));
            UpdateDuplicateWarning(typedFirst, typedLast);
            return;
        }

        // Tokens are matched as ordinal substrings, so typing "al" matches both "ali ben" and
        // "khalid". Typing first "ben" with last "ali" also matches key "ali ben", because every
        // token is only required to appear somewhere in the key.
        var matches = _searchIndex
            .Where(e => tokens.All(t => e.Key.Contains(t, StringComparison.Ordinal)))
            // Exact-name hits are the ones the warning calls out, so they lead the list.
            .OrderByDescending(e => e.First == typedFirst && e.Last == typedLast)
            .ThenBy(e => e.Key, StringComparer.Ordinal)
            .ToList();

        // Because of the ordering above, exact-name matches come first and are always among the
        // rows shown.
        foreach (var hit in matches.Take(MaxSuggestions))
            SimilarStudents.Add(hit.Row);

        // Clamped at zero, so a result list shorter than the cap gives 0 and not a negative
        // number.
        SimilarOverflowCount = Math.Max(0, matches.Count - MaxSuggestions);

        // SimilarStudents is an ObservableCollection, but HasSimilarStudents is a plain computed
        // property and has to be raised by hand.
        OnPropertyChanged(nameof(HasSimilarStudents));
        UpdateDuplicateWarning(typedFirst, typedLast);
    }

    /// <summary>
    /// Counts pupils whose normalized first and last names both equal the typed ones; an empty
    /// typed last name matches only pupils indexed with no last name.
    /// </summary>
    private void UpdateDuplicateWarning(string typedFirst, string typedLast)
    {
        // No warning until a first name has been typed.
        if (string.IsNullOrEmpty(typedFirst))
        {
            ShowDuplicateWarning = false;
            DuplicateWarningMessage = null;
            return;
        }

        var exact = _searchIndex
            .Where(e => e.First == typedFirst && e.Last == typedLast)
            .Select(e => e.Row)
            .ToList();

        if (exact.Count == 0)
        {
            ShowDuplicateWarning = false;
            DuplicateWarningMessage = null;
            return;
        }

        // The message names only the first exact match; with several matches the template adds the
        // total as {0}.
        var first = exact[0];
        var classBit = first.HasClass
            ? first.ClassDisplay
            : _localization.Translate("StudentForm_Dup_NoClass", "no class on record");

        // Both templates use {1} for the existing pupil's full name and {2} for its class or the
        // no-class text; the single-match template does not use {0}.
        var template = exact.Count > 1
            ? _localization.Translate("StudentForm_Dup_Warning_Many",
                "{0} students named \"{1}\" already exist (e.g. {2}). Make sure you are not registering the same child twice.")
            : _localization.Translate("StudentForm_Dup_Warning_One",
                "A student named \"{1}\" already exists ({2}). Make sure you are not registering the same child twice.");

        DuplicateWarningMessage = string.Format(template, exact.Count, first.FullName, classBit);
        ShowDuplicateWarning = true;
    }

    /// <summary>
    /// Lower-cases, folds diacritics and collapses whitespace so "Ali  ", "ali" and "ALI"
    /// all compare equal.
    /// </summary>
    private static string NormalizeName(string? value)
    {
        // Null, empty and whitespace-only input all give an empty string, which the callers read
        // as "nothing typed".
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Example: "  Élodie   MARTIN " trims and lowercases to "élodie   martin", and FormD
        // splits "é" into "e" plus a combining accent.
        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(normalized.Length);
        var previousWasSpace = false;

        foreach (var c in normalized)
        {
            // Drop the combining marks NormalizationForm.FormD pulled apart ("é" → "e" + U+0301).
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;

            // Any run of whitespace becomes one plain space, so "élodie   martin" is reduced to
            // "elodie martin" after the accent is dropped.
            if (char.IsWhiteSpace(c))
            {
                if (previousWasSpace)
                    continue;

                sb.Append(' ');
                previousWasSpace = true;
            }
            else
            {
                sb.Append(c);
                previousWasSpace = false;
            }
        }

        // The final Trim removes a single space left at an edge, and FormC recomposes whatever
        // characters remain.
        return sb.ToString().Trim().Normalize(NormalizationForm.FormC);
    }

    // ── Save ──────────────────────────────────────────────────────────────
    private async Task SaveAsync(bool closeAfter)
    {
        // Validation runs before the busy flag is set, so a failed check shows its message without
        // disabling the form.
        if (!Validate()) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;

            // Allocate IDs
            var studentId = await _idGenerator.NextIdAsync("students", schoolId);
            // The code is generated before the photo is processed because the photo file is named
            // after it.
            var studentCode = await _codeGenerator.GenerateAsync();

            // Process photo
            string? imageUrl = null;
            // The photo is written before the insert so that its file name can go into the record;
            // if the insert then fails, the written file stays on disk.
            if (_pendingPhotoPath is not null)
                imageUrl = ProcessAndSavePhoto(_pendingPhotoPath, studentCode);

            var student = new Student
            {
                Id = studentId,
                StudentCode = studentCode,
                FirstName = FirstName.Trim(),
                LastName = string.IsNullOrWhiteSpace(LastName) ? null : LastName.Trim(),
                Gender = SelectedGender!,
                DateOfBirth = DateOfBirth?.Date,
                PlaceOfBirth = NullIfBlank(PlaceOfBirth),
                GovUniqueIdentifier = NullIfBlank(GovUniqueIdentifier),
                Address = NullIfBlank(Address),
                ImageUrl = imageUrl,
                IsActive = true
            };

            // The student record and its registration in the selected class and current academic
            // year are written by one repository call.
            await _studentRepo.InsertStudentWithRegistrationAsync(
                schoolId, academicYearId, SelectedClass!.Id, student);

            LastRegistered = new RegisteredStudent(SelectedClass.Id, studentId);
            StudentSaved?.Invoke(this, EventArgs.Empty);

            // "Save and close" ends the dialog with a true result, while "save and continue" keeps
            // the form open for the next pupil in the same class.
            if (closeAfter)
            {
                RequestClose(true);
            }
            else
            {
                // Reset for next entry
                ClearFieldsKeepClass();
            }
        }
        catch (Exception ex)
        {
            // The message of any failure in ID allocation, photo processing or the insert is shown
            // in the form.
            ErrorMessage = ex.Message;
        }
        finally { IsBusy = false; }
    }

    // ── Update ────────────────────────────────────────────────────────────
    private async Task UpdateAsync()
    {
        // Edit mode keeps the stored student id and code; only the editable fields, the photo name
        // and possibly the class change.
        if (!Validate()) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;

            // Photo handling
            string? imageUrl = _originalImageUrl;
            if (_pendingPhotoPath is not null)
            {
                // The new file is named after the student code and may have the same path as the
                // old one, in which case it is overwritten in place; an old file under another name
                // is deleted only after the record update succeeds.
                imageUrl = ProcessAndSavePhoto(_pendingPhotoPath, _existing!.StudentCode);
            }

            var student = new Student
            {
                Id = _existing!.StudentId,
                StudentCode = _existing.StudentCode,
                FirstName = FirstName.Trim(),
                LastName = string.IsNullOrWhiteSpace(LastName) ? null : LastName.Trim(),
                Gender = SelectedGender!,
                DateOfBirth = DateOfBirth?.Date,
                PlaceOfBirth = NullIfBlank(PlaceOfBirth),
                GovUniqueIdentifier = NullIfBlank(GovUniqueIdentifier),
                Address = NullIfBlank(Address),
                ImageUrl = imageUrl,
                IsActive = true
            };

            // The pupil record is written before the class prompt, so cancelling the class change
            // leaves the field edits saved and keeps the form open without raising StudentSaved.
            await _studentRepo.UpdateStudentAsync(schoolId, student);
            // Delete old photo if it existed under another name
            if (_originalImageUrl is not null &&
                !string.Equals(_originalImageUrl, imageUrl, StringComparison.OrdinalIgnoreCase))
                DeletePhotoFile(_originalImageUrl);
            _originalImageUrl = imageUrl;
            // On cancel the method returns through finally, which still clears IsBusy.
            if (!await SaveClassAsync(schoolId))
                return;

            LastRegistered = new RegisteredStudent(SelectedClass!.Id, _existing.StudentId);
            StudentSaved?.Invoke(this, EventArgs.Empty);
            RequestClose(true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Applies a pending class change. Changing the class also changes which fee dues apply, so
    /// the change is worked out up front and confirmed before anything is written.
    /// </summary>
    /// <returns><c>false</c> only when the user cancelled; the name/photo edit still saves.</returns>
    private async Task<bool> SaveClassAsync(long schoolId)
    {
        // When the class is unchanged, no plan is asked for and no prompt is shown.
        var toClassId = SelectedClass!.Id;
        if (toClassId == _existing!.ClassId)
            return true;

        var plan = await _classTransfer.PlanAsync(
            schoolId,
            _schoolContext.CurrentAcademicYearId,
            _existing.StudentId,
            _existing.ClassId,
            toClassId);

        // The user sees a prompt with the plan worked out by the transfer service and the old and
        // new class names before anything about the class is written.
        var answer = ClassChangePrompt.Ask(
            plan,
            _existing.FullName,
            NameOf(_existing.ClassId, _existing.ClassCode),
            NameOf(toClassId, SelectedClass.ClassCode),
            _localization);

        if (answer == ClassChangeAnswer.Cancel)
            return false;

        // Fees already paid are carried to the new class only when the user chose Transfer; any
        // other non-cancel answer moves the pupil without them.
        await _classTransfer.MoveAsync(
            schoolId, _existing.RegistrationId, plan,
            moveMoney: answer == ClassChangeAnswer.Transfer);
        return true;
    }

    /// <summary>
    /// Prefers the class code from the loaded list, then the given fallback, then the raw id; for
    /// id 42 with no listed code and a blank fallback the result is "42".
    /// </summary>
    private string NameOf(long classId, string? fallback)
    {
        var cls = Classes.FirstOrDefault(c => c.Id == classId);
        if (cls is not null && !string.IsNullOrWhiteSpace(cls.ClassCode))
            return cls.ClassCode;
        return string.IsNullOrWhiteSpace(fallback) ? classId.ToString() : fallback;
    }

    // ── Delete ────────────────────────────────────────────────────────────
    private async Task DeleteAsync()
    {
        // Runs only in edit mode, and the confirmation dialog is shown before the busy flag is
        // set, so declining changes nothing.
        if (_existing is null) return;

        var msg = string.Format(
            _localization.Translate("StudentForm_Delete_Confirm_Msg", "Are you sure you want to permanently delete the student record for \"{0}\"?\n\nThis cannot be undone."),
            _existing.FullName);
        var title = _localization.Translate("StudentForm_Delete_Confirm_Title", "Confirm Delete");
            
        var confirm = MessageBox.Show(
            msg,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // The record is deleted first; the photo file and sync log entry follow only if that
            // call succeeds.
            await _studentRepo.DeleteStudentCompletelyAsync(schoolId, _existing.StudentId);

            if (_originalImageUrl is not null)
                DeletePhotoFile(_originalImageUrl);
            // The sync change is logged with null data because a deletion needs only the table,
            // operation and ids.
            await LogSyncAsync("students", "DELETE", schoolId, _existing.StudentId, null);

            StudentDeleted?.Invoke(this, EventArgs.Empty);
            RequestClose(true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally { IsBusy = false; }
    }

    // ── Photo ─────────────────────────────────────────────────────────────
    private void SelectPhoto()
    {
        // The picked file is only staged and previewed here; nothing is copied until a save.
        var dlg = new OpenFileDialog
        {
            Title = "Select Student Photo",
            Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|All files (*.*)|*.*"
        };

        if (dlg.ShowDialog() != true) return;
        ApplyPendingPhoto(dlg.FileName);
    }

    /// <summary>
    /// Opens the Windows Camera app through the shell and then a file picker, so the user can
    /// choose the photo just taken; the picker opens whether or not the app started.
    /// </summary>
    private void CapturePhoto()
    {
        // Try to open Windows Camera app first
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "shell:AppsFolder\\Microsoft.WindowsCamera_8wekyb3d8bbwe!App",
                UseShellExecute = true
            });
        }
        catch
        {
            // Camera app not available; the file picker below still works
        }

        // Also offer to pick from Camera Roll
        var cameraRoll = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "Camera Roll");

        // Starts in the Camera Roll folder under Pictures when it exists, otherwise in the
        // dialog's default folder.
        var dlg = new OpenFileDialog
        {
            Title = "Select Captured Photo",
            InitialDirectory = Directory.Exists(cameraRoll) ? cameraRoll : null,
            Filter = "Image files (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|All files (*.*)|*.*"
        };

        if (dlg.ShowDialog() != true) return;
        ApplyPendingPhoto(dlg.FileName);
    }

    /// <summary>
    /// Drops only the staged path and the preview; in edit mode _originalImageUrl is untouched, so
    /// UpdateAsync keeps the stored file name.
    /// </summary>
    private void ClearPhoto()
    {
        _pendingPhotoPath = null;
        DisplayPhoto = null;
    }

    /// <summary>
    /// Also used by PopulateFromDto to preview the stored photo, which is why that method resets
    /// the staged path right after calling it.
    /// </summary>
    internal void ApplyPendingPhoto(string path)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the source file is not kept open and
            // can be replaced or deleted later.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes at 200 pixels wide for the preview only; the full-size file at
            // _pendingPhotoPath is what gets processed on save.
            img.DecodePixelWidth = 200; // Small preview
            img.EndInit();
            // Freezing makes the bitmap read-only so the view can use it without further changes.
            img.Freeze();
            _pendingPhotoPath = path;
            DisplayPhoto = img;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Cannot load photo: " + ex.Message;
        }
    }

    /// <summary>
    /// Writes the processed image as {studentCode}.jpg in the per-user StudentPhotos folder and
    /// returns only that file name; DeletePhotoFile and PopulateFromDto rebuild the full path from
    /// the same folder.
    /// </summary>
    private string ProcessAndSavePhoto(string sourcePath, string studentCode)
    {
        // Always saved with .jpg extension after processing
        var destFileName = $"{studentCode}.jpg";
        var photoDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalsaRen", "StudentPhotos");
        Directory.CreateDirectory(photoDir);

        var destPath = Path.Combine(photoDir, destFileName);
        // The limit passed to the image processor is 2 × 1024 × 1024 = 2,097,152 bytes.
        const int maxBytes = 2 * 1024 * 1024; // 2 MB

        _imageProcessor.ProcessPhoto(sourcePath, destPath, maxBytes);
        return destFileName; // Store just the filename
    }

    /// <summary>
    /// A missing file is skipped, and I/O errors are swallowed so that a save or delete still
    /// completes.
    /// </summary>
    private static void DeletePhotoFile(string imageUrl)
    {
        try
        {
            var photoDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaRen", "StudentPhotos");
            var fullPath = Path.Combine(photoDir, imageUrl);
            if (File.Exists(fullPath)) File.Delete(fullPath);
        }
        catch { /* Ignore deletion failures */ }
    }

    // ── Validation ────────────────────────────────────────────────────────
    private bool Validate()
    {
        // Checks the same fields as CanSave in a fixed order (class, first name, gender), so only
        // the first missing item is reported.
        ClearError();
        if (SelectedClass is null)
        {
            ErrorMessage = _localization.Translate("StudentForm_Err_SelectClass", "Please select a class.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(FirstName))
        {
            ErrorMessage = _localization.Translate("StudentForm_Err_FirstName", "First name is required.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(SelectedGender))
        {
            ErrorMessage = _localization.Translate("StudentForm_Err_Gender", "Please select a gender.");
            return false;
        }
        return true;
    }

    // ── Populate ──────────────────────────────────────────────────────────
    private void PopulateFromDto(StudentWithClassDto dto)
    {
        // These assignments go through the property setters; edit mode is already set, so name
        // hints are skipped.
        FirstName = dto.FirstName;
        LastName = dto.LastName ?? string.Empty;
        SelectedGender = dto.Gender;
        PlaceOfBirth = dto.PlaceOfBirth ?? string.Empty;
        GovUniqueIdentifier = dto.GovUniqueIdentifier ?? string.Empty;
        Address = dto.Address ?? string.Empty;
        // DateOfBirth arrives as text; if it does not parse, the date field stays empty.
        _originalImageUrl = dto.ImageUrl;

        // Parse existing DOB
        if (DateTime.TryParse(dto.DateOfBirth, out var dob))
            DateOfBirth = dob.Date;

        // Load existing photo preview
        if (dto.ImageUrl is not null)
        {
            // The preview only loads when the stored file is still on disk, but _originalImageUrl
            // keeps the name either way.
            var photoDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaRen", "StudentPhotos");
            var fullPath = Path.Combine(photoDir, dto.ImageUrl);
            if (File.Exists(fullPath))
                ApplyPendingPhoto(fullPath);
            // Without this reset UpdateAsync would treat the stored photo as newly staged and
            // process it again.
            _pendingPhotoPath = null; // Not a pending (new) photo
        }
    }

    /// <summary>
    /// Keeps SelectedClass so several pupils can be entered into one class in a row.
    /// </summary>
    private void ClearFieldsKeepClass()
    {
        // Preserve selected class for multi-entry
        FirstName = string.Empty;
        // Clearing the name setters also reruns the hints, but only when a value actually changes.
        LastName = string.Empty;
        SelectedGender = null;
        DateOfBirth = null;
        PlaceOfBirth = string.Empty;
        GovUniqueIdentifier = string.Empty;
        Address = string.Empty;
        // The staged path and the preview are both cleared so the next pupil does not inherit the
        // last photo.
        _pendingPhotoPath = null;
        DisplayPhoto = null;
        ErrorMessage = null;

        // Hints are keyed off the name, which is now empty again
        RefreshNameHints();

        // Makes sure the save commands reflect the now-empty first name and gender before the view
        // is told the fields were cleared.
        RaiseCanSaveChanged();
        // Raised last, after every field is reset, so the view handles an already-empty form.
        FieldsCleared?.Invoke(this, EventArgs.Empty);
    }

    // ── Helpers ───────────────────────────────────────────────────────────
    private void ClearError() => ErrorMessage = null;

    /// <summary>
    /// Keeps CanSave bindings and the AsyncRelayCommand states in step; casts that give null, such
    /// as during pre-fill before the commands exist, are skipped.
    /// </summary>
    private void RaiseCanSaveChanged()
    {
        OnPropertyChanged(nameof(CanSave));
        (SaveAndContinueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SaveAndCloseCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (UpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DeleteCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raises CloseRequested with the dialog result; the form does not close itself, so closing
    /// depends on a subscriber to this event.
    /// </summary>
    private void RequestClose(bool result) => CloseRequested?.Invoke(this, result);

    /// <summary>
    /// Gives trimmed text, or null for blank input, so optional fields are never saved as empty or
    /// whitespace-only strings.
    /// </summary>
    private static string? NullIfBlank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Resolves the sync tracker when called; if none is registered nothing is logged, and logging
    /// errors never fail the operation that called it.
    /// </summary>
    private async Task LogSyncAsync(string table, string op, long schoolId, long entityId, object? data)
    {
        try
        {
            if (App.Services.GetService(typeof(Library.Services.ISyncTracker)) is Library.Services.ISyncTracker tracker)
                await tracker.LogChangeAsync(table, op, schoolId, entityId, data);
        }
        catch (Exception) { /* Logging sync errors is non-critical */ }
    }

    /// <summary>
    /// The caller's property name is filled in by CallerMemberName, and the bool result lets
    /// setters run side effects only on a real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(prop);
        return true;
    }
}
