/*
 * Reports the result of caching a photo as one of three values.
 */
namespace ZalsaRen.Library.Models.Photos;

/// <summary>
/// What happened when a photo was cached. Callers use this to
/// decide whether anything observable changed, so that a no-op rescan
/// doesn't reopen the startup banner every restart and spuriously
/// invalidate the crop cache.
/// </summary>
public enum PhotoWriteOutcome
{
    /// <summary>
    /// Applied is the one value where the write took effect; both others are no-ops.
    /// </summary>
    Applied,

    /// <summary>A newer row already won, or the supplied SHA-256 didn't
    /// validate. No-op.</summary>
    SkippedStale,

    /// <summary>The write was observably identical to the live row (the
    /// compare-before-write guard) — callers treat this like a skip.</summary>
    Unchanged
}
