/*
 * Stores failed sign-in attempts and reads them back for review through IDataAccess on the
 * "Default" connection. RecordAsync stamps a missing time, cuts each text field to a fixed length
 * and swallows any write error, so a sign-in path that calls it never fails because of it.
 * GetRecentAsync lists individual attempts, newest first. GetTopTargetsAsync groups attempts by
 * account name to show the names tried most often since a given time.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Repositories.Platform
{
    public class SignInFailureRepository : ISignInFailureRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly ILogger<SignInFailureRepository>? _logger;
        private const string ConnName = "Default";

        /// <summary>
        /// The logger is optional; without one, failed writes in RecordAsync are dropped with no
        /// trace.
        /// </summary>
        public SignInFailureRepository(IDataAccess dataAccess, ILogger<SignInFailureRepository>? logger = null)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _logger = logger;
        }

        /// <summary>
        /// Recording is best-effort by design: a failed-login event that can't be recorded
        /// is not worth turning a sign-in into a 500 for the person typing the password.
        /// A write that fails is still logged as a warning rather than vanishing silently.
        /// </summary>
        public async Task RecordAsync(SignInFailure failure)
        {
            // Checked before the try block, so a null argument still throws to the caller and is
            // not absorbed as a failed write.
            ArgumentNullException.ThrowIfNull(failure);

            // Changes the caller's object: an unset time is replaced with the current UTC time
            // before saving.
            if (failure.CreatedAt == default)
                failure.CreatedAt = DateTime.UtcNow;

            try
            {
                // Text is cut to fixed lengths before binding, so a 250-character user agent is
                // stored as its first 200 characters, and a long user name keeps its first 100.
                await _dataAccess.SaveDataAsync(@"
            INSERT INTO signinfailures
                (UserName, UserId, SchoolId, Reason, IpAddress, UserAgent, Source, CreatedAt)
            VALUES
                (@UserName, @UserId, @SchoolId, @Reason, @IpAddress, @UserAgent, @Source, @CreatedAt);",
                    new
                    {
                        UserName = Truncate(failure.UserName, 100),
                        failure.UserId,
                        failure.SchoolId,
                        Reason = Truncate(failure.Reason, 100),
                        IpAddress = Truncate(failure.IpAddress, 50),
                        UserAgent = Truncate(failure.UserAgent, 200),
                        Source = Truncate(failure.Source, 20),
                        failure.CreatedAt
                    }, ConnName);
            }
            catch (Exception ex)
            {
                // Any exception, including a lost connection, ends here; the caller never learns
                // that the write failed.
                _logger?.LogWarning(ex, "Could not record a failed sign-in for {UserName}.", failure.UserName);
            }
        }

        /// <param name="userName">When set, only failures against this exact user name.</param>
        public async Task<IReadOnlyList<SignInFailure>> GetRecentAsync(string? userName, DateTime? since, int limit = 200)
        {
            // The user-name filter is an exact, not a pattern, match; a null name or null since
            // turns that filter off. Results are newest first, with Id breaking ties.
            const string sql = @"
            SELECT Id, UserName, UserId, SchoolId, Reason, IpAddress, UserAgent, Source, CreatedAt
            FROM signinfailures
            WHERE (@UserName IS NULL OR UserName = @UserName)
              AND (@Since    IS NULL OR CreatedAt >= @Since)
            ORDER BY CreatedAt DESC, Id DESC
            LIMIT @Limit;";

            return await _dataAccess.LoadDataAsync<SignInFailure, object>(
                sql, new { UserName = userName, Since = since, Limit = limit }, ConnName);
        }

        /// <summary>
        /// Failures per account name since a point in time, most-targeted first.
        /// </summary>
        public async Task<IReadOnlyList<SignInFailureSummary>> GetTopTargetsAsync(DateTime since, int limit = 20)
        {
            // Each distinct name is one row, including names that belong to no account.
            // MAX(UserId) picks one id where attempts under that name carry several, and it stays
            // null when none do. COUNT(DISTINCT IpAddress) skips null addresses. Rows are sorted
            // by failure count, with the most recent attempt breaking ties.
            const string sql = @"
            SELECT  UserName,
                    MAX(UserId)               AS UserId,
                    COUNT(*)                  AS Failures,
                    COUNT(DISTINCT IpAddress) AS DistinctIps,
                    MAX(CreatedAt)            AS LastAttempt
            FROM signinfailures
            WHERE CreatedAt >= @Since
            GROUP BY UserName
            ORDER BY Failures DESC, LastAttempt DESC
            LIMIT @Limit;";

            return await _dataAccess.LoadDataAsync<SignInFailureSummary, object>(
                sql, new { Since = since, Limit = limit }, ConnName);
        }

        /// <summary>
        /// Null and short values pass through unchanged; longer ones keep their first max
        /// characters.
        /// </summary>
        private static string? Truncate(string? value, int max)
            => value is null || value.Length <= max ? value : value[..max];
    }
}
