using ZalsaRen.Library.Services.Verification;

namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// The register of <see cref="DocumentIssue"/> rows. Reads are keyed by
/// the verification code, which is globally unique — `Code` has a
/// unique index for exactly this reason.
///
/// <para><see cref="GetByCodeAsync"/> is deliberately NOT scoped by academic
/// year. A code printed in one year still resolves in the next.</para>
/// </summary>
public interface IDocumentIssueRepository
{
    /// <summary>The issue a code stands for, or null when nothing was ever issued under
    /// it. EXCLUDES revoked rows: a retired code resolves like one that never
    /// existed — a fabricated, unused code and one whose document was taken back
    /// are indistinguishable from outside, which is the whole point of revocation.</summary>
    Task<DocumentIssue> GetByCodeAsync(long schoolId, string code);

    /// <summary>Records one issue. The code column is UNIQUE, so a code minted twice
    /// fails outright rather than overwriting.</summary>
    Task AddAsync(DocumentIssue issue);

    /// <summary>Marks earlier issues of the same document superseded by a later recut.
    /// The code just issued (<paramref name="exceptCode"/>) is never its own
    /// predecessor. Returns how many rows were marked.</summary>
    Task<int> SupersedeEarlierAsync(
        long schoolId, int kind, long subjectId, long periodId, string exceptCode, DateTime at);

    /// <summary>Notes that someone scanned the code — stamped onto the register row, so
    /// "has this been circulated?" has an answer.</summary>
    Task NoteScanAsync(long schoolId, long id, DateTime at);

    /// <summary>The most recent issues, newest first. The final argument is the
    /// bounded fetch size.</summary>
    Task<IReadOnlyList<DocumentIssue>> RecentAsync(long schoolId, int take);

    /// <summary>The issues list for the Audit screen: most recent first,
    /// filtered by kind and search text. <paramref name="kind"/> is null for all kinds;
    /// <paramref name="search"/> is empty for no filter.</summary>
    Task<IReadOnlyList<DocumentIssueRow>> ListAsync(long schoolId, int? kind, string search, int take);

    /// <summary>Revokes one issue: the code stops resolving, and the register
    /// keeps the row with who revoked it and when. False when the row doesn't exist or
    /// was already revoked.</summary>
    Task<bool> RevokeAsync(long schoolId, long id, long? byUserId);

    /// <summary>Reverses a revocation. False when there was nothing revoked at that id.</summary>
    Task<bool> RestoreAsync(long schoolId, long id);
}
