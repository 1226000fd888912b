/*
 * Runs the employee form in one of two modes, fixed when it is built. With no existing record it
 * registers a new employee: it creates a user account, links the account to the school, links that
 * link to a role, and inserts the employee row, in that order. It then tries to push the account
 * to the server and adds the new login to a side list for printing. With an existing record it
 * updates the same user and employee rows, or removes the employee through the repository. A
 * chosen photo stays a pending file path until a save turns it into {employeeId}.jpg, and
 * LoadAsync must run after construction to fill departments and decide whether a username may be
 * chosen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// The window subscribes to CloseRequested, EmployeeSaved and EmployeeDeleted, and calls LoadAsync
/// once the form is shown.
/// </summary>
public sealed class EmployeeFormViewModel : ViewModelBase
{
    /// <summary>
    /// The argument is true after a successful insert-and-close, update or delete, and false when
    /// the form is cancelled.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;
    /// <summary>
    /// Raised after every successful insert, including save-and-continue where the form stays open,
    /// and after every update.
    /// </summary>
    public event EventHandler? EmployeeSaved;
    public event EventHandler? EmployeeDeleted;

    // Repositories and services
    private readonly IEmployeeRepository _employeeRepo;
    private readonly IUserRepository _userRepo;
    private readonly IDepartmentRepository _deptRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IIdGenerator _idGenerator;
    private readonly IImageProcessor _imageProcessor;
    private readonly ILocalizationService _localization;
    private readonly ISynchronizationService _sync;
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Null in insert mode; update and delete read its ids with the null-forgiving operator,
    /// because only edit mode enables their commands.
    /// </summary>
    private readonly EmployeeWithUserDto? _existing;
    /// <summary>
    /// Path of a newly picked image that has not been processed yet; null means the save writes no
    /// new photo file.
    /// </summary>
    private string? _pendingPhotoPath;
    /// <summary>
    /// The ImageUrl the record had when the form opened; an update writes it back unchanged unless
    /// a new photo was picked.
    /// </summary>
    private string? _originalImageUrl;
    /// <summary>
    /// Every account created by this form gets this role id through InsertUserSchoolRoleAsync.
    /// </summary>
    private const long DefaultRoleId = 3L;

    // Constructor
    public EmployeeFormViewModel (
        IEmployeeRepository employeeRepo,
        IUserRepository userRepo,
        IDepartmentRepository deptRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        IImageProcessor imageProcessor,
        ILocalizationService localization,
        ISynchronizationService sync)
            : this(employeeRepo, userRepo, deptRepo, schoolContext, idGenerator, imageProcessor,
                   localization, sync, existing: null)
    {
    }

// Issued accounts
    public ObservableCollection<IssuedCredentialVm> IssuedCredentials { get; } = new();
    /// <summary>
    /// These are computed from the collection, so RecordIssuedCredential raises their change
    /// notices by hand after each insert.
    /// </summary>
    public bool HasIssued => IssuedCredentials.Count > 0;
    public int IssuedCount => IssuedCredentials.Count;
    public ICommand PrintSlipsCommand { get; }
    public ICommand PrintSlipCommand { get; }

/// <summary>
/// Runs for both modes; the parameterless-record constructor forwards here with existing set to
/// null.
/// </summary>
public EmployeeFormViewModel (
        IEmployeeRepository employeeRepo,
        IUserRepository userRepo,
        IDepartmentRepository deptRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator,
        IImageProcessor imageProcessor,
        ILocalizationService localization,
        ISynchronizationService sync,
        EmployeeWithUserDto? existing)
    {
        _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
        _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        _deptRepo = deptRepo ?? throw new ArgumentNullException(nameof(deptRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _imageProcessor = imageProcessor ?? throw new ArgumentNullException(nameof(imageProcessor));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        // Captured on the creating (UI) thread so LoadAsync can refill the bound Departments
        // collection on that thread after its awaits.
        _dispatcher = Dispatcher.CurrentDispatcher;

        _existing = existing;

        Departments = new ObservableCollection<Department>();

        // PopulateFromDto runs before any command is created, so the RaiseCanSaveChanged calls its
        // setters trigger find null commands and skip them.
        Mode = existing is null ? EmployeeFormMode.Insert : EmployeeFormMode.Edit;
        if (existing is not null)
            PopulateFromDto(existing);

        // Both insert commands run the same SaveAsync and differ only in closeAfter; they and
        // UpdateCommand are each enabled in one mode only.
        SaveAndContinueCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: false), _ => CanSave && IsInsertMode);
        SaveAndCloseCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true), _ => CanSave && IsInsertMode);
        UpdateCommand = new AsyncRelayCommand(_ => UpdateAsync(), _ => CanSave && IsEditMode);
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => IsEditMode && !IsBusy);
        CancelCommand = new RelayCommand(_ => RequestClose(false));
        SelectPhotoCommand = new RelayCommand(_ => SelectPhoto());
        CapturePhotoCommand = new RelayCommand(_ => CapturePhoto());
        ClearPhotoCommand = new RelayCommand(_ => ClearPhoto(), _ => HasPhoto);
        // ToList takes a snapshot, so rows added while the preview is open are not part of that
        // print run.
        PrintSlipsCommand = new AsyncRelayCommand(_ => PrintSlipsAsync(IssuedCredentials.ToList()),
            _ => IssuedCredentials.Count > 0 && !IsBusy);
        // The row to print comes in as the command parameter; any other parameter becomes an empty
        // array, and PrintSlipsAsync returns early on empty.
        PrintSlipCommand = new AsyncRelayCommand(
            p => PrintSlipsAsync(p is IssuedCredentialVm c ? new[] { c } : Array.Empty<IssuedCredentialVm>()),
            p => p is IssuedCredentialVm && !IsBusy);

        // Retranslate labels when language changes
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(HeaderTutorial));
        };

        // F1 / F3 / toolbar all open the Help window on the employee-form topic.
        OpenHelpCommand = new RelayCommand(_ =>
        {
            // The help service is looked up on every call; if none is registered the command does
            // nothing.
            if (App.Services.GetService(typeof(IHelpService)) is IHelpService help)
                help.OpenTo("forms.employee");
        });
    }

    // Public properties

    public EmployeeFormMode Mode { get; }
    public bool IsInsertMode => Mode == EmployeeFormMode.Insert;
    public bool IsEditMode => Mode == EmployeeFormMode.Edit;
    public string WindowTitle => IsEditMode
        ? _localization.Translate("EmployeeForm_Title_Edit", "Edit Employee")
        : _localization.Translate("EmployeeForm_Title_Insert", "Register New Employee");

    public string HeaderTitle => IsEditMode
        ? _localization.Translate("EmployeeForm_Header_Edit", "Edit Employee Record")
        : _localization.Translate("EmployeeForm_Header_Insert", "Register New Employee");

    public string HeaderTutorial => IsEditMode
        ? _localization.Translate("EmployeeForm_Tutorial_Edit", "Update the fields below and click Update Record.")
    : _localization.Translate("EmployeeForm_Tutorial_Insert", "Fill in the required fields. A username and temporary password will be auto-generated.");

    // Departments of the current school
    public ObservableCollection<Department> Departments { get; }

    private string _firstName = string.Empty;
    public string FirstName
    {
        get => _firstName;
        // FirstName and SelectedGender are the only required fields, so only their setters clear
        // the shown error and refresh CanSave and the commands.
        set { if (SetField(ref _firstName, value ?? string.Empty)) { ClearError(); RaiseCanSaveChanged(); } }
    }

    private string _lastName = string.Empty;
    public string LastName
    {
        get => _lastName;
        // Optional fields only notify; a null from the binding is stored as an empty string.
        set => SetField(ref _lastName, value ?? string.Empty);
    }

    private string _selectedGender = string.Empty;
    public string SelectedGender
    {
        get => _selectedGender;
        set { if (SetField(ref _selectedGender, value ?? string.Empty)) { ClearError(); RaiseCanSaveChanged(); } }
    }

    private string _email = string.Empty;
    public string Email
    {
        get => _email;
        set => SetField(ref _email, value ?? string.Empty);
    }

    private string _telephone = string.Empty;
    public string Telephone
    {
        get => _telephone;
        set => SetField(ref _telephone, value ?? string.Empty);
    }

    // Employee-specific fields
    private Department? _selectedDepartment;
    /// <summary>
    /// A null department is saved as a null DepartmentId.
    /// </summary>
    public Department? SelectedDepartment { get => _selectedDepartment; set => SetField(ref _selectedDepartment, value); }

    /// <summary>
    /// The selection is a (Value, Label) tuple; only Value is saved, widened to long, as GradeId.
    /// </summary>
    private (int Value, string Label)? _selectedGrade;
    public (int Value, string Label)? SelectedGrade { get => _selectedGrade; set => SetField(ref _selectedGrade, value); }

    private (int Value, string Label)? _selectedEmploymentType;
    public (int Value, string Label)? SelectedEmploymentType { get => _selectedEmploymentType; set => SetField(ref _selectedEmploymentType, value); }

    /// <summary>
    /// Ten entries, values 1 to 10, labelled "Scale 1" to "Scale 10".
    /// </summary>
    public static IReadOnlyList<(int Value, string Label)> GradeOptions { get; } =
        Enumerable.Range(1, 10).Select(i => (i, $"Scale {i}")).ToList();

    /// <summary>
    /// Value is what is saved as EmploymentTypeId; PopulateFromDto finds the entry to show by that
    /// Value.
    /// </summary>
    public static IReadOnlyList<(int Value, string Label)> EmploymentTypeOptions { get; } =
        [
            (1, "Full-Time"),
            (2, "Part-Time"),
            (3, "Contract"),
            (4, "Intern"),
        ];

    private DateTime? _dateOfRecruitment;
    public DateTime? DateOfRecruitment { get => _dateOfRecruitment; set => SetField(ref _dateOfRecruitment, value); }

    // Photo
    private BitmapImage? _displayPhoto;
    public BitmapImage? DisplayPhoto
    {
        get => _displayPhoto;
        // HasPhoto is computed from this field, so it is raised here along with a requery, so
        // ClearPhotoCommand turns on or off.
        private set { SetField(ref _displayPhoto, value); OnPropertyChanged(nameof(HasPhoto)); CommandManager.InvalidateRequerySuggested(); }
    }

    public bool HasPhoto => _displayPhoto is not null;

    // Busy / status
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Saving is disabled while busy, so every change refreshes CanSave and the command states.
        private set { if (SetField(ref _isBusy, value)) RaiseCanSaveChanged(); }
    }

    private string? _errorMessage;
    /// <summary>
    /// HasError is computed from the message, so it is raised on every set.
    /// </summary>
    public string? ErrorMessage { get => _errorMessage; private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);
    /// <summary>
    /// Repeats Validate's two checks and adds the busy check, so the buttons stay disabled while an
    /// operation runs.
    /// </summary>
    public bool CanSave => !IsBusy && !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(SelectedGender);

    // Commands
    public ICommand OpenHelpCommand { get; }
    public ICommand SaveAndContinueCommand { get; }
    public ICommand SaveAndCloseCommand { get; }
    public ICommand UpdateCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SelectPhotoCommand { get; }
    public ICommand CapturePhotoCommand { get; }    // opens Camera app
    public ICommand ClearPhotoCommand { get; }

    // Methods

    public async Task LoadAsync()
    {
        // Department load failures are caught here and do not stop the username check that
        // follows.
        try
        {
            IsBusy = true;
            // The list is limited to the school currently selected in the school context.
            var depts = await _deptRepo.GetDepartmentsAsync(_schoolContext.CurrentSchoolId);
            // Invoke runs synchronously on the UI dispatcher, so Departments and
            // SelectedDepartment are set before the try block ends.
            _dispatcher.Invoke(() =>
            {
                Departments.Clear();
                // Departments are listed alphabetically by DepartmentName.
                foreach (var d in depts.OrderBy(d => d.DepartmentName))
                    Departments.Add(d);
                // The existing record's department is chosen again by Id; if it is not in the
                // loaded list, the selection stays null.
                if (_existing is not null)
                    SelectedDepartment = Departments.FirstOrDefault(d => d.Id == _existing.DepartmentId);
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load departments: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        // Placed after the finally block, so the username choice is decided even when the
        // department load failed.
        await ResolveUserNameChoiceAsync();
    }

    /// <summary>
    /// True when the new account may be named here (the session holds the
    /// MANAGE_USERS permission and the server is reachable so the name can be
    /// checked). When false the generated username is used.
    /// </summary>
    public bool CanChooseUserName
    {
        get => _canChooseUserName;
        private set => SetField(ref _canChooseUserName, value);
    }
    private bool _canChooseUserName;

    /// <summary>The username typed by the admin; only used when CanChooseUserName.</summary>
    public string ChosenUserName
    {
        get => _chosenUserName;
        set => SetField(ref _chosenUserName, value);
    }
    private string _chosenUserName = string.Empty;

    /// <summary>The password typed by the admin instead of a temporary one.</summary>
    public string ChosenPassword
    {
        get => _chosenPassword;
        set => SetField(ref _chosenPassword, value);
    }
    private string _chosenPassword = string.Empty;

    /// <summary>The minimum accepted length of an admin-chosen password.</summary>
    public const int MinimumPasswordLength = 6;

    /// <summary>
    /// Sets CanChooseUserName true only when a session exists, it holds MANAGE_USERS, and the sync
    /// transport reports itself available; any exception leaves it false.
    /// </summary>
    private async Task ResolveUserNameChoiceAsync()
    {
        try
        {
            var session = App.Services.GetService(typeof(IUserSessionService)) as IUserSessionService;
            if (session is null || !session.HasPermission("MANAGE_USERS"))
            {
                CanChooseUserName = false;
                return;
            }

            // Choosing a name means the name must be checked on the server.
            var transport = App.Services.GetService(typeof(ISyncTransport)) as ISyncTransport;
            // The reachability check runs only for sessions that passed the permission check.
            bool reachable = transport is not null && await transport.IsAvailableAsync();
            CanChooseUserName = reachable;
        }
        catch (Exception)
        {
            CanChooseUserName = false;
        }
    }

    /// <summary>
    /// The username the new account takes. The generated one when the admin
    /// left the box empty or this device may not choose, otherwise the admin's
    /// choice, checked against this device first and then with the server.
    /// Null when the name cannot be confirmed and the error is already shown.
    /// </summary>
    private async Task<string?> ResolveUserNameAsync()
    {
        // Input is trimmed and lower-cased first, so "  JDoe " is checked and stored as "jdoe".
        string typed = ChosenUserName.Trim().ToLowerInvariant();
        // An empty box or a device that may not choose falls back to StaffUserName.ForAsync, which
        // is given a check against the local user table for clashes.
        if (typed.Length == 0 || !CanChooseUserName)
            return await StaffUserName.ForAsync(FirstName, LastName, Email,
                candidate => _userRepo.UserNameExistsAsync(candidate, null));

        // Rejected on this device before any server call: any whitespace inside the name, or a
        // length over 100.
        if (typed.Any(char.IsWhiteSpace) || typed.Length > 100)
        {
            ErrorMessage = _localization.Translate("EmployeeForm_UserName_Invalid", "A username cannot contain spaces and must be shorter than 100 characters.");
            return null;
        }

        // The transport is looked up again because the availability found by LoadAsync may have
        // changed since then.
        var transport = App.Services.GetService(typeof(ISyncTransport)) as ISyncTransport;
        if (transport is null)
        {
            ErrorMessage = _localization.Translate("EmployeeForm_UserName_Offline", "A chosen username has to be checked with the server, which cannot be reached.");
            return null;
        }

        // The server is asked to reserve the name for this school and device; the device id is
        // empty when no SyncSettings is registered.
        var answer = await transport.ReserveUserNameAsync(new UserNameReservationRequest
        {
            SchoolId = _schoolContext.CurrentSchoolId,
            DeviceId = App.Services.GetService(typeof(SyncSettings)) is SyncSettings settings ? settings.DeviceId : string.Empty,
            UserName = typed
        });

        if (answer.Reserved)
            return typed;

        // Each refusal reason gets its own message; any reason not listed here is shown as the
        // server-unreachable message.
        ErrorMessage = answer.Reason switch
        {
            "InUse" => _localization.Translate("EmployeeForm_UserName_InUse", "That username is already in use. Choose another."),
            "Held" => _localization.Translate("EmployeeForm_UserName_Held", "Another computer is using that username right now. Choose another."),
            "Invalid" => _localization.Translate("EmployeeForm_UserName_Invalid", "A username cannot contain spaces and must be shorter than 100 characters."),
            _ => _localization.Translate("EmployeeForm_UserName_Offline", "A chosen username has to be checked with the server, which cannot be reached.")
        };
        return null;
    }

    /// <summary>
    /// The raw password the account is created with: generated when the admin
    /// left the box empty, otherwise the admin's choice if it is long enough.
    /// Null when the choice is not acceptable and the error is already shown.
    /// </summary>
    private string? ResolvePassword()
    {
        // Surrounding spaces are dropped, so "  abc123 " becomes "abc123" (6 characters) and is
        // accepted.
        string typed = ChosenPassword.Trim();
        if (typed.Length == 0)
            return TemporaryPassword.Generate(10);

        // For example, "abc12" has 5 characters, fewer than 6, so it is refused and the save
        // stops.
        if (typed.Length < MinimumPasswordLength)
        {
            ErrorMessage = string.Format(
                _localization.Translate("EmployeeForm_Password_TooShort", "A password must be at least {0} characters."),
                MinimumPasswordLength);
            return null;
        }

        return typed;
    }

    private async Task SaveAsync(bool closeAfter)
    {
        // Validation runs before IsBusy is set, so a failed check never disables the buttons.
        if (!Validate()) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId = _schoolContext.CurrentAcademicYearId;

            // Generate IDs
            long employeeId = await _idGenerator.NextIdAsync("employees", schoolId);

            // Process photo using employee ID as filename
            string? imageUrl = null;
            if (_pendingPhotoPath is not null)
                imageUrl = ProcessAndSavePhoto(_pendingPhotoPath, employeeId);

            // A null return ends the save with the error already shown; the finally block still
            // clears IsBusy.
            string? userName = await ResolveUserNameAsync();
            if (userName is null)
                return;

            // The raw password comes out here so the sheet shows the exact
            // password the account was created with, not a re-read hash.
            string? rawPassword = ResolvePassword();
            if (rawPassword is null)
                return;

            // Only the hash and salt are stored; the raw password lives on only in the
            // issued-credentials list for the printed sheet.
            var (hash, salt) = AuthenticationService.HashPassword(rawPassword);

            // New accounts are active and flagged MustChangePassword, so the printed password is
            // meant for the first sign-in only.
            var user = new User
            {
                UserName = userName,
                PasswordHash = hash,
                PasswordSalt = salt,
                FirstName = FirstName.Trim(),
                LastName = NullIfBlank(LastName),
                Gender = SelectedGender,
                Email = NullIfBlank(Email),
                Telephone = NullIfBlank(Telephone),
                ImageUrl = imageUrl,
                IsActive = true,
                MustChangePassword = true
            };
            // The four inserts are one unit of work: if a later one throws, disposing the unit rolls
            // back the rows written before it, so a retry starts clean.
            await using var unit = ((IDataAccess)App.Services.GetService(typeof(IDataAccess))!).BeginTransaction();
            // The returned user id is needed by the school link and later by the sync pending
            // check.
            long userId = await _userRepo.InsertUserAsync(user, schoolId);

            var userSchool = new UserSchool
            {
                UserId = userId,
                SchoolId = schoolId,
                AcademicYearId = yearId,
                IsActive = true,
                IsDefaultSchool = false
            };
            // The returned link id ties both the role row and the employee row to this account.
            long userSchoolId = await _userRepo.InsertUserSchoolAsync(userSchool);

            await _userRepo.InsertUserSchoolRoleAsync(
                new UserSchoolRole { UserSchoolId = userSchoolId, RoleId = DefaultRoleId }, schoolId);

            // Insert employee
            var employee = new Employee
            {
                Id = employeeId,
                SchoolId = schoolId,
                UserSchoolId = userSchoolId,
                DepartmentId = SelectedDepartment?.Id,
                AcademicYearId = yearId,
                GradeId = SelectedGrade.HasValue ? (long?)SelectedGrade.Value.Value : null,
                EmploymentTypeId = SelectedEmploymentType.HasValue ? (long?)SelectedEmploymentType.Value.Value : null,
                DateOfRecruitment = DateOfRecruitment,
                IsActive = true
            };
            await _employeeRepo.InsertAsync(schoolId, employee);
            // Disposed once committed, so the send below works outside the unit.
            await unit.CommitAsync();
            await unit.DisposeAsync();
            // The account, its school link and its initial password have to
            // reach the server before the sheet is handed over on paper. If
            // this device is offline they stay queued and go up when it can.
            bool reachedServer = await SendAccountNowAsync(schoolId, userId);
            // Trim drops the trailing space when LastName is null, so "Ana" rather than "Ana "
            // goes on the sheet.
            RecordIssuedCredential(userId, $"{user.FirstName} {user.LastName}".Trim(), userName,
                rawPassword, user.Email, user.Telephone, reachedServer);
            // Raised before the close or the field reset, so listeners can refresh while the form
            // is still in its saved state.
            EmployeeSaved?.Invoke(this, EventArgs.Empty);

            if (closeAfter)
                RequestClose(true);
            else
            {
                // Clear form for next entry (keep department selection)
                ClearFieldsKeepDepartment();
            }
        }
        catch (Exception ex)
        {
            // Any failure from id generation, photo processing or the inserts is shown as the
            // exception's message.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Edit mode changes only profile and job fields; username, password and role links are not
    /// touched.
    /// </summary>
    private async Task UpdateAsync()
    {
        if (!Validate()) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            long schoolId = _schoolContext.CurrentSchoolId;

            // Photo handling
            string? imageUrl = _originalImageUrl;
            if (_pendingPhotoPath is not null)
            {
                // The old file has the same {EmployeeId}.jpg name, so it is deleted before the new
                // one is written in its place.
                if (_originalImageUrl is not null)
                    DeletePhotoFile(_existing!.EmployeeId);
                imageUrl = ProcessAndSavePhoto(_pendingPhotoPath, _existing!.EmployeeId);
            }

            // Update user record
            var user = new User
            {
                Id = _existing!.UserId,
                FirstName = FirstName.Trim(),
                LastName = NullIfBlank(LastName),
                Gender = SelectedGender,
                Email = NullIfBlank(Email),
                Telephone = NullIfBlank(Telephone),
                ImageUrl = imageUrl,
                IsActive = true
            };
            await _userRepo.UpdateUserAsync(user);

            // Update employee record
            var employee = new Employee
            {
                Id = _existing.EmployeeId,
                SchoolId = schoolId,
                UserSchoolId = _existing.UserSchoolId,
                DepartmentId = SelectedDepartment?.Id,
                AcademicYearId = _existing.AcademicYearId ?? _schoolContext.CurrentAcademicYearId,
                GradeId = SelectedGrade.HasValue ? (long?)SelectedGrade.Value.Value : null,
                EmploymentTypeId = SelectedEmploymentType.HasValue ? (long?)SelectedEmploymentType.Value.Value : null,
                DateOfRecruitment = DateOfRecruitment,
                IsActive = true
            };
            await _employeeRepo.UpdateAsync(schoolId, employee);

            EmployeeSaved?.Invoke(this, EventArgs.Empty);
            // An update always closes the form on success, unlike insert with its
            // save-and-continue option.
            RequestClose(true);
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

    /// <summary>
    /// The confirmation text says only the employee record is deactivated and the user account
    /// stays active.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_existing is null) return;

        string msg = string.Format(
            _localization.Translate("EmployeeForm_Delete_Confirm_Msg", "Are you sure you want to deactivate the employee record for \"{0}\"?\n\nThe user account will remain active."),
            _existing.FullName);
        string title = _localization.Translate("EmployeeForm_Delete_Confirm_Title", "Confirm Deactivation");
        // Asked before IsBusy is set; any answer other than Yes leaves the record unchanged.
        var answer = MessageBox.Show(
            msg,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (answer != MessageBoxResult.Yes) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _employeeRepo.DeleteAsync(_schoolContext.CurrentSchoolId, _existing.EmployeeId);

            // Remove photo file if present
            if (_originalImageUrl is not null)
                DeletePhotoFile(_existing.EmployeeId);

            EmployeeDeleted?.Invoke(this, EventArgs.Empty);
            RequestClose(true);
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

    /// <summary>
    /// Picking a file only stores it as pending and shows a preview; nothing is written until save
    /// or update.
    /// </summary>
    private void SelectPhoto()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select Employee Photo",
            Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|All files (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool; only an explicit true goes on.
        if (dlg.ShowDialog() != true) return;
        ApplyPendingPhoto(dlg.FileName);
    }

    /// <summary>
    /// Launches the Windows Camera app for the user to take a photo, then
    /// lets the user pick the saved picture, starting in the Camera Roll
    /// folder when it exists.
    /// </summary>
    private void CapturePhoto()
    {
        // Launch camera app
        try
        {
            // If launching fails, the error is swallowed and the file dialog below still opens, so
            // a photo can be picked anyway.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "shell:AppsFolder\\Microsoft.WindowsCamera_8wekyb3d8bbwe!App",
                UseShellExecute = true
            });
        }
        catch (Exception) { /* camera app not available — ignore */ }

        // After camera opens, prompt user to locate the saved file
        // (Windows Camera saves to Pictures\Camera Roll by default)
        string cameraRoll = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "Camera Roll");

        // A null InitialDirectory leaves the starting folder to the dialog's own default.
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
    /// Clears the pending path and the preview; _originalImageUrl is not changed here.
    /// </summary>
    private void ClearPhoto()
    {
        _pendingPhotoPath = null;
        DisplayPhoto = null;
    }

    /// <summary>
    /// The path is stored before decoding, and the same method shows existing photos in
    /// PopulateFromDto.
    /// </summary>
    private void ApplyPendingPhoto(string path)
    {
        try
        {
            _pendingPhotoPath = path;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 200 pixels wide keeps the preview small in memory whatever the source
            // size.
            bmp.DecodePixelWidth = 200;
            bmp.EndInit();
            // Freezing makes the bitmap read-only, so WPF can share it across threads.
            bmp.Freeze();
            DisplayPhoto = bmp;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Cannot load photo: {ex.Message}";
        }
    }

    /// <summary>
    /// Processes the photo and saves it as {employeeId}.jpg in AppData.
    /// Returns the filename only (stored in Users.ImageUrl).
    /// </summary>
    private string ProcessAndSavePhoto(string sourcePath, long employeeId)
    {
        string fileName = $"{employeeId}.jpg";
        string appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalsaRen", "EmployeePhotos");
        // CreateDirectory does nothing when the folder already exists, so this is safe to call on
        // every save.
        Directory.CreateDirectory(appDataDir);
        string savePath = Path.Combine(appDataDir, fileName);
        // The processor writes straight to savePath, replacing any file of that name; its last
        // argument is 2 * 1024 * 1024 = 2,097,152.
        _imageProcessor.ProcessPhoto(sourcePath, savePath, 2 * 1024 * 1024);
        return fileName;
    }

    /// <summary>
    /// Quietly does nothing when the file is missing or cannot be deleted.
    /// </summary>
    private static void DeletePhotoFile(long employeeId)
    {
        try
        {
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaRen", "EmployeePhotos");
            string path = Path.Combine(appDataDir, $"{employeeId}.jpg");
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception) { /* ignore */ }
    }
    /// <summary>
    /// The first failing check sets the message and returns, so only one error shows at a time.
    /// </summary>
    private bool Validate()
    {
        ClearError();
        if (string.IsNullOrWhiteSpace(FirstName))
        {
            ErrorMessage = _localization.Translate("EmployeeForm_Err_FirstName", "First name is required.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(SelectedGender))
        {
            ErrorMessage = _localization.Translate("EmployeeForm_Err_Gender", "Please select a gender.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Fills the fields through their property setters, which also sets up edit mode's CanSave
    /// before any command exists.
    /// </summary>
    private void PopulateFromDto(EmployeeWithUserDto dto)
    {
        FirstName = dto.FirstName;
        LastName = dto.LastName ?? string.Empty;
        SelectedGender = dto.Gender ?? string.Empty;
        Email = dto.Email ?? string.Empty;
        Telephone = dto.Telephone ?? string.Empty;
        _originalImageUrl = dto.ImageUrl;
        if (dto.GradeId.HasValue)
            SelectedGrade = GradeOptions.FirstOrDefault(g => g.Value == dto.GradeId.Value);
        if (dto.EmploymentTypeId.HasValue)
            SelectedEmploymentType = EmploymentTypeOptions.FirstOrDefault(e => e.Value == dto.EmploymentTypeId.Value);
        // The date comes as a string and is parsed with the current culture; a value that will not
        // parse leaves the date empty.
        if (DateTime.TryParse(dto.DateOfRecruitment, out var d))
            DateOfRecruitment = d;

        // Load existing photo for display — photo is saved as {employeeId}.jpg
        if (dto.ImageUrl is not null)
        {
            // Build photo path from employee ID — image is saved as employeeId.jpg in AppData\EmployeePhotos
            string photoPath = EmployeeRowViewModel.ResolvePhotoPath(dto.EmployeeId);
            if (File.Exists(photoPath))
                ApplyPendingPhoto(photoPath);
            _pendingPhotoPath = null; // Do NOT re-process the existing file on save
        }
    }

    /// <summary>
    /// The department is kept so several employees of one department can be entered in a row.
    /// </summary>
    private void ClearFieldsKeepDepartment()
    {
        FirstName = string.Empty;
        LastName = string.Empty;
        SelectedGender = string.Empty;
        Email = string.Empty;
        Telephone = string.Empty;
        SelectedGrade = null;
        SelectedEmploymentType = null;
        DateOfRecruitment = null;
        _pendingPhotoPath = null;
        DisplayPhoto = null;
        ErrorMessage = null;
    }

    private void ClearError() => ErrorMessage = null;

    /// <summary>
    /// Each command is cast before the call, so one that is not yet assigned, or not an
    /// AsyncRelayCommand, is skipped.
    /// </summary>
    private void RaiseCanSaveChanged()
    {
        OnPropertyChanged(nameof(CanSave));
        (SaveAndContinueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SaveAndCloseCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (UpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DeleteCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RequestClose(bool result) => CloseRequested?.Invoke(this, result);

    /// <summary>
    /// Pushes the new account up to the server and reports whether it made it.
    /// </summary>
    /// <remarks>
    /// The printed sheet hands out a username and a password that may be used
    /// elsewhere right away, so the account and its school link should be on
    /// the server before the sheet is handed over.
    /// </remarks>
    private async Task<bool> SendAccountNowAsync(long schoolId, long userId)
    {
        try
        {
            // The school id is narrowed from long to int for the sync service calls.
            await _sync.SyncSchoolDataAsync((int)schoolId, SyncDirection.Push);
            return !await _sync.IsChangePendingAsync((int)schoolId, "users", userId);
        }
        catch (Exception)
        {
            // A failed push leaves the change queued and is recorded as not yet on the server.
            return false; // offline: the queued change carries it up when the link returns
        }
    }

    /// <summary>Keeps the new account on the form's side list for printing.</summary>
    private void RecordIssuedCredential(long userId, string fullName, string userName,
        string password, string? email, string? telephone, bool reachedServer)
    {
        // Inserted at index 0 so the newest account heads the list; the role label is the
        // translated "Staff".
        IssuedCredentials.Insert(0, new IssuedCredentialVm(userId, fullName, userName,
            _localization.Translate("EmployeeForm_Role_Staff", "Staff"), password, email, telephone, reachedServer));
        OnPropertyChanged(nameof(HasIssued));
        OnPropertyChanged(nameof(IssuedCount));
        // Forces a requery so both print commands turn on once the first credential exists.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Lays the account sheets out and shows them for printing.</summary>
    private async Task PrintSlipsAsync(IReadOnlyCollection<IssuedCredentialVm> credentials)
    {
        // Nothing to print for an empty list, which is what the single-slip command passes for a
        // non-credential parameter.
        if (credentials.Count == 0)
            return;
        try
        {
            await ZalsaRen.Windows.Reporting.Hosting.CredentialSlipReports.PreviewAsync(
                App.Services,
                credentials.Select(c => new ZalsaRen.Windows.Reporting.Hosting.CredentialSlipSource(
                    c.FullName, c.UserName, c.RoleNames, c.TempPassword, c.Email, c.Telephone,
                    c.ReachedServer)).ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Whitespace-only input becomes null and other text is trimmed: "  " gives null, " a " gives
    /// "a".
    /// </summary>
    private static string? NullIfBlank(string s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Returns false when the value is equal and raises no notice, so setters skip their side
    /// effects for unchanged input.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? prop = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(prop);
        return true;
    }
}
