/*
 * Provides the two cryptographic services ActivationKeyService combines: AES-256-GCM encryption of
 * the payload and RSA-PSS-SHA256 signing of the envelope. Encrypt draws a random salt and nonce,
 * derives the AES key from the internal master-key constant and that salt with PBKDF2, and returns
 * ciphertext, nonce, tag and salt for the caller to store. Decrypt needs all four back to rebuild
 * the key and check the tag. The RSA service comes from an XML key through one of two factories,
 * and only the private-key factory allows signing. The master-key constant also keys the heartbeat
 * HMAC in SystemTimeValidationService.
 */
using System.Security.Cryptography;

namespace ZalsaRen.Library.Services.Licensing;

/// <summary>
/// AES-256-GCM with a key derived per salt by PBKDF2-SHA256 (100k iterations).
///
/// IMPORTANT: <see cref="PlaceholderMasterKey"/> below is a *placeholder*. Replace
/// it before shipping, typically with a key generated per installation and kept in
/// the OS keychain, or one shipped via a separate secure channel. Hardcoded keys
/// have been bypassed countless times in real-world desktop apps; this placeholder
/// is intentionally non-randomized so the build is reproducible.
/// </summary>
public sealed class AesGcmEncryptionService : IEncryptionService
{
    /// <summary>
    /// PLACEHOLDER master key. Change before shipping. PBKDF2 below turns it into
    /// a key of the required length; the heartbeat HMAC in
    /// <see cref="SystemTimeValidationService"/> uses it too.
    /// </summary>
    internal const string PlaceholderMasterKey = "ZalsaRen::OfflineLicensing::v1::change-me-before-shipping";

    /// <summary>
    /// Sizes are in bytes: a 16-byte salt, a 12-byte GCM nonce, a 16-byte tag and a 32-byte key,
    /// the last being what makes this AES-256.
    /// </summary>
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Iterations = 100_000;
    private const int KeySize = 32;

    /// <inheritdoc />

	public (byte[] Ciphertext, byte[] Iv, byte[] Tag, byte[] Salt) Encrypt(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // A new salt per call means a new derived key each time, and a new nonce keeps a key and
        // nonce pair from repeating.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var iv   = RandomNumberGenerator.GetBytes(NonceSize);
        var key  = DeriveKey(salt);

        // GCM output is exactly as long as the plaintext, with the 16-byte tag returned
        // separately.
        var ciphertext = new byte[plaintext.Length];
        var tag        = new byte[TagSize];

        using var gcm = new AesGcm(key, TagSize);
        // No associated data is bound, so the envelope fields outside Data rely on the RSA
        // signature rather than on this tag.
        gcm.Encrypt(iv, plaintext, ciphertext, tag, associatedData: null);

        return (ciphertext, iv, tag, salt);
    }

    /// <inheritdoc />
    public byte[] Decrypt(byte[] ciphertext, byte[] iv, byte[] tag, byte[] salt)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        ArgumentNullException.ThrowIfNull(iv);
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(salt);

        // Needs the exact salt stored with the ciphertext; any other salt derives a different key
        // and the tag check below throws.
        var key = DeriveKey(salt);
        var plaintext = new byte[ciphertext.Length];

        using var gcm = new AesGcm(key, TagSize);
        // AES-GCM throws CryptographicException when the tag doesn't match,
        // so this doubles as tamper detection.
        gcm.Decrypt(iv, ciphertext, tag, plaintext, associatedData: null);

        return plaintext;
    }

    /// <summary>
    /// Runs 100,000 PBKDF2-SHA256 rounds on every call, so each Encrypt and Decrypt pays that cost
    /// once.
    /// </summary>
    private static byte[] DeriveKey(byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password: System.Text.Encoding.UTF8.GetBytes(PlaceholderMasterKey), salt: salt, iterations: Iterations, hashAlgorithm: HashAlgorithmName.SHA256, outputLength: KeySize);
}
/// <summary>
/// RSA-PSS-SHA256 signature service. Keys are accepted as XML strings for ease of
/// CLI tooling; a service loaded from a public key only can verify but not sign.
/// The library layer keeps them as <see cref="RSA"/>.
/// </summary>
public sealed class RsaDigitalSignatureService : IDigitalSignatureService, IDisposable
{
    private readonly RSA _rsa;
    private readonly bool _hasPrivateKey;
    /// <summary>
    /// Filled lazily on the first read of PublicKeyFingerprint and reused afterwards.
    /// </summary>
    private string _fingerprint;

    public static RsaDigitalSignatureService FromPublicKeyXml(string publicKeyXml)
    {
        var rsa = RSA.Create();
        rsa.FromXmlString(publicKeyXml);
        // A service from this factory can only verify; Sign throws InvalidOperationException for
        // it.
        return new RsaDigitalSignatureService(rsa, false);
    }

    public static RsaDigitalSignatureService FromPrivateKeyXml(string privateKeyXml)
    {
        var rsa = RSA.Create();
        rsa.FromXmlString(privateKeyXml);
        return new RsaDigitalSignatureService(rsa, true);
    }

    private RsaDigitalSignatureService(RSA rsa, bool hasPrivateKey)
    {
        _rsa = rsa;
        _hasPrivateKey = hasPrivateKey;
    }

    /// <inheritdoc />
    public string PublicKeyFingerprint
    {
        get
        {
            if (_fingerprint is not null) return _fingerprint;
            // SHA-256 of the DER SubjectPublicKeyInfo as 64 lowercase hex characters; both
            // factories give the same value for one key pair, which lets a verifying service match
            // the KeyId a signing service wrote.
            var hash = SHA256.HashData(_rsa.ExportSubjectPublicKeyInfo());
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return _fingerprint = sb.ToString();
        }
    }

    /// <inheritdoc />
    public byte[] Sign(byte[] data)
    {
        if (!_hasPrivateKey)
            throw new InvalidOperationException("This signature service was loaded with a public key only; signing is not permitted.");
        return _rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    /// <inheritdoc />
    public bool Verify(byte[] data, byte[] signature)
    {
        // A CryptographicException while verifying is reported as false, so callers only branch on
        // the result.
        try { return _rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Releases the RSA key, after which the service cannot sign or verify.
    /// </summary>
    public void Dispose() => _rsa.Dispose();
}
