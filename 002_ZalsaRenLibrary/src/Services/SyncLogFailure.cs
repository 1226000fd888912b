/*
 * Event data for one failed sync log entry; every member is required, so a handler always gets the
 * table, operation, entity id and error.
 */
namespace ZalsaRen.Library.Services;

/// <summary>Describes a sync log entry that failed.</summary>
public sealed class SyncLogFailure : EventArgs
{
    public required string TableName { get; init; }
    public required string Operation { get; init; }
    public required long EntityId { get; init; }
    public required string Error { get; init; }
}
