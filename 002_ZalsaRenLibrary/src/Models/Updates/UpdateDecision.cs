/*
 * What an update check decided: the action, the installed and offered versions, the manifest it
 * read (if any) and the reason shown to the user. Only Available and Required are downloaded.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZalsaRen.Library.Models.Updates;

public sealed record UpdateDecision(
    UpdateAction Action,
    ReleaseVersion Installed,
    ReleaseVersion Offered,
    UpdateManifest? Manifest,
    string Reason)
{
    /// <summary>A decision to do nothing, for a feed that could not be used or read.</summary>
    public static UpdateDecision Nothing(ReleaseVersion installed, string reason) =>
        new(UpdateAction.Unknown, installed, ReleaseVersion.None, null, reason);

    [MemberNotNullWhen(true, nameof(Manifest))]
    public bool ShouldDownload => Action is UpdateAction.Available or UpdateAction.Required && Manifest is not null;
}
