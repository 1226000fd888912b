using System.Security.Cryptography;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Authentication and session management.
///
/// This is the single place that knows about the tenant: a
/// successful sign-in initialises the <see cref="ISchoolContext"/> from the
/// user's default school, and every permission question is asked against
/// that school.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly IDataAccess _dataAccess;
    private readonly IUserRepository _userRepo;
    private readonly IRoleRepository _roleRepo;
    private readonly ISchoolRepository _schoolRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IWriterContext _writerContext;

    // PBKDF2 configuration
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100000;
    private static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA256;
    private const string DefaultRoleName = "New User";

    /// <summary>The role granted to the administrator who registers a school.</summary>
    private const string SchoolAdminRoleName = "School Administrator";

    /// <summary>The currently authenticated user, or null.</summary>
    public User? CurrentUser { get; private set; }

    /// <summary>Whether a user is currently authenticated.</summary>
    public bool IsAuthenticated => CurrentUser != null;

    public AuthenticationService(
        IDataAccess dataAccess,
        IUserRepository userRepo,
        IRoleRepository roleRepo,
        ISchoolRepository schoolRepo,
        ISchoolContext schoolContext,
        IWriterContext writerContext)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        _roleRepo = roleRepo ?? throw new ArgumentNullException(nameof(roleRepo));
        _schoolRepo = schoolRepo ?? throw new ArgumentNullException(nameof(schoolRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _writerContext = writerContext ?? throw new ArgumentNullException(nameof(writerContext));
    }

    /// <summary>
    /// Whether a school is registered but not yet activated.
    /// Lets sign-in tell a pending applicant to wait rather than report a
    /// generic failure. Swallows a lookup failure so a sign-in
    /// is never blocked by it.
    /// </summary>
    private async Task<bool> IsAwaitingActivationAsync(long schoolId)
    {
        try
        {
            var school = await _schoolRepo.GetSchoolByIdAsync(schoolId);
            return school != null && !school.IsActive;
        }
        catch
        {
            return false;
        }
    }

    #region Sign Up

    public async Task<AuthenticationResult> SignUpAsync(SignUpRequest request)
    {
        if (request == null)
            return AuthenticationResult.Failure("Sign-up request is required.");

        if (string.IsNullOrWhiteSpace(request.UserName))
            return AuthenticationResult.Failure("Username is required.");

        if (string.IsNullOrWhiteSpace(request.Password))
            return AuthenticationResult.Failure("Password is required.");

        if (request.Password.Length < 6)
            return AuthenticationResult.Failure("Password must be at least 6 characters.");

        if (string.IsNullOrWhiteSpace(request.FirstName))
            return AuthenticationResult.Failure("First name is required.");

        if (request.SchoolId <= 0)
            return AuthenticationResult.Failure("A valid school must be selected.");

        if (await _userRepo.UserNameExistsAsync(request.UserName))
            return AuthenticationResult.Failure($"Username '{request.UserName}' is already taken.");

        if (!string.IsNullOrWhiteSpace(request.Email) && await _userRepo.EmailExistsAsync(request.Email))
            return AuthenticationResult.Failure($"Email '{request.Email}' is already registered.");

        // The context must be pointed at the school before the first
        // membership row, which is tenant data, is written.
        try
        {
            await _schoolContext.InitializeAsync(request.SchoolId);
        }
        catch (InvalidOperationException ex)
        {
            return AuthenticationResult.Failure(ex.Message);
        }

        var (passwordHash, salt) = HashPassword(request.Password);

        var user = new User
        {
            UserName = request.UserName,
            PasswordHash = passwordHash,
            PasswordSalt = salt,
            FirstName = request.FirstName,
            LastName = request.LastName,
            Email = request.Email,
            Telephone = request.Telephone,
            Gender = request.Gender,
            IsActive = true
        };

        // The user, membership and role rows are one unit of work: if a later insert throws,
        // disposing the unit rolls back the user, so a retry can take the same name.
        await using var unit = _dataAccess.BeginTransaction();
        long userId;
        try
        {
            userId = await _userRepo.InsertUserAsync(user, request.SchoolId);
        }
        catch (InvalidOperationException ex)
        {
            // Membership is what grants access to a school.
            return AuthenticationResult.Failure(ex.Message);
        }
        user.Id = userId;

        // Create user-school relationship
        var userSchool = new UserSchool
        {
            UserId = userId,
            SchoolId = request.SchoolId,
            AcademicYearId = _schoolContext.CurrentAcademicYearId,
            IsActive = true,
            IsDefaultSchool = true
        };
        var userSchoolId = await _userRepo.InsertUserSchoolAsync(userSchool);
        userSchool.Id = userSchoolId;

        // Assign the default role
        var defaultRole = await _roleRepo.GetRoleByNameAsync(DefaultRoleName);
        if (defaultRole != null)
        {
            var userSchoolRole = new UserSchoolRole
            {
                UserSchoolId = userSchoolId,
                RoleId = defaultRole.Id
            };
            await _userRepo.InsertUserSchoolRoleAsync(userSchoolRole, request.SchoolId);
        }
        // Disposed once committed, so the reloads below read outside the unit.
        await unit.CommitAsync();
        await unit.DisposeAsync();

        // ID-scoped reload: no whole-table scan.
        var userSchools = await _userRepo.GetUserSchoolsAsync(userId);
        var roles = await _roleRepo.GetUserRolesForSchoolAsync(userId, request.SchoolId);
        var permissions = await _roleRepo.GetUserPermissionsForSchoolAsync(userId, request.SchoolId);

        CurrentUser = user;
        return AuthenticationResult.Success(user, userSchools, roles, permissions);
    }

    #endregion

    #region Register School

    /// <summary>
    /// Registers a new school together with its own administrator account.
    /// The school is saved inactive and the registration returns
    /// <see cref="AuthenticationStatus.PendingActivation"/>, so the applicant
    /// is never signed in to something an administrator has not yet turned on.
    /// </summary>
    public async Task<AuthenticationResult> RegisterSchoolAsync(SchoolSignUpRequest request)
    {
        if (request == null)
            return AuthenticationResult.Failure("Registration details are required.");

        if (string.IsNullOrWhiteSpace(request.SchoolName))
            return AuthenticationResult.Failure("School name is required.");

        if (string.IsNullOrWhiteSpace(request.Address))
            return AuthenticationResult.Failure("School address is required.");

        if (string.IsNullOrWhiteSpace(request.UserName))
            return AuthenticationResult.Failure("Username is required.");

        if (string.IsNullOrWhiteSpace(request.Password) || request.Password.Length < 6)
            return AuthenticationResult.Failure("Password must be at least 6 characters.");

        if (string.IsNullOrWhiteSpace(request.FirstName))
            return AuthenticationResult.Failure("First name is required.");

        // Checked up front so a duplicate username is refused before anything
        // is written.
        if (await _userRepo.UserNameExistsAsync(request.UserName))
            return AuthenticationResult.Failure($"Username '{request.UserName}' is already taken.");

        if (!string.IsNullOrWhiteSpace(request.Email)
            && await _userRepo.EmailExistsAsync(request.Email))
            return AuthenticationResult.Failure($"Email '{request.Email}' is already registered.");

        var school = new School
        {
            SchoolCode = await GenerateSchoolCodeAsync(request.SchoolName),
            SchoolName = request.SchoolName.Trim(),
            Address = request.Address.Trim(),
            Motto = request.Motto,
            Description = request.Description,
            RegistrationNumber = request.RegistrationNumber,
            Telephone = request.SchoolTelephone,
            Email = request.SchoolEmail,
            Level = string.IsNullOrWhiteSpace(request.Level) ? "Secondary" : request.Level,
            IsActive = false  // pending administrator approval
        };

        long schoolId;
        try
        {
            schoolId = await _schoolRepo.InsertSchoolAsync(school);
        }
        catch (Exception ex)
        {
            return AuthenticationResult.Failure($"The school could not be registered: {ex.Message}");
        }
        school.Id = schoolId;

        var (passwordHash, salt) = HashPassword(request.Password);

        var user = new User
        {
            UserName = request.UserName.Trim(),
            PasswordHash = passwordHash,
            PasswordSalt = salt,
            FirstName = request.FirstName.Trim(),
            LastName = request.LastName,
            Email = request.Email,
            Telephone = request.Telephone,
            Gender = request.Gender,
            IsActive = true
        };

        try
        {
            var userId = await _userRepo.InsertUserAsync(user, schoolId);
            user.Id = userId;

            var userSchool = new UserSchool
            {
                UserId = userId,
                SchoolId = schoolId,
                AcademicYearId = null,
                IsActive = true,
                IsDefaultSchool = true
            };
            var membershipId = await _userRepo.InsertUserSchoolAsync(userSchool);

            var adminRole = await _roleRepo.GetRoleByNameAsync(SchoolAdminRoleName);
            if (adminRole != null)
            {
                await _userRepo.InsertUserSchoolRoleAsync(new UserSchoolRole
                {
                    UserSchoolId = membershipId,
                    RoleId = adminRole.Id
                }, schoolId);
            }
        }
        catch (Exception ex)
        {
            // Never leave an orphaned school the applicant cannot get into.
            await TryRemoveSchoolAsync(schoolId);
            return AuthenticationResult.Failure($"The administrator account could not be created: {ex.Message}");
        }

        return AuthenticationResult.PendingActivation(user, schoolId,
            $"'{school.SchoolName}' has been registered and is awaiting activation.");
    }

    private async Task TryRemoveSchoolAsync(long schoolId)
    {
        try
        {
            await _schoolRepo.DeleteSchoolAsync(schoolId);
        }
        catch
        {
            // Best effort: the original failure is what gets reported.
        }
    }

    /// <summary>
    /// Builds a compact, unique code from the school name's initials.
    /// "Hill View School" -> HVS, then HVS001, HVS002... on a clash.
    /// </summary>
    private async Task<string> GenerateSchoolCodeAsync(string schoolName)
    {
        var initials = new string(schoolName
            .Split(new[] { ' ', '-', '\'' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0]))
            .Take(4)
            .Select(w => char.ToUpperInvariant(w[0]))
            .ToArray());

        if (initials.Length < 2)
            initials = "SCH";

        if (!await _schoolRepo.SchoolCodeExistsAsync(initials))
            return initials;

        // Bounded by design: a name should have one clear code, not an
        // unbounded race for the next free number.
        for (var n = 1; n <= 999; n++)
        {
            var candidate = $"{initials}{n:D3}";
            if (!await _schoolRepo.SchoolCodeExistsAsync(candidate))
                return candidate;
        }

        throw new InvalidOperationException($"Could not derive a free school code from '{schoolName}'.");
    }

    #endregion

    #region Login

    public async Task<AuthenticationResult> LoginAsync(string userName, string password)
    {
        if (string.IsNullOrWhiteSpace(userName))
            return AuthenticationResult.Failure("Username is required.");

        if (string.IsNullOrWhiteSpace(password))
            return AuthenticationResult.Failure("Password is required.");

        var user = await _userRepo.GetUserByUserNameAsync(userName);

        // Email is its own lookup, used when no username matches.
        if (user == null && StaffUserName.IsEmail(userName))
        {
            var byEmail = await _userRepo.GetUsersByEmailAsync(userName);

            // Two records can share an address, and singling one out would
            // be a guess. Say so rather than failing as if the address were
            // unregistered.
            if (byEmail.Count > 1)
                return AuthenticationResult.Failure(
                    "More than one account uses this email address, so it cannot be used to sign in. "
                    + "Use your username, or ask your administrator to correct the duplicate.");

            user = byEmail.Count == 1 ? byEmail[0] : null;
        }

        if (user == null)
            return AuthenticationResult.Failure("Invalid username or password.");

        if (!user.IsActive)
            return AuthenticationResult.Failure("This account has been deactivated.");

        if (!VerifyPassword(password, user.PasswordHash, user.PasswordSalt))
            return AuthenticationResult.Failure("Invalid username or password.");

        // Record the successful sign-in. Tracked, not required: a failure here
        // must not stop anyone from working.
        try { await _userRepo.TouchLastLoginAsync(user.Id); }
        catch (Exception) { /* Never let tracking block a login. */ }

        // ID-scoped reload.
        var userSchools = (await _userRepo.GetUserSchoolsAsync(user.Id)).ToList();

        if (userSchools.Count == 0)
            return AuthenticationResult.Failure("You are not assigned to any school. Contact your administrator.");

        // Initialise the ambient school context from the user's default
        // school. Everything after this point runs against that school.
        var defaultSchool = userSchools.FirstOrDefault(s => s.IsDefaultSchool) ?? userSchools.First();
        try
        {
            await _schoolContext.InitializeAsync(defaultSchool.SchoolId);
        }
        catch (InvalidOperationException ex)
        {
            // A school awaiting activation is reported as pending rather
            // than as a failure.
            if (await IsAwaitingActivationAsync(defaultSchool.SchoolId))
                return AuthenticationResult.PendingActivation(user, defaultSchool.SchoolId, ex.Message);

            return AuthenticationResult.Failure(ex.Message);
        }

        try
        {
            await _writerContext.InitializeAsync(defaultSchool.SchoolId, user.Id);
        }
        catch (InvalidOperationException ex)
        {
            _schoolContext.Clear();
            return AuthenticationResult.Failure(ex.Message);
        }

        var roles = await _roleRepo.GetUserRolesForSchoolAsync(user.Id, defaultSchool.SchoolId);
        var permissions = await _roleRepo.GetUserPermissionsForSchoolAsync(user.Id, defaultSchool.SchoolId);

        CurrentUser = user;
        return AuthenticationResult.Success(user, userSchools, roles, permissions);
    }

    #endregion

    #region Logout

    public void Logout()
    {
        CurrentUser = null;
        _schoolContext.Clear();
        _writerContext.Clear();
    }

    #endregion

    #region Profile Management

    public async Task<bool> UpdateProfileAsync(UpdateProfileRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        // The id comes from the caller, not from CurrentUser.
        if (request.UserId <= 0)
            throw new ArgumentException("Invalid user ID.");

        var user = await _userRepo.GetUserByIdAsync(request.UserId);
        if (user == null)
            throw new KeyNotFoundException("That user account no longer exists.");

        user.FirstName = request.FirstName;
        user.LastName = request.LastName;
        user.Email = request.Email;
        user.Telephone = request.Telephone;
        user.Gender = request.Gender;
        user.ImageUrl = request.ImageUrl;

        await _userRepo.UpdateUserAsync(user);

        // Refresh CurrentUser if it's the one being updated
        if (CurrentUser != null && CurrentUser.Id == request.UserId)
        {
            var refreshed = await _userRepo.GetUserByIdAsync(request.UserId);
            CurrentUser = refreshed;
        }

        return true;
    }

    #endregion

    #region Password

    public async Task<bool> ChangePasswordAsync(long userId, string currentPassword, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(currentPassword))
            throw new ArgumentException("Current password is required.", nameof(currentPassword));

        if (string.IsNullOrWhiteSpace(newPassword))
            throw new ArgumentException("New password is required.", nameof(newPassword));

        if (newPassword.Length < 6)
            throw new ArgumentException("New password must be at least 6 characters.", nameof(newPassword));

        var user = await _userRepo.GetUserByIdAsync(userId);
        if (user == null)
            throw new KeyNotFoundException("That user account no longer exists.");

        if (!VerifyPassword(currentPassword, user.PasswordHash, user.PasswordSalt))
            throw new InvalidOperationException("Current password is incorrect.");

        var (newHash, newSalt) = HashPassword(newPassword);
        await _userRepo.SetPasswordAsync(_schoolContext.CurrentSchoolId, userId, newHash, newSalt, false);
        return true;
    }

    #endregion

    #region Account Lifecycle

    public async Task<bool> DeactivateAccountAsync(long userId)
    {
        if (userId <= 0)
            throw new ArgumentException("Invalid user ID.", nameof(userId));

        if (await _userRepo.GetUserByIdAsync(userId) == null)
            throw new KeyNotFoundException("That user account no longer exists.");

        await _userRepo.DeactivateUserAsync(userId);

        // If the deactivated user is the currently logged-in one, sign out
        // so their session does not outlive the account.
        if (CurrentUser != null && CurrentUser.Id == userId)
        {
            Logout();
        }

        return true;
    }

    #endregion

    #region Permissions

    public async Task<bool> HasPermissionAsync(string permissionCode)
    {
        if (!IsAuthenticated)
            return false;
        return await _roleRepo.UserHasPermissionAsync(_schoolContext.CurrentSchoolId, CurrentUser!.Id, permissionCode);
    }

    public async Task<IEnumerable<Permission>> GetCurrentUserPermissionsAsync()
    {
        if (!IsAuthenticated)
            return Array.Empty<Permission>();
        return await _roleRepo.GetUserPermissionsForSchoolAsync(CurrentUser!.Id, _schoolContext.CurrentSchoolId);
    }

    #endregion

    #region Tenant resolution

    /// <summary>
    /// Switches the authenticated user to a different school:
    ///
    /// <list type="bullet">
    ///   <item><description>the ambient school and academic year are
    ///   re-initialised, so every subsequent repository call lands in the
    ///   new school;</description></item>
    ///   <item><description>roles and permissions are recalculated, since
    ///   they are per school;</description></item>
    ///   <item><description><see cref="CurrentUser"/> itself is NOT replaced
    ///   — a person has one account regardless of how many
    ///   schools it is a member of.</description></item>
    /// </list>
    ///
    /// Throws <see cref="InvalidOperationException"/> when no user is
    /// authenticated, and returns a failure when the user has no
    /// membership of the target school.
    /// </summary>
    public async Task<AuthenticationResult> SwitchSchoolAsync(long schoolId)
    {
        if (!IsAuthenticated)
            throw new InvalidOperationException("No user is currently authenticated.");

        var user = CurrentUser!;

        if (!await _userRepo.UserHasAccessToSchoolAsync(user.Id, schoolId))
            return AuthenticationResult.Failure("You are not assigned to that school.");

        // A context that is not initialised yet maps to null, so a first
        // switch is never mistaken for a switch back to the same school.
        var previousSchoolId = _schoolContext.IsInitialized
			? (long?)_schoolContext.CurrentSchoolId
			: null;

        if (previousSchoolId == schoolId)
            return await BuildSessionAsync(user, schoolId);

        try
        {
            await _schoolContext.InitializeAsync(schoolId);

            // The writer lives inside one school, so it has to be rebound
            // when the school changes.
            await _writerContext.InitializeAsync(schoolId, user.Id);
        }
        catch (InvalidOperationException ex)
        {
            await RestoreSchoolAsync(previousSchoolId, user.Id);
            return AuthenticationResult.Failure(ex.Message);
        }

        return await BuildSessionAsync(user, schoolId);
    }

    /// <summary>
    /// Puts the session back on <paramref name="previousSchoolId"/> after a
    /// failed switch. If that school cannot be restored, the session is
    /// emptied.
    /// </summary>
    private async Task RestoreSchoolAsync(long? previousSchoolId, long userId)
    {
        if (previousSchoolId == null)
        {
            _schoolContext.Clear();
            return;
        }

        try
        {
            await _schoolContext.InitializeAsync(previousSchoolId.Value);
            await _writerContext.InitializeAsync(previousSchoolId.Value, userId);
        }
        catch (Exception)
        {
            // The honest outcome is an empty session, not a half-working one.
            _schoolContext.Clear();
            CurrentUser = null;
        }
    }

    /// <summary>Roles, permissions and memberships for the user at <paramref name="schoolId"/>.</summary>
    private async Task<AuthenticationResult> BuildSessionAsync(User user, long schoolId)
    {
        var roles = await _roleRepo.GetUserRolesForSchoolAsync(user.Id, schoolId);
        var permissions = await _roleRepo.GetUserPermissionsForSchoolAsync(user.Id, schoolId);
        var schools = await _userRepo.GetUserSchoolsAsync(user.Id);

        return AuthenticationResult.Success(user, schools, roles, permissions);
    }

    #endregion

    #region Static Password Helpers

    public static (string hash, string salt) HashPassword(string password)
        => PasswordHasher.Hash(password);

    public static bool VerifyPassword(string password, string storedHash, string storedSalt)
        => PasswordHasher.Verify(password, storedHash, storedSalt);

    #endregion
}
