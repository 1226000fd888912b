/*
 * Holds the signed-in user's Id and writer ordinal for the current session, loaded once by
 * InitializeAsync from that user's userschools row for the school. Until InitializeAsync succeeds,
 * and again after Clear, _ordinal is −1 and both getters throw, so records cannot be created
 * without a valid ordinal.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Implementation of <see cref="IWriterContext"/> — see that interface for
/// the model and the once-only / instance-sensitive sequencing rules.
/// </summary>
public class WriterContext : IWriterContext
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";

    private long _userId;
    /// <summary>
    /// −1 marks the context as not initialised, and IsInitialized simply tests for a value of 0 or
    /// more.
    /// </summary>
    private int _ordinal = -1;

    public WriterContext(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    /// <inheritdoc cref="IWriterContext.IsInitialized"/>
    public bool IsInitialized => _ordinal >= 0;

    /// <inheritdoc cref="IWriterContext.CurrentUserId"/>
    public long CurrentUserId => IsInitialized
        ? _userId
        : throw new InvalidOperationException("WriterContext is not initialized. Sign in before creating records.");

    /// <inheritdoc cref="IWriterContext.CurrentOrdinal"/>
    public int CurrentOrdinal => IsInitialized
        ? _ordinal
        : throw new InvalidOperationException("WriterContext is not initialized. Sign in before creating records.");

    /// <inheritdoc cref="IWriterContext.InitializeAsync"/>
    public async Task InitializeAsync(long schoolId, long userId)
    {
        using var conn = await _dataAccess.OpenConnectionAsync(ConnName);
        // Reading into int? makes a missing row and a NULL WriterOrdinal both come back as null,
        // and both lead to the exception below.
        var ordinal = await conn.ExecuteScalarAsync<int?>(
            """
            SELECT WriterOrdinal FROM userschools
            WHERE SchoolId = @SchoolId AND UserId = @UserId
            LIMIT 1;
            """,
            new { SchoolId = schoolId, UserId = userId });

        if (!ordinal.HasValue)
        {
            throw new InvalidOperationException(
                "This user account has not been assigned a device slot for this school, so records cannot be created under this account. The ordinal is assigned by the account's licence — apply the licence for this user on this computer, then sign in again.");
        }

        // Validation runs before any field is assigned, so a rejected ordinal leaves the earlier
        // user and ordinal in place.
        SchoolIdPartition.ValidateOrdinal(ordinal.Value);
        _userId = userId;
        _ordinal = ordinal.Value;
    }

    /// <inheritdoc cref="IWriterContext.Clear"/>
    public void Clear()
    {
        // Resets to the same state as a new instance, so the getters throw until the next
        // successful InitializeAsync.
        _userId = 0;
        _ordinal = -1;
    }
}
