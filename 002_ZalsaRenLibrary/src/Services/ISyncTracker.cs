/*
 * Records every local create, update and delete in the synchronisation log so that sync can send
 * it on; the sync engine suspends it while it applies changes from other computers.
 */
namespace ZalsaRen.Library.Services;

public interface ISyncTracker
{
    /// <summary>True while logging is switched off for the current async flow.</summary>
    bool IsSuspended { get; }

    /// <summary>Raised after a change has been queued.</summary>
    event EventHandler? ChangeLogged;

    /// <summary>Raised when a change could not be queued.</summary>
    event EventHandler<SyncLogFailure>? LogWriteFailed;

    /// <summary>Switches logging off for the current async flow.</summary>
    void Suspend();

    /// <summary>Switches logging back on for the current async flow.</summary>
    void Resume();

    /// <summary>Queues one change to one row; a delete needs no data.</summary>
    Task LogChangeAsync(string tableName, string operation, long schoolId, long entityId, object? recordData = null);

    /// <summary>Queues one change per element of a collection of rows or ids.</summary>
    Task LogBatchChangeAsync(string tableName, string operation, long schoolId, object batchPayload);
}
