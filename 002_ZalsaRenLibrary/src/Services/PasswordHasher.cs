/*
 * Derives and checks password hashes with PBKDF2-SHA256. Hash makes a fresh random salt for each
 * password, and Verify recomputes the hash with the stored salt. Both must use the same iteration
 * count and output length.
 */
using System.Security.Cryptography;

namespace ZalsaRen.Library.Services;

/// <summary>
/// PBKDF2 password hashing using <see cref="HashAlgorithmName.SHA256"/>.
/// Existing <c>users.PHash</c> / <c>users.Salt</c> rows retain identical bytes.
/// </summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    /// <summary>
    /// Changing Iterations or HashSize makes Verify compute different bytes for every stored hash,
    /// so existing passwords would stop matching.
    /// </summary>
    private const int Iterations = 100000;
    private static readonly HashAlgorithmName Algorithm = HashAlgorithmName.SHA256;

    /// <summary>Hash a new plain-text password. Returns (hash, salt) base-64 strings.</summary>
    public static (string Hash, string Salt) Hash(string password)
    {
        var saltBytes = RandomNumberGenerator.GetBytes(SaltSize);
        var hash      = Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, Iterations, Algorithm, HashSize);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(saltBytes));
    }

    /// <summary>Verify a plain-text password against stored hash + salt (legacy plain-text branch preserved).</summary>
    public static bool Verify(string password, string storedHash, string storedSalt)
    {
        if (string.IsNullOrWhiteSpace(storedHash)) return false;

        // With no salt, the stored value is compared as plain text by ordinal string equality.
        if (string.IsNullOrWhiteSpace(storedSalt))
            return storedHash == password;

        try
        {
            var saltBytes = Convert.FromBase64String(storedSalt);
            var computed  = Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, Iterations, Algorithm, HashSize);
            var stored    = Convert.FromBase64String(storedHash);
            // FixedTimeEquals also returns false when the lengths differ. Malformed base-64 in
            // either stored field throws and lands in the catch, which returns false.
            return CryptographicOperations.FixedTimeEquals(computed, stored);
        }
        catch { return false; }
    }
}
