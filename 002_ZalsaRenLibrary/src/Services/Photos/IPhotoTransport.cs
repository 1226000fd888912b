using ZalsaRen.Library.Models.Photos;

namespace ZalsaRen.Library.Services.Photos;

/// <summary>
/// The client side of the photo channel — the calls a platform makes to the <c>/photos</c> endpoints and
/// <c>GET /gallery</c>. The Library carries only the contract, never its transport or on-disk layout: each
/// platform implements this over its own HTTP client and adapts a repackaged file to the upload
/// inside <see cref="UploadPhotoAsync"/> — MAUI's
/// <c>ISchoolApiClient</c>/<c>PhotoAttachmentService</c> are the reference implementation.
///
/// <para>The writes answer the service's write contract one for one. <c>200</c> and <c>409 SupersededWrite</c>
/// both complete a write — the server holds this hash and its time at that name — so a
/// platform's outbox clears its marker for either, where <c>412 WrongPlatform</c>
/// and <c>413 TooLarge</c> come back a named failure it shows against the row and keeps.</para>
///
/// <para>This generation of the contract is not resumable and has no final code to reconcile against:
/// a write gives up when its result is lost, and the next sync sees in the page whether it landed,
/// so the endpoints need none.</para>
/// </summary>
public interface IPhotoTransport
{
    /// <summary>One page of the server's photo rows newer than <paramref name="sinceSeq"/>, its <c>nextSeq</c>
    /// already verified as everything returned.</summary>
    Task<PhotoChangesResponse> FetchPhotoChangesAsync(
        long schoolId,
        long sinceSeq,
        int max,
        CancellationToken ct = default);

    /// <summary>The stored bytes for one current file. Throws a typed HTTP exception for a file the server
    /// lost or a category it doesn't serve, which the caller records as its reason and spends its one tick on.</summary>
    Task<byte[]> DownloadPhotoAsync(
        long schoolId,
        string category,
        string fileName,
        CancellationToken ct = default);

    /// <summary>Uploads the already-repackaged bytes as the named file at the named time. <c>200</c> and
    /// <c>409 SupersededWrite</c> both return the row as the server has it, and <c>412</c>/<c>413</c> throw a
    /// typed exception, the reason the outbox shows against the row and keeps.</summary>
    Task<PhotoWriteResult> UploadPhotoAsync(
        long schoolId,
        string category,
        string fileName,
        byte[] content,
        DateTime changedAtUtc,
        CancellationToken ct = default);

    /// <summary>Deletes the named file at the named time. <c>200</c> is the row as the server has it, a newer
    /// act having been kept; <c>412 WrongPlatform</c> is a typed failure the outbox keeps against the row and
    /// shows, never one the client falls back past.</summary>
    Task<PhotoWriteResult> DeletePhotoAsync(
        long schoolId,
        string category,
        string fileName,
        DateTime changedAtUtc,
        CancellationToken ct = default);
}
