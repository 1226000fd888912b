/*
 * Verifies a username and password for the super administrator role and keeps a per-username
 * failure count that can lock the name out. Input checks run first, then a lockout lookup in the
 * shared static dictionary, then the user load, the password check and the role check, in that
 * order. Any credential or role failure calls RegisterFailure, and only full success removes the
 * entry. Because the dictionary is static and case-insensitive, every instance in the process
 * shares the counts, and "Admin" and "admin" share one entry.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>
/// Authenticates the seeded Super Administrator during the SetUp wizard.
/// </summary>
/// <remarks>
/// <para>
/// After five failed attempts a username is locked out for 5 minutes. Failure state lives
/// in a static <see cref="System.Collections.Concurrent.ConcurrentDictionary{TKey,TValue}"/>
/// indexed by username. A successful verify clears the entry; attempts made while
/// locked out return lockout without hitting the database.
/// </para>
/// </remarks>
public sealed class SuperAdminAuthenticationService : ISuperAdminAuthenticationService
{
    private const long SuperAdminRoleId = 1L;

    private static readonly TimeSpan LockoutWindow = TimeSpan.FromMinutes(5);
    private const int MaxAttempts = 5;

    private static readonly ConcurrentDictionary<string, AttemptState> _attempts =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IUserRepository _userRepo;
    private readonly IRoleRepository _roleRepo;
    private readonly ILogger<SuperAdminAuthenticationService>? _logger;

    public SuperAdminAuthenticationService(
        IUserRepository userRepo,
        IRoleRepository roleRepo,
        ILogger<SuperAdminAuthenticationService>? logger = null)
    {
        _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        _roleRepo = roleRepo ?? throw new ArgumentNullException(nameof(roleRepo));
        _logger   = logger;
    }

    public async Task<SuperAdminVerifyResult> VerifyAsync(string userName, string password)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return SuperAdminVerifyResult.Fail("Username is required.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return SuperAdminVerifyResult.Fail("Password is required.");
        }

        // An entry exists only after a failure. A name with no entry, or whose lockout has passed,
        // goes on to the database.
        if (_attempts.TryGetValue(userName, out var attempt) && attempt.IsLockedOut(out var remaining))
        {
            _logger?.LogWarning("Super-admin verification locked out for {User}.", userName);
            return SuperAdminVerifyResult.LockedOut(remaining);
        }

        User? user;
        try
        {
            user = await _userRepo.GetUserByUserNameAsync(userName);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load user '{User}'.", userName);
            // A load error does not count as a failed attempt.
            return SuperAdminVerifyResult.Fail("Authentication backend is unavailable.");
        }

        // An unknown or inactive user counts as a failure and gets the same message as a wrong
        // password.
        if (user is null || !user.IsActive)
        {
            RegisterFailure(userName);
            return SuperAdminVerifyResult.Fail("Invalid credentials.");
        }

        if (!AuthenticationService.VerifyPassword(password, user.PasswordHash, user.PasswordSalt))
        {
            RegisterFailure(userName);
            return SuperAdminVerifyResult.Fail("Invalid credentials.");
        }

        // Role check — must carry the seeded role_id=1 globally or in at least one of their schools.
        bool isSuperAdmin;
        try
        {
            // School id 0 is asked for first, as the global scope. An exception here is treated as
            // having no role rather than as an error.
            var globalRoles = await _roleRepo.GetUserRolesForSchoolAsync(user.Id, 0);
            isSuperAdmin = globalRoles.Any(r => r.Id == SuperAdminRoleId);
        }
        catch
        {
            isSuperAdmin = false;
        }

        if (!isSuperAdmin)
        {
            var sessions = await _userRepo.GetUserSchoolsAsync(user.Id);
            // A user with no school links is accepted when the name is admin in any letter case.
            // Otherwise each linked school is checked, and the loop stops at the first one that
            // carries the role.
            if (!sessions.Any() && string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase))
            {
                isSuperAdmin = true;
            }
            else
            {
                foreach (var s in sessions)
                {
                    var roles = await _roleRepo.GetUserRolesForSchoolAsync(user.Id, s.SchoolId);
                    if (roles.Any(r => r.Id == SuperAdminRoleId))
                    {
                        isSuperAdmin = true;
                        break;
                    }
                }
            }
        }

        if (!isSuperAdmin)
        {
            // A correct password without the role still counts toward the lockout.
            RegisterFailure(userName);
            _logger?.LogWarning("User '{User}' attempted super-admin verification but lacks the role.", userName);
            return SuperAdminVerifyResult.Fail("This account does not have Super Administrator privileges.");
        }

        // Success removes the entry entirely, so the count starts again from one on the next
        // failure.
        _attempts.TryRemove(userName, out _);
        _logger?.LogInformation("Super-admin verification successful for {User}.", userName);
        return SuperAdminVerifyResult.Ok(user);
    }

    /// <summary>
    /// Mutable per-name counter; Bump changes it in place and returns the same instance.
    /// </summary>
    private sealed class AttemptState
    {
        public int Count { get; private set; }
        public DateTime FirstAttemptUtc { get; private set; }
        public DateTime LockoutUntilUtc { get; private set; }

        public AttemptState(int count, DateTime ts)
        {
            Count = count;
            FirstAttemptUtc = ts;
        }

        public AttemptState Bump()
        {
            Count++;
            // Count is never reset when a lockout ends, so from the fifth failure on, each further
            // failure sets a fresh five-minute window. Failures one to four leave LockoutUntilUtc
            // at its default.
            if (Count >= MaxAttempts)
            {
                LockoutUntilUtc = DateTime.UtcNow.Add(LockoutWindow);
            }
            return this;
        }

        public bool IsLockedOut(out TimeSpan remaining)
        {
            // The default LockoutUntilUtc is DateTime.MinValue, so a name under the limit never
            // reads as locked. remaining is the time left; for example, asked two minutes into a
            // five-minute lockout, it gives three minutes.
            if (LockoutUntilUtc > DateTime.UtcNow)
            {
                remaining = LockoutUntilUtc - DateTime.UtcNow;
                return true;
            }
            remaining = TimeSpan.Zero;
            return false;
        }
    }

    private void RegisterFailure(string userName)
    {
        // The first failure creates a state with count 1, and later failures bump the existing
        // one.
        var attempt = _attempts.AddOrUpdate(
            userName,
            _ => new AttemptState(1, DateTime.UtcNow),
            (_, s) => s.Bump());

        _logger?.LogWarning("Super-admin verification failed for {User} (attempt {N}).",
            userName, attempt.Count);
    }
}
