/*
 * Stores user accounts, their links to schools and the roles on those links, running parameterised
 * SQL through IDataAccess on the "Default" connection and letting Dapper map rows onto User,
 * UserSchool and DTO types. Each insert takes a new id from IIdGenerator for its table and a
 * school, writes one anonymous snapshot, then hands that same snapshot to ISyncTracker, so the
 * logged change always matches the stored row. Insert and full update first run the existence
 * checks: username, then email, which is normalised to trimmed lower case. Lookups, checks and
 * stored emails all use that one form. SetPasswordAsync and SetActiveAsync also log changes, but
 * they swallow logging failures.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalsaRen.Library.Repositories
{
    /// <summary>
    /// The class holds only the three injected services, and the constructor rejects null for each.
    /// Every method is a separate round trip with no cached state between calls.
    /// </summary>
    public class UserRepository : IUserRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly IIdGenerator _idGenerator;
        /// <summary>
        /// Every load and save in this class passes this name, so all queries go to the same named
        /// connection.
        /// </summary>
        private const string ConnName = "Default";
        /// <summary>
        /// Every user SELECT that interpolates this list maps these columns onto User. A property
        /// whose column is left out comes back at its default value.
        /// </summary>
        private const string UserCols = @"
        Id, UserName, PasswordHash, PasswordSalt,
        FirstName, LastName, Email, Telephone, Gender, ImageUrl, IsActive,
        MustChangePassword, LastLoginAt, CreatedAt";

        /// <summary>
        /// WriterOrdinal is not in this list. The detail and local-account queries read it directly
        /// in their own SQL.
        /// </summary>
        private const string UserSchoolCols = @"
        Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool";

        private readonly ISyncTracker _syncTracker;

        public UserRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker) 
        { 
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess)); 
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator)); 
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker)); 
        }

        // ── Read ──────────────────────────────────────────────────────────────

        public async Task<User?> GetUserByIdAsync(long userId)
        {
            // FirstOrDefault turns "no matching row" into null instead of an exception. The id is
            // not validated first.
            var sql = $@"SELECT {UserCols} FROM users WHERE Id = @Id;";
            var results = await _dataAccess.LoadDataAsync<User, object>(sql, new { Id = userId }, ConnName);
            return results.FirstOrDefault();
        }

        public async Task<User?> GetUserByUserNameAsync(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("Username cannot be empty.", nameof(userName));

            // The name is passed unchanged, with no trimming or case folding. Any case-insensitive
            // match depends on the column's collation, not on this code.
            var sql = $@"SELECT {UserCols} FROM users WHERE UserName = @UserName;";
            var results = await _dataAccess.LoadDataAsync<User, object>(sql, new { UserName = userName }, ConnName);
            return results.FirstOrDefault();
        }

        // GetUserByEmailAsync
        public async Task<User?> GetUserByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email cannot be empty.", nameof(email));

            var sql = $@"SELECT {UserCols} FROM users WHERE Email = @Email;";
            // The input is normalised before the lookup so it matches the stored form; for
            // example, "  Mixed Case " is searched as "mixed case".
            var results = await _dataAccess.LoadDataAsync<User, object>(sql, new { Email = NormaliseEmail(email) }, ConnName);
            return results.FirstOrDefault();
        }

        // Helper — single place that defines how an email is stored
        private static string? NormaliseEmail(string? email)
        {
            // Trims, then lower-cases with the invariant culture, so results do not depend on the
            // machine's locale. Null, empty or whitespace-only input returns null, so blank emails
            // are stored as NULL. The insert and update checks then skip them.
            var trimmed = email?.Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(trimmed) ? null : trimmed;
        }
        // Same pattern as UpdatePasswordAsync / TouchLastLoginAsync
        public async Task<bool> UpdateEmailAsync(long userId, string email)
        {
            // A blank email normalises to null, so this clears the column. The method returns true
            // whether or not a row had this id.
            if (userId <= 0) throw new ArgumentException("Invalid user id.", nameof(userId));
            var normalised = NormaliseEmail(email);
            var sql = @"UPDATE users SET Email = @Email WHERE Id = @Id;";
            await _dataAccess.SaveDataAsync(sql, new { Id = userId, Email = normalised }, ConnName);
            return true;
        }

        public async Task<IReadOnlyList<User>> GetUsersByEmailAsync(string email)
        {
            // Applies the same trim and lower-casing inline. Blank input returns an empty array
            // without querying.
            var normalised = email?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(normalised))
                return Array.Empty<User>();
            var sql = $@"SELECT {UserCols} FROM users WHERE Email = @Email;";
            var results = await _dataAccess.LoadDataAsync<User, object>(sql, new { Email = normalised }, ConnName);
            return results.ToList();
        }

        public async Task<IEnumerable<User>> GetAllUsersAsync()
        {
            // Only active users are returned, ordered by first name and then last name.
            var sql = $@"SELECT {UserCols} FROM users WHERE IsActive = 1 ORDER BY FirstName, LastName;";
            return await _dataAccess.LoadDataAsync<User, object>(sql, new { }, ConnName);
        }

        // ── Write ─────────────────────────────────────────────────────────────

        public async Task<long> InsertUserAsync(User user, long schoolId)
        {

            // The null case runs first, so the `when` guard never reads UserName on a null object.
            // A blank or whitespace username is rejected before any database call.
            switch (user)
            {
                case null:
                    throw new ArgumentNullException(nameof(user));
                case var _ when string.IsNullOrWhiteSpace(user.UserName):
                    throw new ArgumentException("Username is required.", nameof(user));
            }

            // duplicate username check (unscoped — UserName is GLOBAL)
            if (await UserNameExistsAsync(user.UserName))

                throw new InvalidOperationException($"Username '{user.UserName}' already exists.");

            // normalise email, then duplicate check (unscoped, like username)
            user.Email = NormaliseEmail(user.Email);
            // The normalised email has already been written back into the caller's User, so the
            // caller sees the stored form. A null email skips the check, so any number of users
            // may have no email.
            if (user.Email is not null && await EmailExistsAsync(user.Email))
                throw new InvalidOperationException($"Email '{user.Email}' already exists.");

            // schoolId only chooses the id sequence and the sync entry's scope. The users row
            // itself has no school column.
            var id = await _idGenerator.NextIdAsync("users", schoolId);

            var sql = @"
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName,
                               Email, Telephone, Gender, ImageUrl, IsActive,
                               MustChangePassword, LastLoginAt, CreatedAt)
            VALUES (@Id, @UserName, @PasswordHash, @PasswordSalt, @FirstName, @LastName,
                    @Email, @Telephone, @Gender, @ImageUrl, @IsActive,
                    @MustChangePassword, @LastLoginAt, @CreatedAt);";

            // Defaults to the current UTC time only when the caller left CreatedAt null. The value
            // is written back into the caller's object.
            user.CreatedAt ??= DateTime.UtcNow;

            // The generated id goes only into this snapshot and the return value. The caller's
            // user.Id is not changed.
            var snapshot = new { Id = id, user.UserName, user.PasswordHash, user.PasswordSalt, user.FirstName, user.LastName, user.Email, user.Telephone, user.Gender, user.ImageUrl, user.IsActive, user.MustChangePassword, user.LastLoginAt, user.CreatedAt };

            await _dataAccess.SaveDataAsync(sql, snapshot, ConnName);
            // Logging runs only after the insert succeeds. Unlike the password and activation
            // methods, a logging failure here is not caught and reaches the caller with the row
            // already stored.
            await _syncTracker.LogChangeAsync("users", "INSERT", schoolId, id, snapshot);
            return id;
        }

        public async Task<bool> UpdateUserAsync(User user)
        {
            // The property pattern `{ Id: <= 0 }` rejects zero and negative ids before any query
            // runs.
            switch (user)
            {
                case null:
                    throw new ArgumentNullException(nameof(user));
                case { Id: <= 0 }:
                    throw new ArgumentException("Invalid user ID.", nameof(user));
            }

            // Checking existence first turns a missing user into KeyNotFoundException instead of
            // an UPDATE that matches nothing.
            if (!await UserExistsAsync(user.Id))
                throw new KeyNotFoundException("That user no longer exists.");

            // The user's own id is excluded, so saving an account with its current username is not
            // reported as a duplicate.
            if (await UserNameExistsAsync(user.UserName, user.Id))
                throw new InvalidOperationException($"Username '{user.UserName}' already exists.");
            
            // normalise email, then duplicate check (unscoped)
            user.Email = NormaliseEmail(user.Email);
            // Excluding the user's own row lets an unchanged email pass. Another account holding
            // the same normalised email fails.
            if (user.Email is not null && await EmailExistsAsync(user.Email, user.Id))
                throw new InvalidOperationException($"Email '{user.Email}' already exists.");

            // MustChangePassword / LastLoginAt stay off this path.
            var sql = @"
            UPDATE users
            SET FirstName = @FirstName, LastName = @LastName,
                Email = @Email, Telephone = @Telephone, Gender = @Gender,
                ImageUrl = @ImageUrl, IsActive = @IsActive
            WHERE Id = @Id;";

            // The whole User is passed as the parameter object, and Dapper binds only the
            // properties named in the SQL. The method returns true without checking how many rows
            // changed.
            await _dataAccess.SaveDataAsync(sql, user, ConnName);

            return true;
        }

        public async Task<bool> DeactivateUserAsync(long userId)
        {
            if (userId <= 0) throw new ArgumentException("Invalid user ID.", nameof(userId));

            // Deactivation is a soft change; the row stays. Queries that filter on IsActive = 1
            // then leave the user out. No sync entry is written here, unlike SetActiveAsync.
            var sql = @"UPDATE users SET IsActive = 0 WHERE Id = @Id;";

            await _dataAccess.SaveDataAsync(sql, new { Id = userId }, ConnName);

            return true;
        }

        public async Task<bool> UpdatePasswordAsync(long userId, string passwordHash, string passwordSalt)
        {
            if (userId <= 0) throw new ArgumentException("Invalid user ID.", nameof(userId));
            if (string.IsNullOrWhiteSpace(passwordHash)) throw new ArgumentException("Password hash cannot be empty.", nameof(passwordHash));
            if (string.IsNullOrWhiteSpace(passwordSalt)) throw new ArgumentException("Password salt cannot be empty.", nameof(passwordSalt));

            // Hash and salt are replaced together and stored exactly as given; this method does no
            // hashing. MustChangePassword is left as it was.
            var sql = @"UPDATE users SET PasswordHash = @PasswordHash, PasswordSalt = @PasswordSalt WHERE Id = @Id;";

            await _dataAccess.SaveDataAsync(sql, new { Id = userId, PasswordHash = passwordHash, PasswordSalt = passwordSalt }, ConnName);

            return true;
        }

        public async Task<bool> SetPasswordAsync(long schoolId, long userId, string passwordHash, string passwordSalt, bool mustChangePassword)
        {
            if (userId <= 0) throw new ArgumentException("Invalid user ID.", nameof(userId));
            if (string.IsNullOrWhiteSpace(passwordHash)) throw new ArgumentException("Password hash cannot be empty.", nameof(passwordHash));
            if (string.IsNullOrWhiteSpace(passwordSalt)) throw new ArgumentException("Password salt cannot be empty.", nameof(passwordSalt));

            // Unlike UpdatePasswordAsync, this also writes MustChangePassword in the same
            // statement. schoolId is used only to scope the sync entry.
            var sql = @"
            UPDATE users
            SET PasswordHash = @PasswordHash,
                PasswordSalt = @PasswordSalt,
                MustChangePassword = @MustChangePassword
            WHERE Id = @Id;";

            // The snapshot holds the hash and salt, so both values go to the sync log along with
            // the flag.
            var snapshot = new { Id = userId, PasswordHash = passwordHash, PasswordSalt = passwordSalt, MustChangePassword = mustChangePassword };

            await _dataAccess.SaveDataAsync(sql, snapshot, ConnName);

            // The catch takes any exception, so once the UPDATE has run the caller always gets
            // true.
            try { await _syncTracker.LogChangeAsync("users", "UPDATE", schoolId, userId, snapshot); }
            catch { /* sync-log is diagnostic; don't fail a password change over it */ }
            return true;
        }

        public async Task<bool> SetActiveAsync(long schoolId, long userId, bool isActive)
        {
            if (userId <= 0) throw new ArgumentException("Invalid user ID.", nameof(userId));

            // One statement handles both activation and deactivation. schoolId only scopes the
            // sync entry.
            var sql = @"UPDATE users SET IsActive = @IsActive WHERE Id = @Id;";
            var snapshot = new { Id = userId, IsActive = isActive };

            await _dataAccess.SaveDataAsync(sql, snapshot, ConnName);

            try { await _syncTracker.LogChangeAsync("users", "UPDATE", schoolId, userId, snapshot); }
            catch { /* log-only; the activation flag is what matters */ }

            return true;
        }

        public async Task<bool> TouchLastLoginAsync(long userId)
        {
            // A non-positive id returns false without touching the database, where other writers
            // throw. Otherwise the method returns true whether or not a row matched, and the stamp
            // is in UTC.
            if (userId <= 0) return false;
            var sql = @"UPDATE users SET LastLoginAt = @Now WHERE Id = @Id;";
            await _dataAccess.SaveDataAsync(sql, new { Id = userId, Now = DateTime.UtcNow }, ConnName);
            return true;
        }

        // ── School-assignment view ──────────────────────────────────────────────

        public async Task<IEnumerable<SchoolUserRowDto>> GetSchoolUserRowsAsync(long schoolId)
        {
            // The inner join lists only users linked to this school. Neither the user's nor the
            // link's IsActive is filtered, so deactivated accounts and removed links still appear.
            // IsEmployee is 1 when an employee row points at the link. A link with two such
            // employee rows appears twice.
            var sql = @"
            SELECT
                u.Id                AS UserId,
                us.Id               AS UserSchoolId,
                u.UserName,
                u.FirstName,
                u.LastName,
                u.Email,
                u.Telephone,
                u.Gender,
                u.IsActive,
                u.MustChangePassword,
                u.LastLoginAt,
                u.CreatedAt,
                CASE WHEN e.Id IS NULL THEN 0 ELSE 1 END AS IsEmployee
            FROM users u
            INNER JOIN userschools us ON us.UserId = u.Id
            LEFT  JOIN employees e    ON e.UserSchoolId = us.Id
            WHERE us.SchoolId = @SchoolId
            ORDER BY u.FirstName, u.LastName;";

            return await _dataAccess.LoadDataAsync<SchoolUserRowDto, object>(sql, new { SchoolId = schoolId }, ConnName);
        }

        public async Task<IEnumerable<UserSchool>> GetUserSchoolsAsync(long userId)
        {
            // Only active links are returned. A user with none gets an empty sequence, not null.
            var sql = $@"SELECT {UserSchoolCols} FROM userschools WHERE UserId = @UserId AND IsActive = 1;";
            return await _dataAccess.LoadDataAsync<UserSchool, object>(sql, new { UserId = userId }, ConnName);
        }

        // Every school the user is linked to, flagged by whether it's activated
        // here (a writer ordinal is set).
        public async Task<IEnumerable<UserSchoolDetailDto>> GetUserSchoolDetailsAsync(long userId)
        {
            // IsDefaultSchool DESC puts the default link (1) before the others (0), which then
            // sort by school name. If two links were both flagged default, both would lead the
            // list.
            const string sql = @"
            SELECT us.SchoolId,
                   s.SchoolName,
                   us.IsDefaultSchool,
                   CASE WHEN us.WriterOrdinal IS NULL THEN 0 ELSE 1 END AS IsActivatedHere
            FROM   userschools us
            INNER JOIN schools s ON s.Id = us.SchoolId
            WHERE  us.UserId = @UserId AND us.IsActive = 1
            ORDER BY us.IsDefaultSchool DESC, s.SchoolName;";

            return await _dataAccess.LoadDataAsync<UserSchoolDetailDto, object>(
                sql, new { UserId = userId }, ConnName);
        }

        public async Task<IEnumerable<LocalAccountDto>> GetLocalAccountsAsync()
        {
            // Covers every school, not one user. It returns one row per active link whose user is
            // active and whose WriterOrdinal is set, so a user meeting this at two schools appears
            // twice.
            const string sql = @"
            SELECT us.SchoolId,
                   s.SchoolName,
                   u.UserName,
                   u.FirstName,
                   u.LastName
            FROM   userschools us
            INNER JOIN users   u ON u.Id = us.UserId
            INNER JOIN schools s ON s.Id = us.SchoolId
            WHERE  us.IsActive = 1
              AND  u.IsActive  = 1
              AND  us.WriterOrdinal IS NOT NULL
            ORDER BY s.SchoolName, u.UserName;";

            return await _dataAccess.LoadDataAsync<LocalAccountDto, object>(sql, new { }, ConnName);
        }


        public async Task<IEnumerable<User>> GetUsersForSchoolAsync(long schoolId)
        {
            // This explicit column list leaves out MustChangePassword, LastLoginAt and CreatedAt,
            // so those User properties come back at their defaults. Both the link and the user
            // must be active.
            var sql = @"SELECT u.Id, u.UserName, u.PasswordHash, u.PasswordSalt,
                            u.FirstName, u.LastName, u.Email, u.Telephone, u.Gender, u.ImageUrl, u.IsActive
                     FROM users u
                     INNER JOIN userschools us ON u.Id = us.UserId
                     WHERE us.SchoolId = @SchoolId AND us.IsActive = 1 AND u.IsActive = 1
                     ORDER BY u.FirstName, u.LastName;";

            return await _dataAccess.LoadDataAsync<User, object>(sql, new { SchoolId = schoolId }, ConnName);
        }

        public async Task<UserSchool?> GetUserSchoolAsync(long userId, long schoolId)
        {
            // There is no IsActive filter, so a deactivated link is still returned. The result is
            // null only when the user was never linked to the school.
            var sql = $@"SELECT {UserSchoolCols} FROM userschools WHERE UserId = @UserId AND SchoolId = @SchoolId;";
            var results = await _dataAccess.LoadDataAsync<UserSchool, object>(sql, new { UserId = userId, SchoolId = schoolId }, ConnName);
            return results.FirstOrDefault();
        }

        public async Task<long> InsertUserSchoolAsync(UserSchool userSchool)
        {
            if (userSchool == null) throw new ArgumentNullException(nameof(userSchool));

            // The id sequence is chosen by the link's own SchoolId, which also scopes the sync
            // entry below.
            var id = await _idGenerator.NextIdAsync("userschools", userSchool.SchoolId);

            var sql = @"
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool)
            VALUES (@Id, @UserId, @SchoolId, @AcademicYearId, @IsActive, @IsDefaultSchool);";

            // The same snapshot supplies the SQL parameters and the sync payload, so both carry
            // the generated id.
            var snapshot = new { Id = id, userSchool.UserId, userSchool.SchoolId, userSchool.AcademicYearId, userSchool.IsActive, userSchool.IsDefaultSchool };

            await _dataAccess.SaveDataAsync(sql, snapshot, ConnName);

            await _syncTracker.LogChangeAsync("userschools", "INSERT", userSchool.SchoolId, id, snapshot);

            return id;
        }

        public async Task<bool> DeleteUserSchoolAsync(long userSchoolId)
        {
            // Removing a link only sets IsActive to 0. Its role rows stay, and
            // GetUserSchoolRolesAsync still returns them because that query does not check the
            // link's IsActive. No sync entry is written.
            var sql = @"UPDATE userschools SET IsActive = 0 WHERE Id = @Id;";
            await _dataAccess.SaveDataAsync(sql, new { Id = userSchoolId }, ConnName);
            return true;
        }

        public async Task<long> InsertUserSchoolRoleAsync(UserSchoolRole userSchoolRole, long schoolId)
        {
            if (userSchoolRole == null) throw new ArgumentNullException(nameof(userSchoolRole));

            // The role row has no school column, so the caller supplies schoolId to pick the id
            // sequence and the sync scope.
            var id = await _idGenerator.NextIdAsync("userschoolroles", schoolId);

            var sql = @"
            INSERT INTO userschoolroles (Id, UserSchoolId, RoleId)
            VALUES (@Id, @UserSchoolId, @RoleId);";

            var snapshot = new { Id = id, userSchoolRole.UserSchoolId, userSchoolRole.RoleId };

            await _dataAccess.SaveDataAsync(sql, snapshot, ConnName);
            await _syncTracker.LogChangeAsync("userschoolroles", "INSERT", schoolId, id, snapshot);

            return id;
        }

        public async Task<bool> DeleteUserSchoolRoleAsync(long userSchoolRoleId)
        {
            // Roles are deleted outright, unlike links, which are soft-removed. No sync entry is
            // written.
            var sql = @"DELETE FROM userschoolroles WHERE Id = @Id;";
            await _dataAccess.SaveDataAsync(sql, new { Id = userSchoolRoleId }, ConnName);
            return true;
        }

        public async Task<IEnumerable<UserSchoolRole>> GetUserSchoolRolesAsync(long userId, long schoolId)
        {
            // Roles are reached through the user's link to the school. The result is empty when no
            // link exists.
            var sql = @"
            SELECT usr.Id, usr.UserSchoolId, usr.RoleId
            FROM userschoolroles usr
            INNER JOIN userschools us ON usr.UserSchoolId = us.Id
            WHERE us.UserId = @UserId AND us.SchoolId = @SchoolId;";

            return await _dataAccess.LoadDataAsync<UserSchoolRole, object>(sql, new { UserId = userId, SchoolId = schoolId }, ConnName);
        }

        public async Task<IEnumerable<UserSchoolRoleAssignment>> GetUserSchoolRolesForSchoolAsync(long schoolId)
        {
            // us.UserId is added so the caller can group every role assignment in the school by
            // user without another query.
            var sql = @"
            SELECT usr.Id, usr.UserSchoolId, usr.RoleId, us.UserId
            FROM userschoolroles usr
            INNER JOIN userschools us ON usr.UserSchoolId = us.Id
            WHERE us.SchoolId = @SchoolId;";

            return await _dataAccess.LoadDataAsync<UserSchoolRoleAssignment, object>(sql, new { SchoolId = schoolId }, ConnName);
        }

        // ── Validation ────────────────────────────────────────────────────────

        public async Task<bool> UserExistsAsync(long userId)
        {
            // COUNT always returns one row, so FirstOrDefault reads the count, and any value above
            // zero means the user exists.
            var sql = @"SELECT COUNT(1) FROM users WHERE Id = @Id;";
            var result = await _dataAccess.LoadDataAsync<int, object>(sql, new { Id = userId }, ConnName);
            return result.FirstOrDefault() > 0;
        }

        public async Task<bool> UserNameExistsAsync(string userName, long? excludeUserId = null)
        {
            // UserName is unique globally, so uniqueness is checked across all
            // users. excludeUserId only skips the user being edited.
            var sql = excludeUserId.HasValue
                ? @"SELECT COUNT(1) FROM users WHERE UserName = @UserName AND Id != @ExcludeId;"
                : @"SELECT COUNT(1) FROM users WHERE UserName = @UserName;";

            // ExcludeId is always passed; the query without exclusion simply leaves it unused. The
            // username is compared unchanged, unlike emails.
            var result = await _dataAccess.LoadDataAsync<int, object>(sql, new { UserName = userName, ExcludeId = excludeUserId }, ConnName);
            return result.FirstOrDefault() > 0;
        }

        public async Task<bool> EmailExistsAsync(string email, long? excludeUserId = null)
        {
            // Normalising here means differences in case or surrounding spaces cannot hide a
            // duplicate of a stored email.
            email = NormaliseEmail(email) ?? string.Empty;
            var sql = excludeUserId.HasValue
                ? @"SELECT COUNT(1) FROM users WHERE Email = @Email AND Id != @ExcludeId;"
                : @"SELECT COUNT(1) FROM users WHERE Email = @Email;";

            var result = await _dataAccess.LoadDataAsync<int, object>(sql, new { Email = email, ExcludeId = excludeUserId }, ConnName);
            return result.FirstOrDefault() > 0;
        }

        public async Task<bool> UserHasAccessToSchoolAsync(long userId, long schoolId)
        {
            // Only an active link counts, so a link removed by DeleteUserSchoolAsync denies
            // access.
            var sql = @"SELECT COUNT(1) FROM userschools WHERE UserId = @UserId AND SchoolId = @SchoolId AND IsActive = 1;";
            var result = await _dataAccess.LoadDataAsync<int, object>(sql, new { UserId = userId, SchoolId = schoolId }, ConnName);
            return result.FirstOrDefault() > 0;
        }

        // System-admin dashboard count — users is a GLOBAL table (no school scope).
        public async Task<int> GetTotalUserCountAsync()
        {
            // Deactivated accounts are left out of the count.
            const string sql = @"SELECT COUNT(*) FROM users WHERE IsActive = 1;";
            var result = await _dataAccess.LoadDataAsync<int, object>(sql, new { }, ConnName);
            return result.FirstOrDefault();
        }

        public async Task SwitchActiveSchoolAsync(long userId, long fromSchoolId, long toSchoolId)
        {
            // Clear the old flag first so the target's UPDATE is the one that sticks,
            // as two separate executes (no transaction here).
            var clearOld = @"UPDATE userschools SET IsDefaultSchool = 0 WHERE UserId = @UserId AND SchoolId = @SchoolId;";
            // Both updates match on user and school. If toSchoolId has no link, the second update
            // changes nothing and the user is left with no default. If both ids are equal, the
            // flag ends as 1.
            await _dataAccess.SaveDataAsync(clearOld, new { UserId = userId, SchoolId = fromSchoolId }, ConnName);

            var setNew = @"UPDATE userschools SET IsDefaultSchool = 1 WHERE UserId = @UserId AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(setNew, new { UserId = userId, SchoolId = toSchoolId }, ConnName);
        }
    }
}
