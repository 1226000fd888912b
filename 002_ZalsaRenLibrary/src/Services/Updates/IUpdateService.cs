/*
 * CheckAsync fetches a release and decides what to do; Decide is the synchronous comparison of a
 * manifest with the installed version and needs no network.
 */
using ZalsaRen.Library.Models.Updates;

namespace ZalsaRen.Library.Services.Updates;

/// <summary>Checks for a newer release and decides what to do with one.</summary>
public interface IUpdateService
{
    Task<UpdateDecision> CheckAsync(CancellationToken ct = default);

    UpdateDecision Decide(UpdateManifest manifest, ReleaseVersion installed);
}

/// <summary>Where an update stands, as the screen shows it.</summary>
public enum UpdateStage
{
    /// <summary>
    /// Idle is the first member, and so the default value.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    Available,
    Required,
    Downloading,
    ReadyToInstall,
    NeedsAdministrator,
    Blocked,
    Failed,
}
