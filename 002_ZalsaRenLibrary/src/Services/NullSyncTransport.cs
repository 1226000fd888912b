/*
 * Stands in as the sync transport when none is configured. Every method completes at once with no
 * network work, and the availability check returns false so callers skip sync.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Sync transport used when no real transport is configured.
///
/// <para>
/// It reports itself as unavailable and answers every call with an empty
/// result, so sync is switched off rather than degraded:
/// <see cref="IsAvailableAsync"/> is the gate callers check before doing
/// any sync work.
/// </para>
/// </summary>
public sealed class NullSyncTransport : ISyncTransport
{
    /// <summary>Always <c>false</c>, so callers treat sync as switched off.</summary>
    public Task<bool> IsAvailableAsync() => Task.FromResult(false);

    /// <summary>
    /// Returns an empty response object rather than null, so code that reads the push result still
    /// gets an object even if it skipped the availability check.
    /// </summary>
    public Task<SyncPushResponse> PushLogsAsync(SyncPushRequest request) =>
        Task.FromResult(new SyncPushResponse());

    public Task<SyncPullResponse?> FetchLogsAsync(long schoolId, string deviceId, long sinceSeq, DateTime since, long sinceId, int maxBatch) =>
        Task.FromResult<SyncPullResponse?>(new SyncPullResponse());

    public Task<DeviceEnrollResponse> EnrollDeviceAsync(DeviceEnrollRequest request) =>
        Task.FromResult(new DeviceEnrollResponse());

    /// <summary>
    /// The only call here that returns null. The other fetches hand back empty objects or an empty
    /// list, so callers must handle both shapes.
    /// </summary>
    public Task<SnapshotManifest?> FetchSnapshotManifestAsync(long schoolId) =>
        Task.FromResult<SnapshotManifest?>(null);

    public Task<SnapshotPage?> FetchSnapshotPageAsync(long schoolId, string tableName, long afterId, int maxRows) =>
        Task.FromResult<SnapshotPage?>(new SnapshotPage { TableName = tableName });

    public Task<IdWatermarkResponse?> FetchIdWatermarksAsync(long schoolId) =>
        Task.FromResult<IdWatermarkResponse?>(new IdWatermarkResponse());

    public Task<IReadOnlyList<SnapshotRowState>?> FetchSnapshotRowStateAsync(long schoolId, string afterTable, long afterEntityId, int maxRows) =>
        Task.FromResult<IReadOnlyList<SnapshotRowState>?>(Array.Empty<SnapshotRowState>());

    /// <summary>
    /// Refuses the reservation with the reason Offline, so a caller sees an explicit refusal rather
    /// than a reserved name.
    /// </summary>
    public Task<UserNameReservationResponse> ReserveUserNameAsync(UserNameReservationRequest request) =>
        Task.FromResult(new UserNameReservationResponse { Reserved = false, Reason = "Offline" });
}
