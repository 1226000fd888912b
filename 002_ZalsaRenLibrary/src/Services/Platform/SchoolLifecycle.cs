/*
 * Maps a school's active flag, current-year registration and sync approval to one lifecycle state,
 * and builds the resource keys the admin portal uses to show that state.
 */
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Services.Platform;

public static class SchoolLifecycle
{
    /// <summary>
    /// The resource key of a state's label: the state's name with one prefix.
    /// </summary>
    public static string LabelKey(SchoolLifecycleState state) => $"Admin.State.{state}";

    /// <summary>
    /// For example, Live gives "Admin.State.Live.Detail".
    /// </summary>
    public static string DescriptionKey(SchoolLifecycleState state) => $"Admin.State.{state}.Detail";

    /// <summary>
    /// Derives a school's state from its active flag, its registration for the current year
    /// and its sync approval.
    /// </summary>
    public static SchoolLifecycleState Classify(SchoolAdminRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // An inactive school that is registered counts as Suspended; one that is not registered
        // counts as AwaitingActivation. An active school counts as Lapsed, Registered or Live
        // depending on registration and approval.
        if (!row.IsActive)
        {
            return row.RegisteredForCurrentYear
                ? SchoolLifecycleState.Suspended
                : SchoolLifecycleState.AwaitingActivation;
        }

        if (!row.RegisteredForCurrentYear)
        {
            return SchoolLifecycleState.Lapsed;
        }

        return row.SyncApprovedAt is not null ? SchoolLifecycleState.Live : SchoolLifecycleState.Registered;
    }
}
