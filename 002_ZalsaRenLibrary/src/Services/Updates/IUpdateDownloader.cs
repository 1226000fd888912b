/*
 * Downloads the installer a manifest names and reports where it is kept on disk.
 */
using ZalsaRen.Library.Models.Updates;

namespace ZalsaRen.Library.Services.Updates;

/// <summary>Fetches the installer a manifest names, and says where it is or would be kept.</summary>
public interface IUpdateDownloader
{
    Task<UpdateDownloadResult> FetchAsync(
        UpdateManifest manifest,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Null when the installer is not yet present; PathFor gives the location either way.
    /// </summary>
    string? AlreadyFetched(UpdateManifest manifest);

    string PathFor(UpdateManifest manifest);
}
