/*
 * Stores each school's secret signing keys and hands out the current one, creating a key the first
 * time a school asks. GetOrMintCurrentAsync reads the current key without locking, then takes a
 * process-wide gate and reads again before MintAsync inserts a new key. Lookups for verification
 * match on school and the short KeyId and include retired keys, while RetireAsync stamps RetiredAt
 * on a live key. Each insert or retirement is saved first and then passed to the sync tracker with
 * the key as its payload.
 */
using System.Security.Cryptography;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Verification;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Data access for the school signing keys.
/// </summary>
/// <remarks>
/// Mint secrets come from <see cref="RandomNumberGenerator"/>.
/// </remarks>
public class SigningKeyRepository : ISigningKeyRepository
{
    private const string ConnName = "Default";
    private const string Table = "schoolsigningkeys";
    private const string Columns = "Id, SchoolId, KeyId, Secret, CreatedAt, RetiredAt";

    /// <summary>Secret length in raw bytes (hex-encoded to 64 characters).</summary>
    private const int SecretBytes = 32;

    /// <summary>
    /// Serialises the lazy <em>mint</em> across the process: the first read
    /// runs outside it, and the re-check inside closes the race between
    /// concurrent first-mints.
    /// </summary>
    private static readonly SemaphoreSlim MintGate = new(1, 1);

    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;

    /// <summary>
    /// Initializes a new instance of the <see cref="SigningKeyRepository"/> class.
    /// </summary>
    public SigningKeyRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new System.ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new System.ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new System.ArgumentNullException(nameof(syncTracker));
    }

    /// <inheritdoc />
    public async Task<SchoolSigningKey> GetOrMintCurrentAsync(long schoolId)
    {
        // First read runs outside the gate.
        var key = await CurrentAsync(schoolId);
        if (key != null)
        {
            return key;
        }

        // The gate is static, so a single mint runs at a time across every school and every
        // repository instance in this process.
        await MintGate.WaitAsync();
        try
        {
            // Re-read inside the gate: a concurrent first-mint may have won.
            key = await CurrentAsync(schoolId);
            if (key != null)
            {
                return key;
            }

            return await MintAsync(schoolId);
        }
        finally
        {
            // Releasing in finally means a failed insert or id allocation does not leave the gate
            // held, which would block every later mint.
            MintGate.Release();
        }
    }

    /// <summary>
    /// The non-retired key with the greatest <c>CreatedAt</c>, <c>Id</c> descending
    /// as the tie-break.
    /// </summary>
    private async Task<SchoolSigningKey?> CurrentAsync(long schoolId)
    {
        // If several unretired keys exist, the ordering picks exactly one: the newest, and on
        // equal CreatedAt the larger Id.
        const string sql = @"SELECT Id, SchoolId, KeyId, Secret, CreatedAt, RetiredAt FROM schoolsigningkeys WHERE SchoolId = @SchoolId AND RetiredAt IS NULL ORDER BY CreatedAt DESC, Id DESC LIMIT 1;";
        var keys = await _dataAccess.LoadDataAsync<SchoolSigningKey, dynamic>(sql, new { SchoolId = schoolId }, "Default", false);
        return keys.FirstOrDefault();
    }

    /// <summary>Allocates, inserts, and tracks a new current key.</summary>
    private async Task<SchoolSigningKey> MintAsync(long schoolId)
    {
        // The secret is 32 random bytes written as 64 hex characters, and KeyId is drawn at
        // random, so two keys of one school can share a KeyId.
        var key = new SchoolSigningKey
        {
            Id = await _idGenerator.NextIdAsync(Table, schoolId),
            SchoolId = schoolId,
            KeyId = NextKeyId(),
            Secret = System.Convert.ToHexString(RandomNumberGenerator.GetBytes(SecretBytes)),
            CreatedAt = System.DateTime.UtcNow,
            RetiredAt = null,
        };

        const string sql = @"
            INSERT INTO schoolsigningkeys (Id, SchoolId, KeyId, Secret, CreatedAt, RetiredAt)
            VALUES (@Id, @SchoolId, @KeyId, @Secret, @CreatedAt, @RetiredAt);";
        // The sync change is logged only after the insert returns, so a failed insert leaves no
        // sync row.
        await _dataAccess.SaveDataAsync(sql, key, ConnName);
        await _syncTracker.LogChangeAsync(Table, "INSERT", schoolId, key.Id, key);
        return key;
    }

    /// <summary>A mint KeyId: uniform in [1, 255], never 0.</summary>
    private static int NextKeyId()
    {
        // The upper bound of GetInt32 is exclusive, so 256 yields at most 255, and the lower bound
        // of 1 excludes 0.
        return RandomNumberGenerator.GetInt32(1, 256);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SchoolSigningKey>> GetForVerificationAsync(long schoolId, int keyId)
    {
        // Ids outside 1 to 255 are never minted, so a value such as 0 or 300 returns an empty list
        // without a query.
        if (keyId < 1 || keyId > 255)
        {
            return Array.Empty<SchoolSigningKey>();
        }

        // Retired keys stay resolvable: old records keep verifying.
        const string sql = @"SELECT Id, SchoolId, KeyId, Secret, CreatedAt, RetiredAt FROM schoolsigningkeys WHERE SchoolId = @SchoolId AND KeyId = @KeyId;";
        // Because KeyIds can repeat, this returns every matching key, both live and retired,
        // rather than a single row.
        return await _dataAccess.LoadDataAsync<SchoolSigningKey, dynamic>(sql, new { SchoolId = schoolId, KeyId = keyId }, ConnName, false);
    }

    /// <inheritdoc />
    public async Task RetireAsync(long schoolId, long id)
    {
        const string selectSql = @"SELECT Id, SchoolId, KeyId, Secret, CreatedAt, RetiredAt FROM schoolsigningkeys WHERE SchoolId = @SchoolId AND Id = @Id LIMIT 1;";
        var rows = await _dataAccess.LoadDataAsync<SchoolSigningKey, dynamic>(selectSql, new { SchoolId = schoolId, Id = id }, ConnName, false);
        var key = rows.FirstOrDefault();

        // Already retired or unknown: no-op (no sync row for an idempotent no-op).
        if (key == null || key.RetiredAt != null)
        {
            return;
        }

        // The loaded key is changed in memory and then passed as the parameter object, so the same
        // instance also serves as the sync payload.
        key.RetiredAt = System.DateTime.UtcNow;
        // Filtering only by Id is enough here because the select above already confirmed that this
        // Id belongs to schoolId.
        const string sql = @"UPDATE schoolsigningkeys SET RetiredAt = @RetiredAt WHERE Id = @Id;";
        await _dataAccess.SaveDataAsync(sql, key, ConnName);
        await _syncTracker.LogChangeAsync(Table, "UPDATE", schoolId, key.Id, key);
    }
}
