/*
 * The contract between a computer's sync engine and the central database, whatever carries it:
 * NullSyncTransport (sync off), DirectDbSyncTransport (straight to MySQL) or ApiSyncTransport (over
 * HTTP). IAuthenticatedSyncTransport is the extra sign-in step that a transport with its own
 * accounts asks for after the user has signed in locally.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

public interface ISyncTransport
{
    Task<bool> IsAvailableAsync();
    Task<SyncPushResponse> PushLogsAsync(SyncPushRequest request);
    Task<SyncPullResponse> FetchLogsAsync(long schoolId, string deviceId, long sinceSeq, DateTime since, long sinceId, int maxBatch);
    Task<DeviceEnrollResponse> EnrollDeviceAsync(DeviceEnrollRequest request);
    Task<SnapshotManifest?> FetchSnapshotManifestAsync(long schoolId);
    Task<SnapshotPage> FetchSnapshotPageAsync(long schoolId, string tableName, long afterId, int maxRows);
    Task<IReadOnlyList<SnapshotRowState>> FetchSnapshotRowStateAsync(long schoolId, string afterTable, long afterEntityId, int maxRows);
    Task<IdWatermarkResponse> FetchIdWatermarksAsync(long schoolId);
    Task<UserNameReservationResponse> ReserveUserNameAsync(UserNameReservationRequest request);
}

public interface IAuthenticatedSyncTransport
{
    /// <summary>Signs in to the sync server; false when it refuses or cannot be reached.</summary>
    Task<bool> AuthenticateAsync(string userName, string password, long schoolId);
}
