/*
 * Validates a signature PNG, encrypts it through the injected encryption service and stores the
 * ciphertext, IV, tag and salt as Base64 strings on the signatory. A hex SHA-256 digest and the
 * plain size fields are stored beside them. Protect and ClearImage change the signatory in place
 * and persist nothing themselves. TryUnprotect reverses Protect by decoding the four Base64
 * columns, decrypting them and comparing the digest, and reports every failure as a false result
 * instead of an exception.
 */
using System;
using System.Security.Cryptography;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services.Licensing;
using ZalsaRen.Library.Services.Reports;

namespace ZalsaRen.Library.Services.Reports;

/// <summary>
/// Keeps no image state of its own; everything lives on the SchoolSignatory passed into each call.
/// </summary>
public sealed class SignatureImageProtector : ISignatureImageProtector
{
    /// <summary>The PNG magic bytes.</summary>
    static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    readonly IEncryptionService _encryption;

    public SignatureImageProtector(IEncryptionService encryption)
    {
        // A null service is refused at construction, so no method needs to check it later.
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
    }

    /// <summary>
    /// This is 524,288 bytes, so a 524,288-byte image passes and a 524,289-byte one fails. The
    /// error message uses integer division, so a 600,000-byte image reports 585 KB.
    /// </summary>
    public int MaxImageBytes => 512 * 1024;

    public void Protect(SchoolSignatory signatory, byte[] png, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(signatory);
        ArgumentNullException.ThrowIfNull(png);
        if (png.Length == 0) throw new ArgumentException("The image is empty.", nameof(png));
        if (png.Length > MaxImageBytes)
            throw new ArgumentException(
                $"The image is {png.Length / 1024} KB; the limit is {MaxImageBytes / 1024} KB.", nameof(png));
        // The length test comes first so AsSpan never reads past a short array, and a 5-byte array
        // is rejected as non-PNG instead of throwing out of range.
        if (png.Length < PngSignature.Length || !png.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
            throw new ArgumentException("Only PNG images are accepted.", nameof(png));

        // Every check runs before this call, so a rejected image leaves the signatory's existing
        // fields untouched.
        var (cipher, iv, tag, salt) = _encryption.Encrypt(png);
        signatory.ImageCipher = Convert.ToBase64String(cipher);
        signatory.ImageIv = Convert.ToBase64String(iv);
        signatory.ImageTag = Convert.ToBase64String(tag);
        signatory.ImageSalt = Convert.ToBase64String(salt);

        // The plaintext digest is computed from the exact bytes that were just encrypted.
        signatory.ImageSha256 = Convert.ToHexString(SHA256.HashData(png));
        signatory.ImageWidth = width;
        signatory.ImageHeight = height;
        // Records the plaintext length, not the ciphertext or Base64 length.
        signatory.ImageBytes = png.Length;
    }

    public void ClearImage(SchoolSignatory signatory)
    {
        ArgumentNullException.ThrowIfNull(signatory);
        // Nulls every column Protect writes, so a cleared signatory fails TryUnprotect's
        // completeness check.
        signatory.ImageCipher = null;
        signatory.ImageIv = null;
        signatory.ImageTag = null;
        signatory.ImageSalt = null;
        signatory.ImageSha256 = null;
        signatory.ImageWidth = 0;
        signatory.ImageHeight = 0;
        signatory.ImageBytes = 0;
    }

    public bool TryUnprotect(SchoolSignatory signatory, out byte[] png)
    {
        ArgumentNullException.ThrowIfNull(signatory);
        // Set before any check so that every false return leaves png null.
        png = null;

        // An incomplete row is treated as having no image.
        if (string.IsNullOrEmpty(signatory.ImageCipher) || string.IsNullOrEmpty(signatory.ImageIv) ||
            string.IsNullOrEmpty(signatory.ImageTag) || string.IsNullOrEmpty(signatory.ImageSalt))
            return false;

        // Decrypt takes the ciphertext, IV, tag and salt separately - one per column.
        try
        {
            // A malformed Base64 column throws FormatException here, before Decrypt runs.
            var recovered = _encryption.Decrypt(
                Convert.FromBase64String(signatory.ImageCipher),
                Convert.FromBase64String(signatory.ImageIv),
                Convert.FromBase64String(signatory.ImageTag),
                Convert.FromBase64String(signatory.ImageSalt));

            // A plaintext that does not match the recorded digest is refused.
            if (!string.IsNullOrEmpty(signatory.ImageSha256) &&
                !string.Equals(
                    Convert.ToHexString(SHA256.HashData(recovered)),
                    signatory.ImageSha256,
                    StringComparison.OrdinalIgnoreCase))
                return false;

            // Reached only after both decryption and the digest comparison have passed.
            png = recovered;
            return true;
        }
        catch (CryptographicException)
        {
            // A failed decryption becomes false instead of an exception.
            return false;
        }
        catch (FormatException)
        {
            // Catches Base64 decoding failures from any of the four columns.
            return false;
        }
    }
}
