/*
 * Counts what one two-way photo sync did, with an optional note.
 */
namespace ZalsaRen.Library.Services.Photos;

/// <summary>
/// What one two-way photo sync moved: how many photos were pulled down from,
/// and pushed up to, the school server, how many were deleted on either side
/// so both sides match, and how many failed to sync.
/// </summary>
public sealed record PhotoSyncReport(int Uploaded, int Downloaded, int DeletedHere, int DeletedThere, int Failed,
    string? Note = null)
{
    /// <summary>
    /// Shared all-zero report for a sync that did nothing.
    /// </summary>
    public static readonly PhotoSyncReport Nothing = new(0, 0, 0, 0, 0);

    /// <summary>
    /// Failed is left out, so a run in which every photo failed reports Moved as false.
    /// </summary>
    public bool Moved => Uploaded + Downloaded + DeletedHere + DeletedThere > 0;
}
