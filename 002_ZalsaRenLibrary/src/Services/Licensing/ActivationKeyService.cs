/*
 * Turns an activation payload into a signed, encrypted licence key string and back. EncodeAndSign
 * serialises the payload to JSON and encrypts it through the injected encryption service. It puts
 * the base64 pieces into a version-2 envelope, signs a '|'-joined string of the envelope fields
 * with the injected signature service, then base64-encodes the envelope JSON and formats a grouped
 * SM1 key from it. DecodeAndVerify runs the same path backwards and stops at the first failed
 * check, returning a failure status instead of throwing. Both directions rely on
 * CanonicalSignBytes and JsonOpts producing identical bytes, so issuer and checker need matching
 * encryption and the same signing key pair.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalsaRen.Library.Infrastructure.Licensing;
using ZalsaRen.Library.Models.Licensing;

namespace ZalsaRen.Library.Services.Licensing;

/// <summary>
/// Composes encryption + signature + envelope + payload into the user-facing 
/// "licence key" string, and the reverse. The string is what the user actually
/// copies/pastes between machines.
///
/// Format of the human-readable form:
///   SM1.<base64url-envelope>
///
/// The envelope is JSON, serialised and base64-encoded, and its fields hold
/// standard base64. The human-readable form switches to the URL-safe alphabet,
/// strips the '=' padding and groups the characters in blocks of eight, which
/// keeps copy/paste reliable.
/// </summary>
public sealed class ActivationKeyService : IActivationKeyService
{
    /// <summary>
    /// Both are set once in the constructor and shared by every call; the signature service's
    /// PublicKeyFingerprint doubles as the envelope KeyId that DecodeAndVerify checks.
    /// </summary>
    private readonly IEncryptionService _enc;
    private readonly IDigitalSignatureService _sig;

    public ActivationKeyService(IEncryptionService enc, IDigitalSignatureService sig)
    {
        _enc = enc ?? throw new ArgumentNullException(nameof(enc));
        _sig = sig ?? throw new ArgumentNullException(nameof(sig));
    }

    /// <inheritdoc />
    public ActivationRequest CreateRequest(ActivationPayload payload, string expectedKid)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Only builds a request object and neither signs nor encrypts anything; MachineId comes
        // from ComputeMachineId, and a null expectedKid becomes an empty string.
        return new ActivationRequest
        {
            Version = 1,
            ExpectedKid = expectedKid ?? string.Empty,
            MachineId = ComputeMachineId(),
            Payload = payload,
            CreatedAtUtc = DateTime.UtcNow,
        };
    }

    /// <inheritdoc />
    public (string Envelope, string HumanKey) EncodeAndSign(ActivationPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // The payload is serialised to JSON with property names as declared (JsonOpts) and then
        // encrypted; with the AES-GCM service in this library each call draws a fresh salt and
        // nonce, so encoding the same payload twice yields different keys.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOpts);
        var (cipher, iv, tag, salt) = _enc.Encrypt(json);

        // human-facing envelope (signed)
        var env = new ActivationEnvelope
        {
            Version = 2,
            Algorithm = "AES-256-GCM+RSA-PSS-SHA256",
            KeyId = _sig.PublicKeyFingerprint,
            Salt = Convert.ToBase64String(salt),
            Iv = Convert.ToBase64String(iv),
            Tag = Convert.ToBase64String(tag),
            Data = Convert.ToBase64String(cipher),
        };

        // Signature is still null here and is not among the signed fields, so it can be filled in
        // afterwards without changing what it covers.
        var signed = CanonicalSignBytes(env);
        env.Signature = Convert.ToBase64String(_sig.Sign(signed));

        // The envelope, signature included, is serialised to compact JSON and base64-encoded; the
        // caller gets both this raw form and the grouped SM1 form, and DecodeAndVerify accepts
        // either.
        var envBytes = JsonSerializer.SerializeToUtf8Bytes(env, JsonOpts);
        var envelopeB64 = Convert.ToBase64String(envBytes);

        return (envelopeB64, FormatHumanKey(envelopeB64));
    }

    /// <inheritdoc />
    public ActivationKeyInfo DecodeAndVerify(string keyOrEnvelope)
    {
        if (string.IsNullOrWhiteSpace(keyOrEnvelope))
            return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Activation key is empty.");

        string envelopeB64;
        // A key starting with 'SM1.' in any case is turned back into padded standard base64;
        // anything else is taken as raw envelope base64, and any exception here becomes
        // InvalidFormat.
        try { envelopeB64 = TryParseHumanKey(keyOrEnvelope) ?? keyOrEnvelope.Trim(); }
        catch { return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Activation key is malformed."); }

        ActivationEnvelope env;
        // Bad base64 and bad JSON both end as InvalidFormat; a JSON literal null gives a null
        // envelope, which the next check handles.
        try { env = JsonSerializer.Deserialize<ActivationEnvelope>(Convert.FromBase64String(envelopeB64), JsonOpts); }
        catch { return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Activation key is not a valid envelope."); }

        if (env is null)
            return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Activation key envelope is null.");

        // The key-id check runs before signature verification, so a key made with a different
        // signing key reports UnknownKeyId rather than BadSignature.
        if (!String.Equals(env.KeyId, _sig.PublicKeyFingerprint, StringComparison.OrdinalIgnoreCase))
            return ActivationKeyInfo.Fail(ActivationStatus.UnknownKeyId, "Activation key was signed by an unknown authority.");

        byte[] sigBytes;
        // A null Signature field and a non-base64 one both land in this catch.
        try { sigBytes = Convert.FromBase64String(env.Signature); }
        catch { return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Signature is not valid base64."); }

        // Rebuilds the exact string that was signed, so any change to KeyId, Salt, Iv, Tag, Data
        // or Version makes verification fail.
        var signed = CanonicalSignBytes(env);
        if (!_sig.Verify(signed, sigBytes))
            return ActivationKeyInfo.Fail(ActivationStatus.BadSignature, "Activation key signature is invalid.");

        ActivationPayload payload;
        try
        {
            // Decryption only runs once the signature checks out. A tag mismatch surfaces as
            // CryptographicException and is reported as Tampered, while base64 or JSON errors fall
            // to the general catch as InvalidFormat.
            var plain = _enc.Decrypt(
                cipher: Convert.FromBase64String(env.Data),
                iv: Convert.FromBase64String(env.Iv),
                tag: Convert.FromBase64String(env.Tag),
                salt: Convert.FromBase64String(env.Salt));

            payload = JsonSerializer.Deserialize<ActivationPayload>(plain, JsonOpts);
        }
        catch (CryptographicException)
        {
            return ActivationKeyInfo.Fail(ActivationStatus.Tampered, "Activation key authentication tag mismatch. The key has been modified.");
        }
        catch
        {
            return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Activation key payload could not be decoded.");
        }

        if (payload is null)
            return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Activation payload is null.");

        // Version is covered by the signature, so reaching this line means the key really was
        // issued in the older format.
        if (env.Version < 2)
            return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, $"This activation key uses an old format (version {env.Version}) that is no " + "longer supported. Request a replacement licence.");

        var now = DateTime.UtcNow;
        // A payload without ExpiresAtUtc never expires; the comparison is strict, so the key still
        // passes at the exact expiry instant.
        if (payload.ExpiresAtUtc is { } exp && now > exp)
            return ActivationKeyInfo.Fail(ActivationStatus.Expired, $"Activation key expired on {exp:u}.");

        // Issue times ahead of the local clock are tolerated up to
        // LicenseConstants.ClockSkewTolerance; beyond that the key is NotYetValid and the message
        // asks the user to check their clock.
        if (now + LicenseConstants.ClockSkewTolerance < payload.IssuedAtUtc)
            return ActivationKeyInfo.Fail(ActivationStatus.NotYetValid, $"Activation key is not yet valid (issued at {payload.IssuedAtUtc:u}). Check your system clock.");

        if (payload.User is null || String.IsNullOrWhiteSpace(payload.User.UserName))
            return ActivationKeyInfo.Fail(ActivationStatus.InvalidFormat, "Activation key does not identify a user.");

        // Reject any writer ordinal outside 0..98.
        if (payload.WriterOrdinal < 0 || payload.WriterOrdinal > 98)
            return ActivationKeyInfo.Fail(ActivationStatus.MissingOrdinal, "Activation key does not carry a valid Id range for this user. Request a replacement licence.");

        // The key carries one user whose Id must be the first Id of the range
        // that belongs to their writer ordinal. A mismatch means the key was
        // stitched together by hand.
        long range = SchoolIdPartition.DeviceSliceLow(payload.SchoolId, payload.WriterOrdinal) + 1;
        // Example: if DeviceSliceLow returned 5000 for this school and ordinal, User.Id must be
        // exactly 5001; any other Id fails with MissingOrdinal even though signature and
        // decryption succeeded.
        if (payload.User.Id != range)
            return ActivationKeyInfo.Fail(ActivationStatus.MissingOrdinal, "Activation key is internally inconsistent: the user Id does not match their Id range. Request a replacement licence.");

        // Success carries the decoded payload and the envelope fingerprint, which is the same for
        // the raw and the SM1 form of one key.
        return ActivationKeyInfo.Ok(payload, ComputeFingerprint(env));
    }

    /// <inheritdoc />
    public string FormatHumanKey(string envelopeBase64)
    {
        // Null or empty input throws ArgumentException; the input is expected to be standard
        // base64 as EncodeAndSign returns it.
        ArgumentException.ThrowIfNullOrEmpty(envelopeBase64);

        // strip '=' padding and convert to base64url
        var unpadded = envelopeBase64.TrimEnd('=')
                                     .Replace('+', '-')
                                     .Replace('/', '_');

        // group in 8-char chunks: SM1.ABCD1234 EFGH5678 ...
        const string Prefix = "SM1";
        // Capacity covers prefix, dot, characters and one space per eight; e.g. 20 characters give
        // 'SM1.' plus 8, space, 8, space, 4, which is 26 characters.
        var sb = new StringBuilder(Prefix.Length + 1 + unpadded.Length + unpadded.Length / 8);
        sb.Append(Prefix).Append('.');
        for (var i = 0; i < unpadded.Length; i++)
        {
            // A space goes before characters 8, 16, 24 and so on, never at the start or end, so
            // TryParseHumanKey can drop every space without losing data.
            if (i > 0 && i % 8 == 0) sb.Append(' ');
            sb.Append(unpadded[i]);
        }
        return sb.ToString();
    }

    /// <inheritdoc />
    public string ComputeFingerprint(ActivationEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // Hashes the canonical signed string rather than the JSON, so the fingerprint ignores the
        // Signature field and JSON layout; the result is 64 lowercase hex characters.
        var sha = SHA256.HashData(CanonicalSignBytes(envelope));
        var sb = new StringBuilder(sha.Length * 2);
        foreach (var b in sha) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // ────────────────────────────────────────────────────────────────────
    // Helpers
    // ────────────────────────────────────────────────────────────────────

    /// <summary>
    /// We sign the exact concatenation of the envelope fields (not the JSON),
    /// so re-encoding the envelope later doesn't break the signature. Field
    /// order MUST match between Sign() and Verify().
    /// </summary>
    private static byte[] CanonicalSignBytes(ActivationEnvelope e)
    {
        // Standard base64 never contains '|', so the base64 fields cannot shift across the
        // separator; Version goes last as plain digits.
        const char Sep = '|';
        var concat = string.Join(Sep,
            (object)e.KeyId,
            (object)e.Salt,
            (object)e.Iv,
            (object)e.Tag,
            (object)e.Data,
            (object)e.Version);
        return Encoding.UTF8.GetBytes(concat);
    }

    private static string TryParseHumanKey(string input)
    {
        var trimmed = input.Trim();
        const string Prefix = "SM1";
        // Without the prefix this returns null and the caller treats the input as raw base64.
        if (!trimmed.StartsWith(Prefix + ".", StringComparison.OrdinalIgnoreCase))
            return null;

        // Removes the grouping spaces and any line breaks or tabs picked up while copying.
        var stripped = trimmed[(Prefix.Length + 1)..].Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");
        stripped = stripped.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding FormatHumanKey stripped; e.g. 22 characters leave a remainder
        // of 2, so two '=' make 24. A remainder of 1 is never valid base64 and fails later in
        // Convert.FromBase64String.
        var pad = stripped.Length % 4;
        if (pad != 0) stripped = stripped.PadRight(stripped.Length + (4 - pad), '=');
        return stripped;
    }

    public static string ComputeMachineId()
    {
        // Hash Environment.MachineName + Domain. Stable per-machine, opaque.
        try
        {
            // Hashes machine name and user domain joined by '|', so the same machine and domain
            // always give the same Id; any exception while reading them yields 'unknown' instead.
            var seed = Environment.MachineName + "|" + Environment.UserDomainName;
            var sha = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            return Convert.ToHexString(sha, 0, 8).ToLowerInvariant(); // 8 bytes = 16 hex chars
        }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Used for both encoding and decoding: a null PropertyNamingPolicy keeps property names
    /// exactly as declared, so both sides must use these options for the names to match.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = null,
    };
}
