/*
 * Carries the outcome of a platform administrator sign-in, password change or creation. It holds
 * the admin on success, or a message key with arguments and an English fallback on failure. Three
 * factory methods build the success, generic failure and lockout shapes.
 */
using ZalsaRen.Library.Models.Platform;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>What a sign-in attempt produced. Every failure carries a message key too.</summary>
public sealed class PlatformSignInResult
{
    public bool             Success     { get; init; }
    public PlatformAdmin?   Admin       { get; init; }

    /// <summary>UI message key when <see cref="Success"/> is false. Render via MessageService.Format.</summary>
    public string          MessageKey { get; init; } = string.Empty;
    /// <summary>
    /// Never null, so callers can pass it straight to a formatter.
    /// </summary>
    public object[]        MessageArgs { get; init; } = Array.Empty<object>();

    public string          Message     { get; init; } = string.Empty;

    /// <summary>Set when a sign-in was refused only because the account is still counting down.</summary>
    public TimeSpan?       LockedOutFor { get; init; }

    public static PlatformSignInResult Ok(PlatformAdmin admin) => new()
    {
        Success = true,
        Admin   = admin
    };

    /// <summary>
    /// With no arguments it produces the generic invalid-credentials failure, which is also used
    /// for unknown or inactive accounts.
    /// </summary>
    public static PlatformSignInResult Fail(string messageKey = "Admin.Auth.InvalidCredentials",
                                            string english = "Invalid credentials.",
                                            params object[] args) => new()
    {
        MessageKey  = messageKey,
        Message     = english,
        MessageArgs = args
    };

    public static PlatformSignInResult LockedOut(TimeSpan remaining)
    {
        // This takes only the Minutes component plus one. For example, 4 min 10 s shows 5, and 20
        // s shows 1.
        int minutes = remaining.Minutes + 1;
        return new PlatformSignInResult
        {
            MessageKey    = "Admin.Auth.LockedOut",
            MessageArgs   = new object[] { minutes },
            Message       = $"Too many failed attempts. Try again in {minutes} minute(s).",
            LockedOutFor  = remaining
        };
    }
}
