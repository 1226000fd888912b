/*
 * Holds localization keys, not text: each value is a key under the Admin.Auth prefix, and the UI
 * resolves it to its own wording.
 */
namespace ZalsaRen.Library.Services.Platform;

/// <summary>Message keys for what platform-admin sign-in, password change and account creation report.</summary>
public static class PlatformAuthMessages
{
    public const string InvalidCredentials = "Admin.Auth.InvalidCredentials";
    public const string LockedOut = "Admin.Auth.LockedOut";
    /// <summary>
    /// Kept apart from InvalidCredentials so that an unreachable server is never reported to the
    /// user as a wrong password.
    /// </summary>
    public const string StoreUnavailable = "Admin.Auth.StoreUnavailable";
    public const string CurrentPasswordWrong = "Admin.Auth.CurrentPasswordWrong";
    public const string NewPasswordMustDiffer = "Admin.Auth.NewPasswordMustDiffer";
    public const string PasswordTooShort = "Admin.Auth.PasswordTooShort";
    public const string UserNameRequired = "Admin.Auth.UserNameRequired";
    public const string FullNameRequired = "Admin.Auth.FullNameRequired";
    public const string AlreadyExists = "Admin.Auth.AlreadyExists";
}
