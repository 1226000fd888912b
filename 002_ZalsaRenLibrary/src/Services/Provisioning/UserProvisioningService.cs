/*
 * Attaches a super administrator account to a school and creates staff employee records, reporting
 * success as a bool instead of throwing. LinkSeededSuperAdminAsync looks up the seeded account by
 * user name and hands its id to LinkSuperAdminToSchoolAsync. That method either tops up an
 * existing user–school link with the super admin role or inserts a new link plus role mapping,
 * deleting whatever it inserted if a later step fails. The only state is the two injected
 * repositories and an optional logger.
 */
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Provisioning;

public sealed class UserProvisioningService : IUserProvisioningService
{
    public const long   SuperAdminRoleId     = 1;
    public const string SeededSuperAdminUserName = "admin";

    private readonly IUserRepository       _userRepo;
    private readonly IEmployeeRepository   _employeeRepo;
    private readonly ILogger<UserProvisioningService>? _logger;

    public UserProvisioningService(IUserRepository userRepo,
                                   IEmployeeRepository employeeRepo,
                                   ILogger<UserProvisioningService>? logger = null)
    {
        _userRepo     = userRepo     ?? throw new ArgumentNullException(nameof(userRepo));
        _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
        _logger       = logger;
    }

    public async Task<bool> LinkSuperAdminToSchoolAsync(long superAdminUserId,
                                                        long schoolId,
                                                        long academicYearId)
    {
        // The outer catch covers the lookups and a rollback that itself throws, so every failure
        // ends as a logged false.
        try
        {
            // Idempotency: if a UserSchool already exists for this user/school, just ensure the
            // SuperAdmin role mapping is present and short-circuit.
            var existing = await _userRepo.GetUserSchoolAsync(superAdminUserId, schoolId);
            // Calling this again for the same user and school adds nothing new. It only restores a
            // missing role row, and it leaves the existing link's default flag and academic year
            // as they are.
            if (existing is not null)
            {
                var roles = await _userRepo.GetUserSchoolRolesAsync(superAdminUserId, schoolId);
                bool hasSA = roles.Any(r => r.RoleId == SuperAdminRoleId);
                if (!hasSA)
                {
                    await _userRepo.InsertUserSchoolRoleAsync(
                        new UserSchoolRole
                        {
                            UserSchoolId = existing.Id,
                            RoleId       = SuperAdminRoleId
                        }, schoolId);
                }
                return true;
            }

            // Determine if this user already has any school assigned — if not, mark this one as default.
            var userSchools = await _userRepo.GetUserSchoolsAsync(superAdminUserId);
            // The first school linked to a user becomes the default. For example, a user with no
            // links gets IsDefaultSchool true, and a user who already has any link gets false.
            bool noneActiveYet = !userSchools.Any();

            var userSchool = new UserSchool
            {
                UserId           = superAdminUserId,
                SchoolId         = schoolId,
                AcademicYearId   = academicYearId,
                IsActive         = true,
                IsDefaultSchool  = noneActiveYet
            };

            // Zero means "not inserted yet", and the catch block reads it to decide what to undo.
            long userSchoolId    = 0;
            long userSchoolRoleId = 0;
            try
            {
                userSchoolId = await _userRepo.InsertUserSchoolAsync(userSchool);

                var mapping = new UserSchoolRole
                {
                    UserSchoolId = userSchoolId,
                    RoleId       = SuperAdminRoleId
                };
                userSchoolRoleId = await _userRepo.InsertUserSchoolRoleAsync(mapping, schoolId);

                _logger?.LogInformation(
                    "Linked super admin (id={UserId}) to school {SchoolId}.",
                    superAdminUserId, schoolId);
                return true;
            }
            catch (Exception txEx)
            {
                _logger?.LogError(txEx,
                    "Failed to link super admin to school — rolling back inserts.");
                // Cleanup runs in reverse order of insertion, the role row first and then the
                // link, and only for rows that actually received an id.
                if (userSchoolRoleId > 0)
                    await _userRepo.DeleteUserSchoolRoleAsync(userSchoolRoleId);
                if (userSchoolId > 0)
                    await _userRepo.DeleteUserSchoolAsync(userSchoolId);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex,
                "LinkSuperAdminToSchoolAsync failed for user {UserId}, school {SchoolId}.",
                superAdminUserId, schoolId);
            return false;
        }
    }

    public async Task<bool> CreateStaffEmployeeRecordAsync(long schoolId,
                                                           long userSchoolId,
                                                           long academicYearId)
    {
        // Kept apart from linking, so a failed employee insert is logged and returned as false
        // without undoing any user–school link made earlier.
        try
        {
            var employee = new Employee
            {
                SchoolId       = schoolId,
                UserSchoolId   = userSchoolId,
                AcademicYearId = academicYearId,
                IsActive       = true
            };
            await _employeeRepo.InsertAsync(schoolId, employee);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex,
                "Failed to create employee record for userSchool {UserSchoolId}.",
                userSchoolId);
            return false;
        }
    }

    public async Task<bool> LinkSeededSuperAdminAsync(long schoolId, long academicYearId)
    {
        // This lookup sits outside any try, so a repository exception here reaches the caller
        // rather than becoming false.
        var seeded = await _userRepo.GetUserByUserNameAsync(SeededSuperAdminUserName);
        if (seeded is null)
        {
            _logger?.LogWarning(
                "Seeded super admin '{UserName}' not found — cannot link to school {SchoolId}.",
                SeededSuperAdminUserName, schoolId);
            return false;
        }
        return await LinkSuperAdminToSchoolAsync(seeded.Id, schoolId, academicYearId);
    }
}
