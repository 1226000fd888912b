using ZalsaRen.Library.Models.Photos;

namespace ZalsaRen.Library.Services.Photos;

/// <summary>
/// The client's record of the images the server holds — the catalog the <c>/sync → GET /gallery</c> index
/// pages through. It is what makes a WAN image check cost one small document instead of one request per
/// image on every screen, and it is the part a client keeps across a restart, which is the point of the
/// change: the second time the gallery opens, there is nothing to ask.
///
/// <para>The catalog is not a table of its own. It is a projection of the rows the outbox <c>ApplyInBoundPhotoAsync</c>
/// writes — a finished upload is recorded by the same call that writes its <c>PhotoAsset</c> row, a fetched
/// change by the one that applies the row it brought — so it cannot say a photo is held while the file is
/// not on disk, nor hold one whose file is gone. An upload the local platform refused lands in the outbox
/// with a reason on it, which is where the screen already shows it; it is deliberately not here.</para>
///
/// <para>Each platform backs this with a table holding the four fields below and the single <c>meta</c> row
/// of what that platform has fetched through. The Library owns the interface and the types because the
/// platforms that answer them — and the outbox, which is written in the Library and shared by all three —
/// sit above it; each platform's implementation and database migration are its own.</para>
/// </summary>
public interface IPhotoAssetCatalog
{
    /// <summary>
    /// Records that this client holds the named file's bytes, from whichever direction got them there —
    /// our own finished upload, or a changed row fetched from the server. The file's existence on disk is
    /// the caller's fact, not something this re-checks: both callers know it, because a finished upload
    /// wrote the file and a fetched row is applied by the call next to the file write. A replay of the same
    /// hash is a no-op that keeps whatever the catalog already had.
    /// </summary>
    /// <param name="sha256">The row's SHA this client now holds, in the service's lower-case hex — or an
    /// upload's SHA as our platform wrote the file, which is the same identifier the row carries.</param>
    Task<PhotoWriteResult> RecordSavedAsync(
        long schoolId,
        string category,
        string fileName,
        string sha256,
        int byteSize,
        DateTime changedAtUtc,
        string? changedBy,
        CancellationToken ct = default);

    /// <summary>
    /// Records that the named file is gone from this client — its delete finished against the server, or a
    /// fetched changed row says the server has let go of it with no replacement. Only called where the file
    /// is genuinely off the machine, so the catalog stays a promise about files on disk.
    /// </summary>
    Task<PhotoWriteResult> RecordDeletedAsync(
        long schoolId,
        string category,
        string fileName,
        DateTime changedAtUtc,
        string? changedBy,
        CancellationToken ct = default);

    /// <summary>
    /// One page of the catalog's rows newer than <paramref name="sinceSeq"/>, ascending, carried with the
    /// cursor the caller asked with and the one it has now confirmed holding — the same contract as
    /// <c>OutboxSinceAsync</c>, so the client's next ask resumes exactly where this one ended.
    /// </summary>
    Task<PhotoChangesResponse> ChangesSinceAsync(
        long schoolId,
        long sinceSeq,
        int max,
        CancellationToken ct = default);

    /// <summary>
    /// The client's own catalog row for one file, or <c>null</c> if it holds none — what a caller checks
    /// before sending an upload the server may already have from another machine.
    /// </summary>
    Task<PhotoAssetEntry?> FindAsync(long schoolId, string category, string fileName, CancellationToken ct = default);
}
