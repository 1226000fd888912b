/*
 * Issues and checks signed document codes. IssueAsync takes the school's current key, signs a
 * stamp built from the request into a code, and then does one of two things: it returns the issue
 * row that already holds that code, or it writes a new row and asks the issue repository to
 * supersede the document's earlier rows. VerifyAsync runs the other way. It pulls the code out of
 * a URL or bare text, parses it and tries the keys stored for the stamp's school and key id. Only
 * for a well-signed code does it look up the issue row, count the scan and turn the row's dates
 * into an outcome.
 */
using System.Text.Json;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Verification;

/// <summary>
/// Stamps documents with their verification paper trail and settles the questions a
/// scan raises.
/// </summary>
/// <remarks>
/// <para>
/// <b>Issuing</b> (<see cref="IssueAsync"/>) signs a document's stamp with the school's current key into the
/// code its QR code carries, writes an issue row for it and marks the earlier issues of the same document as
/// superseded. Issuing a stamp that is already on record returns the row that is there.
/// </para>
/// <para>
/// <b>Verifying</b> (<see cref="VerifyAsync"/>) takes a pasted URL or bare code, decides whether the code was
/// signed with one of the school's keys, and then reports whether the school has <i>issued</i> that document and
/// still stands by it. A code that cannot be read and a code whose signature does not hold both come back as
/// <see cref="VerificationResult.Unverifiable"/>.
/// </para>
/// </remarks>
public sealed class DocumentVerificationService : IDocumentVerificationService
{
    /// <summary>
    /// Same naming and layout as DocumentSnapshot.Json, so a snapshot written here reads back there
    /// with camel-cased property names.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly ISigningKeyRepository _keys;
    private readonly IDocumentIssueRepository _issues;
    private readonly DocumentVerificationOptions _options;

    public DocumentVerificationService(
        ISigningKeyRepository keys,
        IDocumentIssueRepository issues,
        DocumentVerificationOptions? options = null)
    {
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        _issues = issues ?? throw new ArgumentNullException(nameof(issues));
        // Without options, the default BaseUrl is used for every printed address.
        _options = options ?? new DocumentVerificationOptions();
    }

    /// <summary>The canonical address a code is printed, scanned and followed at.</summary>
    public string UrlFor(string code) => VerificationLink.For(_options.BaseUrl, code);

    /// <inheritdoc/>
    public async Task<IssuedDocument> IssueAsync(DocumentIssueRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var key = await _keys.GetOrMintCurrentAsync(request.SchoolId);
        // IssuedOn falls back to today's local date, while the row's IssuedAt below is UTC, so
        // near midnight the two can name different days.
        var stamp = new DocumentStamp(
            request.Kind,
            key.KeyId,
            request.SchoolId,
            request.SubjectId,
            request.PeriodId,
            request.IssuedOn ?? DateOnly.FromDateTime(DateTime.Today),
            request.Headline);

        var code = DocumentCode.Encode(stamp, key.SecretBytes());
        ct.ThrowIfCancellationRequested();

        // A stamp that signs to a code already on record gets the stored row back unchanged; no
        // second row is written and nothing is superseded.
        var existing = await _issues.GetByCodeAsync(request.SchoolId, code);
        if (existing is not null)
        {
            return new IssuedDocument(code, UrlFor(code), existing);
        }

        var record = new DocumentIssue
        {
            SchoolId = request.SchoolId,
            Kind = (byte)request.Kind,
            SubjectId = request.SubjectId,
            PeriodId = request.PeriodId,
            AcademicYearId = request.AcademicYearId,
            Code = code,
            IssuedAt = DateTime.UtcNow,
            IssuedBy = request.IssuedBy,
            Headline = request.Headline,
            Snapshot = request.Snapshot is null
                ? null
                : JsonSerializer.Serialize(request.Snapshot, SnapshotJson)
        };

        // The new row is written first, and the supersede call then gets the document's school,
        // kind, subject and period together with the new code and its issue time.
        await _issues.AddAsync(record);
        await _issues.SupersedeEarlierAsync(
            request.SchoolId,
            (byte)request.Kind,
            request.SubjectId,
            request.PeriodId,
            code,
            record.IssuedAt);

        return new IssuedDocument(code, UrlFor(code), record);
    }

    /// <inheritdoc/>
    public async Task<VerificationResult> VerifyAsync(string codeOrUrl, CancellationToken ct = default)
    {
        // A missing, malformed or unparseable code all fall through to the same shared
        // Unverifiable result, which carries no stamp and no issue.
        if (!VerificationLink.TryExtractCode(codeOrUrl, out var code) ||
            !DocumentCode.TryParse(code, out var parsed))
        {
            return VerificationResult.Unverifiable;
        }

        var stamp = parsed.Stamp;
        // Only keys stored under the stamp's own school and key id are tried, and any one of them
        // checking out is enough.
        var keys = await _keys.GetForVerificationAsync(stamp.SchoolId, stamp.KeyId);
        if (!keys.Any(k => Signed(parsed, k)))
        {
            return VerificationResult.Unverifiable;
        }

        ct.ThrowIfCancellationRequested();
        var issue = await _issues.GetByCodeAsync(stamp.SchoolId, code);
        if (issue is null)
        {
            // Well signed, but the school has no paper trail for it. A genuine card and a
            // repainted one look identical from here, so neither is confirmed.
            return new VerificationResult(VerificationOutcome.AwaitingRecords, stamp, Issue: null);
        }

        // Scans are counted for revoked and superseded rows too, but never for a code that has no
        // row.
        await _issues.NoteScanAsync(stamp.SchoolId, issue.Id, DateTime.UtcNow);

        // Revocation wins over supersession: a row with both dates reports Revoked, and only a row
        // with neither is Confirmed, the same order DocumentIssueRow.Outcome uses.
        var outcome = issue is { RevokedAt: not null } ? VerificationOutcome.Revoked
            : issue.SupersededAt is not null ? VerificationOutcome.Superseded
            : VerificationOutcome.Confirmed;

        return new VerificationResult(outcome, stamp, issue);
    }

    /// <summary>Whether <paramref name="key"/> is the secret the code was signed with.</summary>
    /// <remarks>
    /// A key whose material no longer decodes cannot have signed anything, and treating a corrupt stored
    /// key as a verification failure rather than a fault keeps one bad row from refusing every document
    /// the school ever signed.
    /// </remarks>
    private static bool Signed(ParsedDocumentCode parsed, SchoolSigningKey key)
    {
        try
        {
            // SecretBytes throws FormatException when the stored text is not hex of even length,
            // and that case lands in the catch below.
            return parsed.SignedWith(key.SecretBytes());
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
