/*
 * Declares the stored shapes of verification: a school's signing keys, the issue row each printed
 * document gets, the staff panel's read-only copy of that row with the issuer's name, and the
 * result VerifyAsync returns. The key row decodes its hex secret on demand. VerifyAsync and
 * DocumentIssueRow.Outcome read the same two dates in the same order.
 */
namespace ZalsaRen.Library.Services.Verification;

/// <summary>A school's secret for one rotation of its signing key.</summary>
/// <remarks>
/// Every code already printed carries the KeyId of the key it was signed with, so an old key is what the
/// school's earlier documents are checked against. The secret is stored as lower-case hex; decode it with
/// <see cref="SecretBytes"/> before signing or verifying.
/// </remarks>
public sealed class SchoolSigningKey
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public int KeyId { get; set; }

    /// <summary>Lower-case hex of the secret bytes.</summary>
    public string Secret { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null marks the current key, and IssueAsync signs with whichever key GetOrMintCurrentAsync
    /// hands back.
    /// </summary>
    public DateTime? RetiredAt { get; set; }

    /// <summary>Whether this is the key new documents are signed with.</summary>
    public bool IsCurrent => RetiredAt is null;

    /// <summary>
    /// Convert.FromHexString accepts either case and throws FormatException on odd length or
    /// non-hex characters, and each call returns a new array.
    /// </summary>
    public byte[] SecretBytes() => Convert.FromHexString(Secret);
}

/// <summary>A document issued to a school, which is what makes a genuine code recognisable.</summary>
public sealed class DocumentIssue
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    /// <summary>
    /// Written from the request's kind cast to byte, so rows issued through IssueAsync hold values
    /// from 0 to 255.
    /// </summary>
    public int Kind { get; set; }
    public long SubjectId { get; set; }
    public long PeriodId { get; set; }
    public long? AcademicYearId { get; set; }

    /// <summary>The code exactly as printed, which is also the QR code's content.</summary>
    /// <remarks>Never recomputed after issue: a re-signed card's signature would not match what was printed.</remarks>
    public string Code { get; set; } = string.Empty;

    public DateTime IssuedAt { get; set; }
    public long? IssuedBy { get; set; }
    public long Headline { get; set; }

    /// <summary>The figures the document showed, as JSON, for re-rendering it as it was.</summary>
    public string? Snapshot { get; set; }

    /// <summary>
    /// VerifyAsync and Outcome check RevokedAt before this, so a row carrying both dates reads as
    /// Revoked.
    /// </summary>
    public DateTime? SupersededAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public long? RevokedBy { get; set; }
    public int ScanCount { get; set; }
    public DateTime? LastScannedAt { get; set; }
}

/// <summary>An issue row as the verification staff panel reads it, with the issuing account resolved.</summary>
public sealed class DocumentIssueRow
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public int Kind { get; set; }
    public long SubjectId { get; set; }
    public string Code { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; }
    public string? IssuedByFirstName { get; set; }
    public string? IssuedByLastName { get; set; }
    public long Headline { get; set; }
    public string? Snapshot { get; set; }
    public DateTime? SupersededAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public int ScanCount { get; set; }
    public DateTime? LastScannedAt { get; set; }

    public string? IssuedByName
    {
        get
        {
            // Blank parts are dropped before joining: a first name with no last name gives just
            // the first name, and two blank parts give null rather than an empty string.
            var name = string.Join(' ', new[] { IssuedByFirstName, IssuedByLastName }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
            return name.Length == 0 ? null : name;
        }
    }

    /// <summary>
    /// Mirrors the order VerifyAsync uses, so the panel and a scan agree on the same row.
    /// </summary>
    public VerificationOutcome Outcome => RevokedAt is not null ? VerificationOutcome.Revoked
        : SupersededAt is not null ? VerificationOutcome.Superseded
        : VerificationOutcome.Confirmed;
}

/// <summary>What a scanned or typed code turned out to be.</summary>
public sealed record VerificationResult(VerificationOutcome Outcome, DocumentStamp? Stamp, DocumentIssue? Issue)
{
    /// <summary>The answer for a code that could not be read or whose signature does not hold.</summary>
    public static readonly VerificationResult Unverifiable =
        new(VerificationOutcome.Unverifiable, null, null);

    /// <summary>Whether the code was signed with one of the school's keys.</summary>
    public bool SignatureHeld => Outcome != VerificationOutcome.Unverifiable;
}
