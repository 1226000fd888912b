/*
 * Issues codes, verifies either a bare code or its URL, and builds the URL for a code without any
 * lookup.
 */
namespace ZalsaRen.Library.Services.Verification;

/// <summary>Issues verification codes for printed documents and checks a code or its URL.</summary>
public interface IDocumentVerificationService
{
    Task<IssuedDocument> IssueAsync(DocumentIssueRequest request, CancellationToken ct = default);

    Task<VerificationResult> VerifyAsync(string codeOrUrl, CancellationToken ct = default);

    string UrlFor(string code);
}

/// <summary>The kinds of document that carry a verification code.</summary>
public enum VerifiableDocument : byte
{
    /// <summary>
    /// The values are explicit bytes starting at 1, so the default zero matches no document kind.
    /// </summary>
    ReportCard = 1,
    Transcript = 2,
    Certificate = 3,
    FeeReceipt = 4,
    ServiceReceipt = 5,
    OtherIncomeReceipt = 6,
    StudentIdCard = 7,
    AccessCard = 8,
}

/// <summary>What checking a verification code found.</summary>
public enum VerificationOutcome
{
    /// <summary>
    /// Unverifiable is the first member, and so the default when no outcome has been set.
    /// </summary>
    Unverifiable,
    Confirmed,
    AwaitingRecords,
    Superseded,
    Revoked,
}
