namespace ZalsaRen.Library.Infrastructure.Licensing;

/// <summary>
/// Wire-format constants for the offline licensing system. Numbers are internal
/// to the binary format — change at your own risk; everything that signs or
/// decrypts license data must use the same values.
/// </summary>
public static class LicenseConstants
{
    /// <summary>File extension used for the sealed license file.</summary>
    public const string LicenseFileExtension = ".smlic";

    /// <summary>File extension used for the request file exported by the admin.</summary>
    public const string RequestFileExtension = ".smreq";

    /// <summary>Prefix that identifies a ZalsaRen activation key.</summary>
    public const string KeyPrefix = "SM1";

    /// <summary>PBKDF2 iterations for key derivation (SHA512).</summary>
    public const int Pbkdf2Iterations = 100_000;

    /// <summary>AES-256 key size in bytes.</summary>
    public const int AesKeyBytes = 32;

    /// <summary>AES-GCM nonce size in bytes (96 bits).</summary>
    public const int GcmNonceBytes = 12;

    /// <summary>AES-GCM authentication tag size in bytes (128 bits).</summary>
    public const int GcmTagBytes = 16;

    /// <summary>Salt size used for PBKDF2 derivation.</summary>
    public const int SaltBytes = 16;

    /// <summary>
    /// Master Key-Encryption-Key seed. This is a fixed application secret
    /// shared by every install. Changing this string invalidates every
    /// previously issued license — only do so on a major version bump.
    /// </summary>
    public const string MasterKekSecret = "<MASTER_KEK_SECRET>";

    /// <summary>Version of the encrypted envelope format.</summary>
    public const int CurrentEnvelopeVersion = 2;

    /// <summary>Lowest envelope version this build is willing to decrypt.</summary>
    public const int MinSupportedEnvelopeVersion = 2;

    /// <summary>
    /// Maximum tolerated difference between consecutive last-seen timestamps
    /// recorded with the user's clock. Backwards movements larger than this
    /// are flagged as clock tampering.
    /// </summary>
    public static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromHours(1);

    /// <summary>
    /// Period after license expiry during which the application remains
    /// usable in read-only mode. After this the app refuses to start.
    /// </summary>
    public static readonly TimeSpan DefaultExpiryGrace = TimeSpan.FromDays(30);
}
