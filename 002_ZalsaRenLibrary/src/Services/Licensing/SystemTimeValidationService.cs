/*
 * Keeps a heartbeat file holding the last recorded UTC time plus its HMAC-SHA256, and compares it
 * with the current clock to tell whether the clock has been set back. RecordHeartbeatAsync
 * overwrites the file with the current time. GetLastSeenUtcAsync reads it back and returns null
 * when it is missing, malformed, fails its HMAC or cannot be read, and IsBackdatedAsync builds on
 * that read. Because recording replaces the stored time, the backdating check has to run before a
 * new heartbeat is written.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZalsaRen.Library.Services.Licensing;

/// <summary>
/// Detects system-clock tampering (the customer setting their clock backwards to
/// extend an expired activation) by writing a heartbeat file with an HMAC over the
/// last-seen UTC timestamp.
///
/// Storage path (local AppData only):
///   %LOCALAPPDATA%\ZalsaRen\last-seen-utc.dat
///
/// Format:
///   <ISO-8601 UTC timestamp> "|" <hex HMAC-SHA256 of the timestamp>
///
/// Reading: file exists? parse → HMAC-valid? stored timestamp more than five
/// minutes ahead of the current clock ⇒ backdate detected.
///
/// This is intentionally simple — there's no crypto-strength protection against an
/// attacker who can read the HMAC secret out of this DLL. The goal is to make
/// casual tampering noticeable and force a re-init; powerful attackers will always
/// win a desktop-software game of "trust the OS clock".
/// </summary>
public sealed class SystemTimeValidationService : ISystemTimeValidationService
{
    private const string AppFolderName = "ZalsaRen";
    private const string HeartbeatFile = "last-seen-utc.dat";

    /// <summary>
    /// How far the stored timestamp may lie ahead of the current clock before the
    /// clock counts as set back.
    /// </summary>
    private static readonly TimeSpan BackwardTolerance = TimeSpan.FromMinutes(5);

    private readonly ILogger<SystemTimeValidationService> _logger;

    public SystemTimeValidationService(ILogger<SystemTimeValidationService> logger = null)
        => _logger = logger;

    /// <inheritdoc />
    public async Task<bool> IsBackdatedAsync()
    {
        var stored = await GetLastSeenUtcAsync().ConfigureAwait(false);
        // Null covers a missing, unreadable or HMAC-failing file alike, and each of them counts as
        // not backdated.
        if (stored is null) return false; // fresh install — nothing to compare against

        // Example: a stored time of 10:06 against a clock reading 10:00 is a 6-minute lead, over
        // the 5-minute tolerance, so true; a 4-minute lead returns false.
        if (stored.Value - DateTime.UtcNow > BackwardTolerance)
        {
            _logger?.LogWarning(
                "System clock appears to be backdated. Last seen: {Last:u}, now: {Now:u}.",
                stored, DateTime.UtcNow);
            return true;
        }
        return false;
    }

    /// <inheritdoc />
    public async Task RecordHeartbeatAsync()
    {
        var path = ResolvePath();
        // Creates the ZalsaRen folder on first run; CreateDirectory does nothing when it
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Use a culture-invariant ISO string and append its HMAC so a
        // corrupted/manually-edited file fails the check.
        var iso = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        var sig = ComputeHmac(iso);
        // The round-trip 'o' format contains no '|', so reading back splits the file into exactly
        // two parts.
        var content = iso + "|" + sig;

        // Replaces the previous heartbeat on every call without comparing against it.
        await File.WriteAllTextAsync(path, content).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DateTime?> GetLastSeenUtcAsync()
    {
        var path = ResolvePath();
        if (!File.Exists(path)) return null;

        try
        {
            // Trim drops a trailing newline a hand edit may add; anything other than exactly one
            // '|' gives null.
            var raw = (await File.ReadAllTextAsync(path).ConfigureAwait(false)).Trim();
            var parts = raw.Split('|');
            if (parts.Length != 2) return null;

            var iso = parts[0];
            var sig = parts[1];
            // ComputeHmac returns uppercase hex, so the comparison ignores case.
            if (!string.Equals(sig, ComputeHmac(iso), StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogWarning("Heartbeat file HMAC mismatch — possible tampering.");
                return null;
            }

            // Parsed with the invariant culture, matching how it was written, and marked UTC; an
            // unparsable time gives null even when the HMAC matched.
            return DateTime.TryParse(iso,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var dt)
                ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                : null;
        }
        catch (Exception ex)
        {
            // Read errors are logged and swallowed, so reading never throws to the caller and
            // behaves as if no heartbeat exists.
            _logger?.LogWarning(ex, "Failed to read heartbeat file.");
            return null;
        }
    }

    private static string ResolvePath()
    {
        // Resolves under the current user's local application data folder.
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(roaming, AppFolderName, HeartbeatFile);
    }

    private static string ComputeHmac(string content)
    {
        // Keyed with the same constant placeholder secret as the licence encryption,
        // so it only makes hand edits of the file detectable.
        using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(AesGcmEncryptionService.PlaceholderMasterKey));
        // The HMAC is returned as uppercase hex.
        return Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(content)));
    }
}
