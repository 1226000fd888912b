using ZalsaRen.Library.Services.Verification;

namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Per-school report signing keys.
/// </summary>
public interface ISigningKeyRepository
{
    /// <summary>
    /// Return the school's current (not retired) active key, minting
    /// one if none exists.
    /// </summary>
    Task<SchoolSigningKey> GetOrMintCurrentAsync(long schoolId);

    /// <summary>
    /// Keys eligible to verify a signature carrying <paramref name="keyId"/>:
    /// the current active key and any retired keys still accepted for
    /// verification, so a rotated key still verifies legitimate legacy scans.
    /// </summary>
    Task<IReadOnlyList<SchoolSigningKey>> GetForVerificationAsync(long schoolId, int keyId);

    /// <summary>Retire a key: stops it being used for new signatures
    /// while still allowing verification of already-issued ones.</summary>
    Task RetireAsync(long schoolId, long id);
}
