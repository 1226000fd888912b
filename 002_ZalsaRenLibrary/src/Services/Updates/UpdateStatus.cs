/*
 * Immutable record of what the application shows about an update: stage, message, versions,
 * optional manifest, download progress and installer path. Install is offered only in the
 * ReadyToInstall or Blocked stage and only once an installer path exists. Only Blocked stops use
 * of the program, while four stages count as news for the user.
 */
using ZalsaRen.Library.Models.Updates;

namespace ZalsaRen.Library.Services.Updates;

/// <summary>
///     Spanish: lo que la aplicación enseña sobre la actualización.
/// </summary>
public sealed record UpdateStatus(
    UpdateStage Stage,
    string Message,
    ReleaseVersion Installed,
    ReleaseVersion Offered,
    UpdateManifest? Manifest = null,
    double Progress = 0,
    string? InstallerPath = null)
{
    /// <summary>Spanish: punto de partida: sin versión ofrecida.</summary>
    public static UpdateStatus Idle(ReleaseVersion installed, string message)
    {
        // Uses ReleaseVersion.None as the offered version and leaves the manifest, progress and
        // installer path at their defaults.
        return new UpdateStatus(UpdateStage.Idle, message, installed, ReleaseVersion.None);
    }

    /// <summary>Spanish: el botón de «Instalar ahora».</summary>
    public bool CanInstallNow => (Stage is UpdateStage.ReadyToInstall or UpdateStage.Blocked) && InstallerPath is not null;

    /// <summary>Spanish: si hay que impedir seguir usando el programa.</summary>
    public bool BlocksUse => Stage == UpdateStage.Blocked;

    /// <summary>Spanish: hay algo que decirle al usuario.</summary>
    public bool HasNews => Stage is UpdateStage.Available or UpdateStage.ReadyToInstall or UpdateStage.Required or UpdateStage.Blocked;
}
