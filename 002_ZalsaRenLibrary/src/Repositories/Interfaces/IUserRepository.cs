/*
 * User accounts and their school access. Accounts are looked up by id, user name or email with no
 * school id, so they span schools. Access lives in UserSchool links and UserSchoolRole rows per
 * school. Password commands take a hash and salt already computed by the caller.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface IUserRepository
{
    Task<User?> GetUserByIdAsync(long userId);
    Task<bool> UpdateEmailAsync(long userId, string email);
    Task<User?> GetUserByUserNameAsync(string userName);
    /// <summary>
    /// Returns at most one user; use GetUsersByEmailAsync when an email may be shared.
    /// </summary>
    Task<User?> GetUserByEmailAsync(string email);
    /// <summary>
    /// Every user whose email is <paramref name="email"/>. Returns a list so
    /// the sign-in resolver can tell "exactly one" (safe to log in directly)
    /// from "two or more" (ambiguous).
    /// </summary>
    Task<IReadOnlyList<User>> GetUsersByEmailAsync(string email);
    Task<IEnumerable<User>> GetAllUsersAsync();
    /// <summary>
    /// Takes the school id along with the account.
    /// </summary>
    Task<long> InsertUserAsync(User user, long schoolId);
    Task<bool> UpdateUserAsync(User user);
    Task<bool> DeactivateUserAsync(long userId);

    // School-scoped users for current school
    Task<IEnumerable<User>> GetUsersForSchoolAsync(long schoolId);

    // Additional School lookups
    Task<UserSchool?> GetUserSchoolAsync(long userId, long schoolId);
    Task<long> InsertUserSchoolAsync(UserSchool userSchool);
    Task<bool> DeleteUserSchoolAsync(long userSchoolId);
    /// <summary>
    /// Roles are added with a school id but removed by row id alone.
    /// </summary>
    Task<long> InsertUserSchoolRoleAsync(UserSchoolRole userSchoolRole, long schoolId);
    Task<bool> DeleteUserSchoolRoleAsync(long userSchoolRoleId);
    Task<IEnumerable<UserSchoolRole>> GetUserSchoolRolesAsync(long userId, long schoolId);

    // School-wide per-user role assignments with role names, for the
    // school-admin UI.
    Task<IEnumerable<UserSchoolRoleAssignment>> GetUserSchoolRolesForSchoolAsync(long schoolId);

    // Platform-wide total-user count.
    Task<int> GetTotalUserCountAsync();

    /// <summary>Persists a switch of the user's active school from
    /// <paramref name="fromSchoolId"/> to <paramref name="toSchoolId"/>.</summary>
    Task SwitchActiveSchoolAsync(long userId, long fromSchoolId, long toSchoolId);

    Task<bool> UserExistsAsync(long userId);
    /// <summary>
    /// The optional excluded id lets an edit keep its own user name or email without counting as a
    /// match; the same holds for EmailExistsAsync.
    /// </summary>
    Task<bool> UserNameExistsAsync(string userName, long? excludeUserId = null);
    Task<bool> EmailExistsAsync(string email, long? excludeUserId = null);
    Task<bool> UserHasAccessToSchoolAsync(long userId, long schoolId);

    // School-user roster grid: one result set for the whole school.
    Task<IEnumerable<SchoolUserRowDto>> GetSchoolUserRowsAsync(long schoolId);

    /// <summary>
    /// Login-account overview for platform administration: every account that
    /// can sign in.
    /// </summary>
    Task<IEnumerable<LocalAccountDto>> GetLocalAccountsAsync();

    Task<IEnumerable<UserSchool>> GetUserSchoolsAsync(long userId);

    /// <summary>One user's schools with their role names for this user.</summary>
    Task<IEnumerable<UserSchoolDetailDto>> GetUserSchoolDetailsAsync(long userId);

    // Identity/access commands
    Task<bool> UpdatePasswordAsync(long userId, string passwordHash, string passwordSalt);
    /// <summary>
    /// Unlike UpdatePasswordAsync, this call is school-scoped and also sets the
    /// must-change-password flag.
    /// </summary>
    Task<bool> SetPasswordAsync(long schoolId, long userId, string passwordHash, string passwordSalt, bool mustChangePassword);
    Task<bool> SetActiveAsync(long schoolId, long userId, bool isActive);
    Task<bool> TouchLastLoginAsync(long userId);
}
