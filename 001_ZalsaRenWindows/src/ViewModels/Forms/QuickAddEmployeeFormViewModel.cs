/*
 * Collects a new staff member's name, gender and phone, then on save creates four records in a
 * fixed order: a login user, its link to the current school and year, a role on that link, and an
 * employee row. Each step uses the id returned by the step before it. After the inserts it raises
 * EmployeeCreated, previews a credential slip carrying the plaintext temporary password, and asks
 * the view to close. Any failure is shown through ErrorMessage, and IsBusy stays true for the
 * whole save.
 */
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class QuickAddEmployeeFormViewModel : ViewModelBase
{
    /// <summary>
    /// Every user created here gets this role on the new school link; there is no per-user role
    /// choice and no lookup.
    /// </summary>
    private const long TeacherRoleId = 3; // default role for quick-add

    private readonly IUserRepository _userRepo;
    private readonly IEmployeeRepository _employeeRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IIdGenerator _idGenerator;

    /// <summary>
    /// Raised after the employee row is inserted and before the slip is shown; it carries only the
    /// new employee id and the trimmed names.
    /// </summary>
    public event EventHandler<EmployeeWithUserDto>? EmployeeCreated;
    public event EventHandler? CloseRequested;

    private string _firstName = string.Empty;
    public string FirstName
    {
        get => _firstName;
        // Only a first-name change triggers a requery, because the text part of CanSave depends on
        // the first name alone.
        set { SetField(ref _firstName, value); RaiseCanSave(); }
    }

    private string _lastName = string.Empty;
    public string LastName
    {
        get => _lastName;
        set => SetField(ref _lastName, value);
    }

    /// <summary>
    /// Starts as "male" and is stored as given, without trimming.
    /// </summary>
    private string _gender = "male";
    public string Gender
    {
        get => _gender;
        set => SetField(ref _gender, value);
    }

    private string _telephone = string.Empty;
    public string Telephone
    {
        get => _telephone;
        set => SetField(ref _telephone, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is computed from _errorMessage, so its change must be announced here whenever
        // the message changes.
        set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public ICommand OpenHelpCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public QuickAddEmployeeFormViewModel(
        IUserRepository userRepo,
        IEmployeeRepository employeeRepo,
        ISchoolContext schoolContext,
        IIdGenerator idGenerator)
    {
        _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));

        // CanSave blocks saving while a save is running or when the first name is empty or
        // whitespace, e.g. "  ".
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ =>
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        });

        OpenHelpCommand = new RelayCommand(_ =>
        {
            // The help service is resolved from the app container at click time; if it is not
            // registered, the command does nothing.
            var helpService = App.Services.GetService(typeof(IHelpService)) as IHelpService;
            helpService?.OpenTo("forms.quick-add-employee");
        });
    }

    private bool CanSave => !_isBusy && !string.IsNullOrWhiteSpace(_firstName);

    /// <summary>
    /// Asks WPF's CommandManager to make all commands re-evaluate CanExecute.
    /// </summary>
    private void RaiseCanSave() =>
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();

    private async Task SaveAsync()
    {
        // Clears the previous error so a retry starts with no message.
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // Both ids are read once, so all four inserts use the same school and year.
            long schoolId = _schoolContext.CurrentSchoolId;
            long yearId = _schoolContext.CurrentAcademicYearId;

            // The repository's existence query is what decides whether each candidate user name is
            // taken.
            string userName = await StaffUserName.ForAsync(
                FirstName, LastName, null,
                candidate => _userRepo.UserNameExistsAsync(candidate));

            // The plaintext password is shown once on the credential slip after save.
            string rawPassword = TemporaryPassword.Generate(length: 10);
            // Only the hash and salt are stored; rawPassword stays in memory until the slip is
            // shown.
            var (hash, salt) = AuthenticationService.HashPassword(rawPassword);

            var user = new User
            {
                UserName = userName,
                PasswordHash = hash,
                PasswordSalt = salt,
                FirstName = FirstName.Trim(),
                LastName = string.IsNullOrWhiteSpace(LastName) ? null : LastName.Trim(),
                Gender = Gender,
                Telephone = string.IsNullOrWhiteSpace(Telephone) ? null : Telephone.Trim(),
                IsActive = true,
                MustChangePassword = true
            };
            // The four inserts are one unit of work: if a later one throws, disposing the unit rolls
            // back the rows written before it, so a retry starts clean.
            await using var unit = ((IDataAccess)App.Services.GetService(typeof(IDataAccess))!).BeginTransaction();
            long userId = await _userRepo.InsertUserAsync(user, schoolId);
            // Copied back onto the user, though the later steps use userId directly.
            user.Id = userId;

            var userSchool = new UserSchool
            {
                UserId = userId,
                SchoolId = schoolId,
                AcademicYearId = yearId,
                IsActive = true,
                IsDefaultSchool = false
            };
            // This link id is needed by both the role and the employee record.
            long userSchoolId = await _userRepo.InsertUserSchoolAsync(userSchool);
            userSchool.Id = userSchoolId;

            var role = new UserSchoolRole { UserSchoolId = userSchoolId, RoleId = TeacherRoleId };
            await _userRepo.InsertUserSchoolRoleAsync(role, schoolId);

            var employee = new Employee
            {
                SchoolId = schoolId,
                UserSchoolId = userSchoolId,
                AcademicYearId = yearId,
                IsActive = true
            };
            long employeeId = await _employeeRepo.InsertAsync(schoolId, employee);
            // Disposed once committed, so the reads behind the slip no longer join the unit.
            await unit.CommitAsync();
            await unit.DisposeAsync();

            var dto = new EmployeeWithUserDto
            {
                EmployeeId = employeeId,
                FirstName = user.FirstName,
                LastName = user.LastName
            };

            // Handlers run before the slip; an exception from a handler goes to the catch and
            // skips both the slip and the close.
            EmployeeCreated?.Invoke(this, dto);

            // Show the credential slip right away so the password gets
            // handed over in person.
            await ShowCredentialAsync(user.FirstName, user.LastName, userName, rawPassword);

            // Reached only after the slip preview returns; on error the form stays open showing
            // the message.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The exception's message is shown as is.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Resets the busy state after both success and failure.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shows the just-onboarded staff's credential slip via the shared
    /// report viewer. Failures are ignored.
    /// </summary>
    private async Task ShowCredentialAsync(string firstName, string lastName, string userName, string password)
    {
        try
        {
            // A blank last name gives "Ann " for a first name of "Ann", which Trim turns into
            // "Ann".
            await CredentialSlipReports.PreviewAsync(App.Services, [new CredentialSlipSource(
                FullName: $"{firstName} {lastName}".Trim(),
                UserName: userName,
                RoleNames: "Staff",
                TempPassword: password)]);
        }
        catch (Exception)
        {
            // Non-fatal — the staff record is already saved.
        }
    }
}
