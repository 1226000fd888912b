/*
 * Holds the verification base address and the rules for the printed link. VerificationLink.For
 * builds an upper-cased address from a base and a code, and TryExtractCode reverses it for
 * whatever a reader sends back, so the two must keep agreeing on the path prefix and on upper
 * case. The remaining helpers measure a text against QR alphanumeric mode and capacity, turn a
 * printed size into a module size and build a document's title line.
 */
namespace ZalsaRen.Library.Services.Verification;

/// <summary>Configuration for document verification.</summary>
public sealed class DocumentVerificationOptions
{
    public const string SectionName = "DocumentVerification";

    /// <summary>
    /// The address printed on every code, ending at the public verification endpoint with no trailing slash.
    /// </summary>
    /// <remarks>
    /// Kept as configuration because the public host is a hosting decision rather than a schema fact, and
    /// because a deployment seeded for a development host has to be retargeted without editing code. The
    /// default is the live host.
    /// </remarks>
    public string BaseUrl { get; set; } = "https://docs-verify.example";
}

/// <summary>The address a code is printed, scanned and followed at.</summary>
/// <remarks>
/// One place decides what the printed address looks like, because the renderer draws it, the reader opens it,
/// and the endpoint that answers for it must read the code back out of exactly the same characters.
/// </remarks>
public static class VerificationLink
{
    /// <summary>The path segment that marks the address as a verification link rather than some other page.</summary>
    public const string PathPrefix = "/v/";

    /// <summary>
    /// The characters a phone reads as one dense QR segment — the full QR alphanumeric set.
    /// </summary>
    /// <remarks>
    /// The address is <b>upper case deliberately</b>: upper case is the form QR alphanumeric mode encodes densely.
    /// Reading a code back upper-cases what it receives, because a reader that lower-cases in transit must
    /// still verify.
    /// </remarks>
    public const string QrAlphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>
    /// The address a document is printed with — <paramref name="baseUrl"/> then <c>/v/</c> then the code.
    /// </summary>
    /// <remarks>No trailing slash: the route has no slash, and a link printed with one is a defect.</remarks>
    /// <exception cref="ArgumentException">There is no code.</exception>
    public static string For(string? baseUrl, string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException(
                "There is no code to link to.", nameof(code));
        }

        // A null, blank or slash-only base falls back to the default BaseUrl; otherwise every
        // trailing slash is trimmed, so the prefix's own slash is the only one.
        var root = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (root.Length == 0)
        {
            // A fresh options instance supplies the default, so an empty base never leaves the
            // address starting at the prefix.
            root = new DocumentVerificationOptions().BaseUrl.TrimEnd('/');
        }

        // The whole address, scheme and host included, is upper-cased along with the code.
        return $"{root}{PathPrefix}{code}".ToUpperInvariant();
    }

    /// <summary>
    /// Reads the code out of an address, or accepts a bare code.
    /// </summary>
    /// <remarks>
    /// This is what the public verification endpoint does with whatever a reader hands it: a full address
    /// off a phone, or a code someone typed. Anchoring on the verification path rather than on the host is
    /// deliberate — the host is a property of the deployment, and an endpoint that hard-coded it would fail
    /// the day the same binary runs at a QA host. A code is accepted lower-cased or with stray spaces around
    /// it, because people do type. Everything after the code — a tracking parameter, a trailing slash, a
    /// fragment added in transit — is ignored.
    /// </remarks>
    public static bool TryExtractCode(string? url, out string code)
    {
        // Set first so that every failure path leaves code empty.
        code = string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var trimmed = url.Trim();
        // The last occurrence is used and matched in any case, so an earlier /v/ elsewhere in the
        // address is skipped; with no prefix, the whole input is taken as the code.
        var at = trimmed.LastIndexOf(PathPrefix, StringComparison.OrdinalIgnoreCase);
        var tail = at >= 0 ? trimmed[(at + PathPrefix.Length)..] : trimmed;

        // The code ends at the first query mark, fragment, slash or ampersand, so a trailing slash
        // or parameter is cut off before the length check.
        var stop = tail.IndexOfAny(['?', '#', '/', '&']);
        if (stop >= 0)
        {
            tail = tail[..stop];
        }

        tail = tail.Trim().ToUpperInvariant();
        // Only a code of exactly 48 characters after trimming is accepted; anything else fails and
        // leaves code empty.
        if (tail.Length != 48)
        {
            return false;
        }

        code = tail;
        return true;
    }

    /// <summary>Whether <paramref name="text"/> is entirely within the QR alphanumeric set.</summary>
    /// <remarks>
    /// Whether a QR encoder is <i>allowed</i> to use dense alphanumeric mode — as opposed to whether a
    /// particular reader recovers. Kept so tests can assert the property directly rather than mistake a
    /// module count for it.
    /// </remarks>
    public static bool IsQrAlphanumeric(string? text)
        => !string.IsNullOrEmpty(text) && text.All(c => QrAlphanumeric.Contains(c, StringComparison.Ordinal));

    /// <summary>The QR version (modules per edge) needed to hold <paramref name="text"/> at medium correction.</summary>
    /// <remarks>
    /// Version <c>v</c> has <c>17 + 4 × v</c> modules per edge. Medium-correction alphanumeric capacity
    /// is 20, 38, 61, 90, 122, 154 characters for versions 1–6. Zero when the text does not fit in any of them.
    /// </remarks>
    public static int QrModulesFor(string? text)
    {
        // Null or empty text reports zero, the same answer as text too long for any listed
        // version.
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // Only the length is measured, not whether the text is alphanumeric. Example: 70
        // characters exceed version 3's 61 but fit version 4's 90, giving 17 + 16 = 33 modules;
        // more than 154 gives zero.
        foreach (var (version, capacity) in new (int Version, int Capacity)[]
                 { (1, 20), (2, 38), (3, 61), (4, 90), (5, 122), (6, 154) })
        {
            if (text.Length <= capacity)
            {
                return 17 + 4 * version;
            }
        }

        return 0;
    }

    /// <summary>
    /// The printed size of one module, in whatever unit <paramref name="sizeMm"/> reports.
    /// </summary>
    /// <remarks>Zero when there are no modules.</remarks>
    public static double ModuleSizeMm(int modules, double sizeMm)
        => modules <= 0 ? 0 : sizeMm / modules;

    /// <summary>
    /// The document's name and, where it has one, its period — <c>"Bulletin n°3 · Term 1"</c>.
    /// </summary>
    /// <remarks>
    /// A bare document has no period, and printing a trailing separator makes a title read as unfinished — so
    /// the separator is dropped rather than left dangling.
    /// </remarks>
    public static string Reference(string documentReference, string? period)
        => string.IsNullOrWhiteSpace(period)
            ? documentReference
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} · {1}", documentReference, period);
}
