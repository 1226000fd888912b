/*
 * The live state of the background sync engine, which the worker sets and the status control
 * reads whenever StatusChanged is raised.
 */
namespace ZalsaRen.Library.Services;

public enum SyncStatusState
{
    Disabled,
    Idle,
    Syncing,
    Offline,
    Error
}

public interface ISyncStatusService
{
    event EventHandler? StatusChanged;

    SyncStatusState State { get; }
    string StatusMessage { get; }
    int Progress { get; }
    bool IsSyncing { get; }
    string ModeName { get; }

    void SetMode(string mode);
    void SetIdle(DateTime syncTime);
    void SetSyncing(string message, int total = 0);
    void SetProgress(int processed, int total, string? message = null);
    void SetOffline(string message = "Offline — waiting for connection...");
    void SetError(string message);
}
