/*
 * Declares the platform operators' stores of user accounts across schools, failed sign-ins and
 * users' contact numbers.
 */
using ZalsaRen.Library.Models.DTOs.Platform;
using ZalsaRen.Library.Models.Platform;

namespace ZalsaRen.Library.Repositories.Platform;

/// <summary>
/// Every user call is keyed by the user id alone, with no school id; SearchAsync takes the school
/// only as an optional filter.
/// </summary>
public interface IPlatformUserRepository
{
    /// <summary>
    /// Limit defaults differ per query: 100 here, 50 for one user's activity and 200 for the
    /// activity feed.
    /// </summary>
    Task<IReadOnlyList<PlatformUserRow>> SearchAsync(string? search, long? schoolId, bool? blockedOnly, int limit = 100, bool whatsAppOnly = false);
    Task<PlatformUserRow?> GetAsync(long userId);
    Task<IReadOnlyList<PlatformActivityRow>> GetActivityAsync(long userId, int limit = 50);
    Task<IReadOnlyList<PlatformActivityRow>> GetActivityFeedAsync(long? schoolId, string? activityType, DateTime? since, int limit = 200);
    Task<IReadOnlyList<string>> GetActivityTypesAsync();
    Task<bool> SetActiveAsync(long userId, bool isActive);
    Task<IReadOnlyList<IssuedPasswordRow>> GetForPasswordResetAsync(IReadOnlyList<long> userIds);
    Task<bool> RequirePasswordChangeAsync(long userId);
    /// <summary>
    /// The revoker is passed as a string, not as a user id.
    /// </summary>
    Task<bool> RevokeSessionsAsync(long userId, string revokedBy);
    Task<DateTime?> GetSessionValidFromAsync(long userId);
}

public interface ISignInFailureRepository
{
    Task RecordAsync(SignInFailure failure);
    /// <summary>
    /// Both filters here are optional, while GetTopTargetsAsync needs a since date and defaults its
    /// limit to 20.
    /// </summary>
    Task<IReadOnlyList<SignInFailure>> GetRecentAsync(string? userName, DateTime? since, int limit = 200);
    Task<IReadOnlyList<SignInFailureSummary>> GetTopTargetsAsync(DateTime since, int limit = 20);
}

public interface IUserContactRepository
{
    Task<UserContact?> GetAsync(long userId);
    Task<string?> GetAccountTelephoneAsync(long userId);
    /// <summary>
    /// The number arrives as one string, with its WhatsApp flag as a separate argument.
    /// </summary>
    Task SaveAsync(long userId, string phoneE164, bool isWhatsApp);
    Task SkipPromptAsync(long userId);
}
