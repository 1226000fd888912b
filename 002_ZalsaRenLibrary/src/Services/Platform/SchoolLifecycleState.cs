/*
 * Collapses a school's status and its current-year memberships into one enum value that the
 * console switches on. The members carry no explicit numbers, so their values follow declaration
 * order, and reordering them changes any integer that is stored or compared.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>
/// A school's lifecycle reduced to one value.
/// Two observations the platform database carries are what decide it — the school's
/// status, and whether its management identity still has memberships under its current year — because those are
/// the two things the platform administration surface acts on.
///
/// Deriving it never overrides the status: a school whose current year has since been deleted reads
/// <c>Registered</c> with nothing registered — <see cref="Lapsed"/> — rather than the ordinary warning.
/// </summary>
public enum SchoolLifecycleState
{
    /// <summary>Registered; activation is what a name on this server was asked for.</summary>
    AwaitingActivation,

    /// <summary>Every credential and management write stops at once, the school sees the change at its
    /// next check-in. Mirrors are kept.</summary>
    Suspended,

    /// <summary>Registered but its memberships are gone — the one state with anything wrong to show. The
    /// Platform DB keeps the identity but no school access for it; reactivation restores both.</summary>
    Lapsed,

    /// <summary>
    /// The plain registered case, kept distinct from Lapsed, which is registered with its
    /// memberships gone, and from AwaitingActivation.
    /// </summary>
    Registered,

    /// <summary>Mirrors are kept and every credential still works. Actions that would invalidate them ask
    /// first, everything else runs as named.</summary>
    Live,
}
