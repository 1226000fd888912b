using System.Threading.Tasks;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>
/// Platform-admin sign-in and password change — the usual
/// admin-session seam, over the server's own <c>PlatformAdmins</c> account rather than any school's.
/// Sessions are pure cache state, so this service has no "sign out" and nothing to persist: a
/// successful <see cref="SignInAsync"/> or <see cref="ChangePasswordAsync"/> simply means the platform
/// admin's panel may open or stay open.
/// </summary>
public interface IPlatformAdminAuthenticationService
{
    /// <summary>Verifies a platform-admin's user-name and password against the server. Returns a failure
    /// result with a localized message on bad input, a wrong credential, or an unreachable server
    /// (<see cref="PlatformAuthMessages.StoreUnavailable"/> rather than a raw exception message).</summary>
    Task<PlatformSignInResult> SignInAsync(string userName, string password);

    /// <summary>Changes a platform-admin's own password (<c>POST /api/v1/platform/auth/change-password</c>).
    /// <see cref="PlatformSignInResult.Success"/> with no message means accepted. A wrong current password
    /// (<see cref="PlatformSignInResult.Error"/>) and an unreachable server
    /// (<see cref="PlatformSignInResult.StoreUnavailable"/>) stay apart, as they do at sign-in, so the
    /// caller can tell a typo from a connectivity problem.</summary>
    Task<PlatformSignInResult> ChangePasswordAsync(long adminId, string currentPassword, string newPassword);

    /// <summary>Adds another <c>PlatformAdmins</c> row (<c>POST /api/v1/platform/admins</c>) — the UI of
    /// this slice creates them one at a time, though the endpoint accepts a batch. Letters, digits, dot,
    /// underscore and hyphen only; the first admin of a fresh deployment is the one bootstrap command, not
    /// this.</summary>
    Task<PlatformSignInResult> CreateAsync(string userName, string fullName, string? email, string password);
}
