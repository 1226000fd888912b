/*
 * Holds the outcome of applying a plan: counts of saved and cleared entries, plus each skipped
 * placement with the validator's reasons so the skips can be shown.
 */
namespace ZalsaRen.Library.Services.Timetable;

/// <summary>One skipped placement and the reasons the validator gave — surfaced so the
/// admin sees what the optimiser wanted to place but couldn't (state the limit beside the
/// action).</summary>
public sealed record RejectedPlacement(PlannedEntry Placement, IReadOnlyList<string> Reasons);

/// <summary>Result of persisting an approved plan — how many entries were created and how
/// many had to be cleared (and why) because they no longer fit.</summary>
public sealed record ApplyResult(int Saved, int Cleared, IReadOnlyList<RejectedPlacement> Rejected)
{
    /// <summary>
    /// Computed from Rejected on every read, so it always matches the list.
    /// </summary>
    public int RejectedCount => Rejected.Count;
}
