/*
 * Holds the editing state for one class's students and runs every action on it. The constructor
 * wires the commands and, if it is given a class, starts loading at once. Loading turns repository
 * records into EditableStudentRow objects and takes a snapshot of each one. Each row then reports
 * its dirtiness and selection back here, which keeps HasChanges, SelectedStudents and the command
 * states current. Save, delete and photo upload each read the current rows, ask for confirmation
 * where needed, and set IsBusy for their duration. Photos live in a per-user folder as files named
 * after the student code.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models.Forms;
using ZalsaRen.Windows.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Students is the single source of rows. SelectedStudents is a derived copy that is always rebuilt
/// from the rows' IsSelected flags and never edited directly.
/// </summary>
public class QuickEditStudentsWindowViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly IStudentRepository _studentRepo;
    private readonly IClassRepository _classRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    /// <summary>
    /// Loading uses this dispatcher to change Students, so the collection is modified on the thread
    /// that created the view model.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    private bool _isBusy;
    private bool _hasLoadedStudents;
    private Class? _selectedClass;
    private string _busyMessage = string.Empty;
    private string _searchText = string.Empty;
    private string _statusMessage = string.Empty;

    public QuickEditStudentsWindowViewModel(
        ILocalizationService localization,
        IStudentRepository studentRepo,
        IClassRepository classRepo,
        ISchoolContext schoolContext,
        IUserSessionService session,
        Class? preselectedClass = null)
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _studentRepo = studentRepo ?? throw new ArgumentNullException(nameof(studentRepo));
        _classRepo = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread and creates
        // one if needed. The view model must therefore be built on the UI thread for loading to
        // update the bound collection there.
        _dispatcher = Dispatcher.CurrentDispatcher;

        Students = new ObservableCollection<EditableStudentRow>();
        SelectedStudents = new ObservableCollection<EditableStudentRow>();

        // The enable predicates are computed properties with no change notification of their own.
        // That is why every change to busy state, dirtiness or selection is followed by
        // CommandManager.InvalidateRequerySuggested.
        SaveAllCommand = new AsyncRelayCommand(
            _ => SaveChangesAsync(),
            _ => CanSave);

        DeleteSelectedCommand = new AsyncRelayCommand(
            _ => DeleteSelectedStudentsAsync(),
            _ => CanDelete);

        UploadPhotosCommand = new AsyncRelayCommand(
            _ => UploadPhotosForSelectedAsync(),
            _ => HasSelectedStudents);

        SelectAllCommand = new RelayCommand(_ => SelectAll());
        DeselectAllCommand = new RelayCommand(_ => DeselectAll());
        CancelCommand = new RelayCommand(_ => Cancel());
        UndoChangesCommand = new RelayCommand(_ => UndoAllChanges(), _ => HasChanges);
        // The help service is looked up from App.Services at click time. If it is not registered,
        // GetService yields null and the null-conditional call makes the click do nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(Services.IHelpService)) as Services.IHelpService)?.OpenTo("forms.quick-edit-students"));

        // In this class _selectedClass is set only here. Without a preselected class no rows are
        // ever loaded, and CanSave stays false. The load task is discarded, so its errors surface
        // only through its own message boxes.
        if (preselectedClass is not null)
        {
            _selectedClass = preselectedClass;
            _ = LoadStudentsAsync();
        }
    }

    #region Properties

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Notification and requery fire only on a real change. The requery makes WPF ask
            // CanSave and CanDelete again, so buttons disable while work runs.
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasLoadedStudents
    {
        get => _hasLoadedStudents;
        private set
        {
            if (_hasLoadedStudents != value)
            {
                _hasLoadedStudents = value;
                OnPropertyChanged(nameof(HasLoadedStudents));
            }
        }
    }

    public string BusyMessage
    {
        get => _busyMessage;
        private set => SetField(ref _busyMessage, value);
    }

    /// <summary>
    /// HasChanges is recomputed by scanning every row on each read. The row handlers and the save
    /// and undo methods raise its notification by hand.
    /// </summary>
    public bool HasChanges => Students.Any(s => s.IsDirty);
    public bool HasSelectedStudents => SelectedStudents.Count > 0;
    public int SelectedCount => SelectedStudents.Count;

    public string ClassName => _selectedClass?.ClassName ?? string.Empty;

    public string SearchText
    {
        get => _searchText;
        set => SetField(ref _searchText, value);
    }

    public ObservableCollection<EditableStudentRow> Students { get; }
    public ObservableCollection<EditableStudentRow> SelectedStudents { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public ICommand OpenHelpCommand { get; }

    #endregion

    #region Commands

    public ICommand SaveAllCommand { get; }
    public ICommand DeleteSelectedCommand { get; }
    public ICommand UploadPhotosCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand DeselectAllCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand UndoChangesCommand { get; }

    /// <summary>
    /// HasLoadedStudents becomes true only after a successful load, so Save stays disabled until
    /// rows exist.
    /// </summary>
    private bool CanSave => !IsBusy && HasChanges && HasLoadedStudents;
    private bool CanDelete => !IsBusy && HasSelectedStudents;

    #endregion

    #region Methods

    private async Task LoadStudentsAsync()
    {
        // A missing class or an Id of 0 returns before IsBusy is touched, so nothing visible
        // happens.
        if (_selectedClass is null || _selectedClass.Id == 0) return;

        IsBusy = true;
        await UiPause.LetTheWindowPaintAsync();
        BusyMessage = _localization.Translate("QuickEdit_LoadingStudents", "Loading students...");

        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var academicYearId = _schoolContext.CurrentAcademicYearId;

            // The repository returns every registered student for the school and year, and the
            // class filter runs in memory. For example, 300 registered students with 28 in this
            // class give 28 rows.
            var allStudents = await _studentRepo.GetRegisteredStudentsWithClassAsync(schoolId, academicYearId);
            var students = allStudents.Where(s => s.ClassId == _selectedClass.Id).ToList();

            // Rows are sorted by FullName. Nullable text becomes an empty string, so later
            // validation and comparisons work on non-null strings. PhotoPath is the expected file
            // location from the student code, whether or not a file exists there.
            var rows = students
                .OrderBy(s => s.FullName)
                .Select(s => new EditableStudentRow
                {
                    StudentId = s.StudentId,
                    StudentCode = s.StudentCode,
                    ClassName = s.ClassName,
                    ClassId = s.ClassId,
                    FirstName = s.FirstName,
                    LastName = s.LastName ?? string.Empty,
                    Gender = s.Gender,
                    DateOfBirth = ParseDate(s.DateOfBirth),
                    PlaceOfBirth = s.PlaceOfBirth ?? string.Empty,
                    GovUniqueIdentifier = s.GovUniqueIdentifier ?? string.Empty,
                    PhotoPath = ResolvePhotoPath(s.StudentCode)
                })
                .ToList();

            foreach (var row in rows)
            {
                // Each row takes its snapshot before any handler is attached. The handler then
                // forwards only two events: IsDirty refreshes HasChanges and command states, and
                // IsSelected rebuilds SelectedStudents.
                row.StoreOriginalValues();
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(EditableStudentRow.IsDirty))
                    {
                        OnPropertyChanged(nameof(HasChanges));
                        CommandManager.InvalidateRequerySuggested();
                    }
                    else if (e.PropertyName == nameof(EditableStudentRow.IsSelected))
                    {
                        UpdateSelectedStudents();
                    }
                };
            }

            // The whole collection is replaced in one dispatcher call. Bound views then see the
            // cleared list refilled together with the loaded flag and status text.
            await _dispatcher.InvokeAsync(() =>
            {
                Students.Clear();
                foreach (var row in rows)
                {
                    Students.Add(row);
                }
                HasLoadedStudents = true;
                StatusMessage = string.Format(_localization.Translate("QuickEdit_StudentsLoaded", "{0} students loaded"), rows.Count);
            });
        }
        catch (Exception ex)
        {
            // On failure Students, HasLoadedStudents and StatusMessage keep their previous values;
            // only the message box reports the error.
            MessageBox.Show(
                _localization.Translate("Common_ErrorOccurred", "An error occurred") + ": " + ex.Message,
                _localization.Translate("Common_Error", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveChangesAsync()
    {
        // The dirty rows are captured once. Validation, the count in the confirmation text and the
        // save loop all refer to the same set.
        var dirtyRows = Students.Where(s => s.IsDirty).ToList();
        if (dirtyRows.Count == 0) return;

        // A single invalid row cancels the whole save before the confirmation is asked, and
        // nothing is written.
        if (!ValidateAllRows())
        {
            MessageBox.Show(
                _localization.Translate("QuickEdit_ValidationErrors", "Please fix validation errors before saving"),
                _localization.Translate("Common_Error", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            string.Format(_localization.Translate("QuickEdit_ConfirmSave", "Save changes for {0} students?"), dirtyRows.Count),
            _localization.Translate("Common_Confirm", "Confirm"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsBusy = true;
        BusyMessage = _localization.Translate("QuickEdit_Saving", "Saving changes...");

        try
        {
            var savedCount = 0;

            foreach (var studentRow in dirtyRows)
            {
                // Only the id, code and editable fields are copied onto a new Student. The row's
                // ClassId and PhotoPath are not set on it.
                var student = new Student
                {
                    Id = studentRow.StudentId,
                    StudentCode = studentRow.StudentCode,
                    FirstName = studentRow.FirstName,
                    LastName = studentRow.LastName,
                    Gender = studentRow.Gender,
                    DateOfBirth = studentRow.DateOfBirth,
                    PlaceOfBirth = studentRow.PlaceOfBirth,
                    GovUniqueIdentifier = studentRow.GovUniqueIdentifier
                };

                // Rows are written one at a time, and each is marked clean right after its own
                // update succeeds. If the third of five updates throws, two rows are saved and
                // clean, three stay dirty, and no success message appears. Saving again retries
                // only those three.
                await _studentRepo.UpdateStudentAsync(_schoolContext.CurrentSchoolId, student);
                studentRow.MarkAsClean();
                savedCount++;
            }

            StatusMessage = string.Format(_localization.Translate("QuickEdit_SuccessSaved", "{0} students updated successfully"), savedCount);
            MessageBox.Show(
                StatusMessage,
                _localization.Translate("Common_Success", "Success"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // HasChanges and command states are refreshed explicitly once all rows are clean.
            OnPropertyChanged(nameof(HasChanges));
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                _localization.Translate("Common_ErrorOccurred", "An error occurred") + ": " + ex.Message,
                _localization.Translate("Common_Error", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteSelectedStudentsAsync()
    {
        // Selection is read from the row flags rather than from SelectedStudents, so the delete
        // works on the rows' current state.
        var selected = Students.Where(s => s.IsSelected).ToList();
        if (selected.Count == 0) return;

        var result = MessageBox.Show(
            string.Format(_localization.Translate("QuickEdit_ConfirmDelete", "Are you sure you want to delete {0} students? This action cannot be undone."), selected.Count),
            _localization.Translate("Common_Confirm", "Confirm"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        IsBusy = true;
        BusyMessage = _localization.Translate("QuickEdit_Deleting", "Deleting students...");

        try
        {
            var deletedCount = 0;

            // For each student the database delete runs first, then a best-effort photo delete,
            // then the row leaves the list. If a repository call throws, the students already
            // processed are gone from both the database and the list, and the rest remain.
            foreach (var student in selected)
            {
                await _studentRepo.DeleteStudentCompletelyAsync(_schoolContext.CurrentSchoolId, student.StudentId);
                TryDeletePhotoFile(student.StudentCode);
                Students.Remove(student);
                deletedCount++;
            }

            StatusMessage = string.Format(_localization.Translate("QuickEdit_DeleteSuccess", "{0} students deleted successfully"), deletedCount);
            MessageBox.Show(
                StatusMessage,
                _localization.Translate("Common_Success", "Success"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                _localization.Translate("Common_ErrorOccurred", "An error occurred") + ": " + ex.Message,
                _localization.Translate("Common_Error", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // UpdateSelectedStudents runs in finally because SelectedStudents still holds the
            // removed rows until it is rebuilt, even after a partial failure.
            UpdateSelectedStudents();
            IsBusy = false;
        }
    }

    private async Task UploadPhotosForSelectedAsync()
    {
        var selected = Students.Where(s => s.IsSelected).ToList();
        if (selected.Count == 0) return;

        var dialog = new OpenFileDialog
        {
            Title = _localization.Translate("QuickEdit_SelectPhotos", "Select Photos"),
            Filter = "Image Files (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true) return;

        IsBusy = true;
        BusyMessage = _localization.Translate("QuickEdit_UploadingPhotos", "Uploading photos...");

        try
        {
            // The folder is the same per-user LocalApplicationData location that ResolvePhotoPath
            // uses. Uploaded files are then found by the path computed at load time.
            var photosFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaRen",
                "StudentPhotos");

            Directory.CreateDirectory(photosFolder);

            var uploadedCount = 0;

            // A file matches when its name without extension equals a selected row's student code,
            // ignoring case. For example, s1024.PNG matches code S1024 and is copied byte for byte
            // to S1024.jpg. Files matching no selected row are skipped and not counted. If two
            // files match one student, the later one overwrites the earlier one.
            foreach (var file in dialog.FileNames)
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                var matchingStudent = selected.FirstOrDefault(s =>
                    s.StudentCode.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                if (matchingStudent is not null)
                {
                    var targetPath = Path.Combine(photosFolder, $"{matchingStudent.StudentCode}.jpg");
                    // If a copy throws, the loop stops. Photos already copied stay in place and
                    // their rows keep the new PhotoPath.
                    File.Copy(file, targetPath, true);
                    matchingStudent.PhotoPath = targetPath;
                    uploadedCount++;
                }
            }

            StatusMessage = string.Format(_localization.Translate("QuickEdit_PhotosUploaded", "{0} photos uploaded successfully"), uploadedCount);
            MessageBox.Show(
                StatusMessage,
                _localization.Translate("Common_Success", "Success"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                _localization.Translate("Common_ErrorOccurred", "An error occurred") + ": " + ex.Message,
                _localization.Translate("Common_Error", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }

        // The method has no other await, so the whole upload, including the file copies, runs
        // synchronously before the returned task completes.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Each flag change a row reports triggers a full rebuild of SelectedStudents through the row
    /// handler. Selecting n rows therefore rebuilds the list n times.
    /// </summary>
    private void SelectAll()
    {
        foreach (var student in Students)
        {
            student.IsSelected = true;
        }
    }

    private void DeselectAll()
    {
        foreach (var student in Students)
        {
            student.IsSelected = false;
        }
    }

    /// <summary>
    /// The list is rebuilt from scratch, so its order always follows Students and not the order in
    /// which rows were selected.
    /// </summary>
    private void UpdateSelectedStudents()
    {
        SelectedStudents.Clear();
        foreach (var student in Students.Where(s => s.IsSelected))
        {
            SelectedStudents.Add(student);
        }
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelectedStudents));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Only dirty rows are reverted, and HasChanges is then raised explicitly so the Save and Undo
    /// buttons update.
    /// </summary>
    private void UndoAllChanges()
    {
        foreach (var student in Students.Where(s => s.IsDirty))
        {
            student.RevertChanges();
        }
        OnPropertyChanged(nameof(HasChanges));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Every dirty row is validated without stopping at the first failure, so each invalid row gets
    /// its own message in one pass.
    /// </summary>
    private bool ValidateAllRows()
    {
        var isValid = true;

        foreach (var student in Students.Where(s => s.IsDirty))
        {
            if (!ValidateStudent(student))
            {
                isValid = false;
            }
        }

        return isValid;
    }

    /// <summary>
    /// Any earlier error on the row is cleared first. The checks then run in order and stop at the
    /// first failure, so a row shows at most one message.
    /// </summary>
    private bool ValidateStudent(EditableStudentRow student)
    {
        student.HasValidationErrors = false;
        student.ValidationMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(student.FirstName) || string.IsNullOrWhiteSpace(student.LastName))
        {
            student.HasValidationErrors = true;
            student.ValidationMessage = _localization.Translate("QuickEdit_ValidationError_EmptyName", "Name cannot be empty");
            return false;
        }

        // DateTime.Now is local time, so a birth date later than the current local moment is
        // rejected.
        if (student.DateOfBirth.HasValue && student.DateOfBirth.Value > DateTime.Now)
        {
            student.HasValidationErrors = true;
            student.ValidationMessage = _localization.Translate("QuickEdit_ValidationError_InvalidDate", "Date of birth cannot be in the future");
            return false;
        }

        // Check for duplicate government ID
        if (!string.IsNullOrWhiteSpace(student.GovUniqueIdentifier))
        {
            // The duplicate check compares against every loaded row in this class, clean ones
            // included. It uses exact, case-sensitive string equality without trimming, so A12 and
            // a12 do not count as duplicates.
            var duplicate = Students.Any(s =>
                s.StudentId != student.StudentId &&
                s.GovUniqueIdentifier == student.GovUniqueIdentifier);

            if (duplicate)
            {
                student.HasValidationErrors = true;
                student.ValidationMessage = _localization.Translate("QuickEdit_ValidationError_DuplicateGovId", "Government ID already exists");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With no unsaved changes the window closes without asking. Otherwise only an explicit Yes
    /// closes it.
    /// </summary>
    private void Cancel()
    {
        if (HasChanges)
        {
            var result = MessageBox.Show(
                _localization.Translate("QuickEdit_UnsavedChanges", "You have unsaved changes. Are you sure you want to close?"),
                _localization.Translate("Common_Confirm", "Confirm"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;
        }

        // The view model does not close anything itself; it raises RequestClose for its listener.
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture. Text that the culture cannot read becomes null
    /// and shows as an empty date. If such a row is then saved, its Student carries a null
    /// DateOfBirth.
    /// </summary>
    private static DateTime? ParseDate(string? dateString)
    {
        if (string.IsNullOrWhiteSpace(dateString))
            return null;

        if (DateTime.TryParse(dateString, out var date))
            return date;

        return null;
    }

    /// <summary>
    /// Blank codes are ignored. Any file-system exception is swallowed so that a failed photo
    /// delete never interrupts the delete loop.
    /// </summary>
    private static void TryDeletePhotoFile(string studentCode)
    {
        if (string.IsNullOrWhiteSpace(studentCode)) return;

        try
        {
            var path = ResolvePhotoPath(studentCode);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best effort - photo deletion failure shouldn't block student deletion
        }
    }

    /// <summary>
    /// The path is built from the code alone and always ends in .jpg, whatever format the uploaded
    /// file had.
    /// </summary>
    private static string ResolvePhotoPath(string studentCode)
    {
        var photosFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalsaRen",
            "StudentPhotos");

        return Path.Combine(photosFolder, $"{studentCode}.jpg");
    }

    /// <summary>
    /// Raised only by Cancel, after any confirmation about unsaved changes.
    /// </summary>
    public event EventHandler? RequestClose;

    #endregion
}
