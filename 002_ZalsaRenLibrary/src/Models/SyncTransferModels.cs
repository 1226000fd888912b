/*
 * The requests and answers that an ISyncTransport carries between a computer and the central
 * database: change-log rows and their push results, pulled pages, device enrolment, the bootstrap
 * snapshot (manifest, table pages, row states, id watermarks) and user-name reservation. The same
 * types travel as JSON over the sync API, so they are plain settable properties.
 */
namespace ZalsaRen.Library.Models;

/// <summary>One row of the synchronizationlogs table.</summary>
public class SyncLogDto
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long EntityId { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public string PayloadSQL { get; set; } = string.Empty;
    public int RetryCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public long ServerSeq { get; set; }
}

public class SyncPushRequest
{
    public long SchoolId { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public IReadOnlyList<SyncLogDto> Logs { get; set; } = Array.Empty<SyncLogDto>();
}

public class SyncLogPushResult
{
    public long LogId { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool Retryable { get; set; }
}

public class SyncPushResponse
{
    public List<SyncLogPushResult> Results { get; set; } = new();
}

public class SyncPullResponse
{
    public List<SyncLogDto> Logs { get; set; } = new();
    public DateTime ServerTimestamp { get; set; }
    public bool HasMore { get; set; }
    public bool SnapshotRequired { get; set; }
}

public class DeviceEnrollRequest
{
    public long SchoolId { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public List<int> Ordinals { get; set; } = new();
}

public class OrdinalConflict
{
    public int Ordinal { get; set; }
    public string HeldByDeviceId { get; set; } = string.Empty;
}

public class DeviceEnrollResponse
{
    public List<OrdinalConflict> Conflicts { get; set; } = new();
}

public class SnapshotTableCount
{
    public string TableName { get; set; } = string.Empty;
    public long Rows { get; set; }
}

public class SnapshotManifest
{
    public long SchoolId { get; set; }
    public long WatermarkSeq { get; set; }
    public long TotalRows { get; set; }
    public List<SnapshotTableCount> Tables { get; set; } = new();
}

/// <summary>One keyset page of a table's rows, each a column-name to value map.</summary>
public class SnapshotPage
{
    public string TableName { get; set; } = string.Empty;
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public bool HasMore { get; set; }
    public long LastId { get; set; }
}

/// <summary>One row of the syncrowstate ledger.</summary>
public class SnapshotRowState
{
    public string EntityName { get; set; } = string.Empty;
    public long EntityId { get; set; }
    public DateTime LastChangeAt { get; set; }
    public long LastLogId { get; set; }
    public bool IsDeleted { get; set; }
}

/// <summary>The next id value for one writer ordinal and table.</summary>
public class IdWatermark
{
    public int Ordinal { get; set; }
    public string TableName { get; set; } = string.Empty;
    public long MaxId { get; set; }
}

public class IdWatermarkResponse
{
    public List<IdWatermark> Watermarks { get; set; } = new();
}

public class UserNameReservationRequest
{
    public string UserName { get; set; } = string.Empty;
    public long SchoolId { get; set; }
    public string DeviceId { get; set; } = string.Empty;
}

public class UserNameReservationResponse
{
    public bool Reserved { get; set; }
    public string Reason { get; set; } = string.Empty;
}
