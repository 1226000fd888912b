/*
 * Cross-school reads that take no school id: each returns one row list spanning schools, one for
 * sync health and one for storage.
 */
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Repositories.Platform;

/// <summary>
/// Read-only cross-school health: sync health per school, and
/// storage per school.
/// </summary>
public interface IPlatformMonitoringRepository
{
    Task<IReadOnlyList<SyncHealthRow>> GetSyncHealthAsync();
    Task<IReadOnlyList<SchoolStorageRow>> GetStorageAsync();
}
