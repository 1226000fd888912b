/*
 * Signs platform administrators in, changes their passwords and creates new ones, returning a
 * PlatformSignInResult instead of throwing for expected failures. Failed sign-ins are counted per
 * user name, ignoring case, in a static dictionary of AttemptState. Names that are locked out are
 * refused before the account store is read. A successful sign-in removes the entry. Passwords are
 * checked and produced through PasswordHasher with a stored hash and salt, and every new password
 * must be at least twelve characters.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Models.Platform;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Platform;

public sealed class PlatformAdminAuthenticationService : IPlatformAdminAuthenticationService
{
    private const int           MinPasswordLength = 12;
    private static readonly TimeSpan LockoutWindow = TimeSpan.FromMinutes(5);
    private const int           MaxAttempts       = 5;

    // Shared across instances on purpose — an instance field would be a fresh one for every new
    // service and the lockout would never accumulate anything to trip over. The dictionary is
    // concurrent because two sign-ins can be running together.
    private static readonly ConcurrentDictionary<string, AttemptState> _attempts = new(StringComparer.OrdinalIgnoreCase);

    private readonly IPlatformAdminRepository _repo;
    private readonly ILogger<PlatformAdminAuthenticationService>? _logger;

    public PlatformAdminAuthenticationService(IPlatformAdminRepository repo,
                                              ILogger<PlatformAdminAuthenticationService>? logger = null)
    {
        _repo   = repo ?? throw new ArgumentNullException(nameof(repo));
        _logger = logger;
    }

    public async Task<PlatformSignInResult> SignInAsync(string userName, string password)
    {
        // Blank input is rejected before any counting, so it never moves a name toward lockout.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            return PlatformSignInResult.Fail();

        // Only names with an entry can be locked. A refused attempt returns here without bumping
        // the count, so it does not extend the lockout.
        if (_attempts.TryGetValue(userName, out var state) && state.IsLockedOut(out var remaining))
        {
            _logger?.LogWarning("Platform sign-in locked out for {User}.", userName);
            return PlatformSignInResult.LockedOut(remaining);
        }

        PlatformAdmin? admin;
        try
        {
            admin = await _repo.GetByUserNameAsync(userName);
        }
        catch (Exception ex)
        {
            // A store failure is not counted as a bad password.
            _logger?.LogError(ex, "Platform sign-in could not read the account store.");
            return PlatformSignInResult.Fail("Admin.Auth.StoreUnavailable", "The account store is unavailable. Try again shortly.");
        }

        // An unknown name, an inactive account and a wrong password all get the same message and
        // all count as failures. This means entries are created even for names that do not exist.
        if (admin is null || !admin.IsActive || !PasswordHasher.Verify(password, admin.PasswordHash, admin.PasswordSalt))
        {
            RegisterFailure(userName);
            return PlatformSignInResult.Fail();
        }

        // Success wipes the counter completely. Until then, a name that has already been locked
        // once stays at five or more, so every further failure after the window expires locks it
        // again straight away.
        _attempts.TryRemove(userName, out _);
        await _repo.RecordSignInAsync(admin.Id);

        _logger?.LogInformation("Platform sign-in succeeded for {User} (id {Id}).", admin.UserName, admin.Id);
        return PlatformSignInResult.Ok(admin);
    }

    public async Task<PlatformSignInResult> ChangePasswordAsync(long adminId, string currentPassword, string newPassword)
    {
        var admin = await _repo.GetByIdAsync(adminId);
        if (admin is null || !admin.IsActive)
            return PlatformSignInResult.Fail();

        // The current password is checked before the new one is validated, so a wrong current
        // password is reported first.
        if (!PasswordHasher.Verify(currentPassword, admin.PasswordHash, admin.PasswordSalt))
            return PlatformSignInResult.Fail("Admin.Auth.CurrentPasswordWrong", "The current password is not correct.");

        var invalid = ValidatePassword(newPassword);
        if (invalid is not null) return invalid;

        // Verifying the new password against the stored hash and salt rejects reusing the current
        // password.
        if (PasswordHasher.Verify(newPassword, admin.PasswordHash, admin.PasswordSalt))
            return PlatformSignInResult.Fail("Admin.Auth.NewPasswordMustDiffer", "The new password must differ from the current one.");

        var (hash, salt) = PasswordHasher.Hash(newPassword);
        await _repo.UpdatePasswordAsync(adminId, hash, salt, mustChange: false);

        // Only the returned copy is updated here. The stored flag was already cleared by
        // UpdatePasswordAsync.
        admin.MustChangePassword = false;
        return PlatformSignInResult.Ok(admin);
    }

    public async Task<PlatformSignInResult> CreateAsync(string userName, string fullName, string? email, string password)
    {
        userName = (userName ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(userName))
            return PlatformSignInResult.Fail("Admin.Auth.UserNameRequired", "A username is required.");

        if (string.IsNullOrWhiteSpace(fullName))
            return PlatformSignInResult.Fail("Admin.Auth.FullNameRequired", "A full name is required.");

        var invalid = ValidatePassword(password);
        if (invalid is not null) return invalid;

        // Names are compared as the repository compares them, after trimming. The username is
        // passed as the message argument.
        if (await _repo.GetByUserNameAsync(userName) is not null)
            return PlatformSignInResult.Fail("Admin.Auth.AlreadyExists", $"A platform administrator named {userName} already exists.", userName);

        var (hash, salt) = PasswordHasher.Hash(password);

        var admin = new PlatformAdmin
        {
            UserName           = userName,
            FullName           = fullName.Trim(),
            Email              = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            PasswordHash       = hash,
            PasswordSalt       = salt,
            IsActive           = true,
            MustChangePassword = true,
            CreatedAt          = DateTime.UtcNow
        };

        admin.Id = await _repo.InsertAsync(admin);

        _logger?.LogInformation("Platform administrator {User} created (id {Id}).", admin.UserName, admin.Id);
        return PlatformSignInResult.Ok(admin);
    }

    private static PlatformSignInResult? ValidatePassword(string? password)
    {
        if (!string.IsNullOrWhiteSpace(password) && password.Length >= MinPasswordLength)
            return null;

        // A null or whitespace-only password fails this check even if it has twelve or more
        // characters.
        return PlatformSignInResult.Fail("Admin.Auth.PasswordTooShort", $"The password must be at least {MinPasswordLength} characters.", MinPasswordLength);
    }

    private void RegisterFailure(string userName)
    {
        // The first failure creates a state with Count 1. Later failures call Bump on the shared
        // instance.
        var state = _attempts.AddOrUpdate(userName,
            _ => new AttemptState(),
            (_, s) => s.Bump());

        _logger?.LogWarning("Platform sign-in failed for {User} (attempt {N}).", userName, state.Count);
    }

    private sealed class AttemptState
    {
        /// <summary>
        /// This starts at 1 because a state is only ever created by a failure.
        /// </summary>
        public int      Count          { get; private set; } = 1;
        private DateTime LockoutUntilUtc { get; set; }

        public AttemptState Bump()
        {
            Count++;
            // Trace: failures one to four only count. The fifth sets Count to 5 and locks for five
            // minutes from that moment.
            if (Count >= MaxAttempts)
                LockoutUntilUtc = DateTime.UtcNow.Add(LockoutWindow);
            return this;
        }

        public bool IsLockedOut(out TimeSpan remaining)
        {
            if (LockoutUntilUtc > DateTime.UtcNow)
            {
                remaining = LockoutUntilUtc - DateTime.UtcNow;
                return true;
            }

            remaining = TimeSpan.Zero;
            return false;
        }
    }
}
