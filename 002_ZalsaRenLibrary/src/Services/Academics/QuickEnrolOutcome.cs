/*
 * Records a quick-enrol run as a total plus per-class counts, with a shared empty outcome for runs
 * that write nothing.
 */
namespace ZalsaRen.Library.Services.Academics;

/// <summary>One class's slice of a quick-enrol run.</summary>
public sealed record QuickEnrolClassResult(long ClassId, string ClassName, int Written);

/// <summary>
/// One quick-enrol pass: the total rows written and the per-class breakdown.
/// </summary>
public sealed record QuickEnrolOutcome(int Written, IReadOnlyList<QuickEnrolClassResult> PerClass)
{
    /// <summary>
    /// Classes listed with zero written are excluded from this count.
    /// </summary>
    public int ClassesTouched => PerClass.Count(c => c.Written > 0);

    /// <summary>
    /// One cached instance with a zero total and empty breakdown.
    /// </summary>
    public static QuickEnrolOutcome Nothing { get; } =
        new(0, Array.Empty<QuickEnrolClassResult>());
}
