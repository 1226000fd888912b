/*
 * Holds the sync engine's state, message, record counts, percentage and last sync time as plain
 * fields, and raises StatusChanged after every change so subscribers read the new values through
 * the getters. The worker drives it in a cycle: SetSyncing when a pass starts, SetProgress while
 * it runs, then SetIdle, SetOffline or SetError. The fields are not locked, and the event fires on
 * whichever thread called the setter.
 */
namespace ZalsaRen.Library.Services;

/// <summary>
/// Tracks the current state of the background sync engine and exposes it via an event.
/// The UI subscribes to <see cref="StatusChanged"/> to update controls live.
/// </summary>
public class SyncStatusService : ISyncStatusService
{
    /// <summary>
    /// Starts as Disabled with Basic labels until the worker calls SetMode or another setter.
    /// </summary>
    private SyncStatusState _state = SyncStatusState.Disabled;
    private string _statusMessage = "Basic Mode";
    private int _progress;
    private int _totalRecords;
    private int _processedRecords;
    private DateTime? _lastSyncTime;
    private string _modeName = "Basic";

    public event EventHandler? StatusChanged;

    // ── Read-only state ──────────────────────────────────────────────────────

    public SyncStatusState State => _state;
    public string StatusMessage => _statusMessage;
    public int Progress => _progress;
    public int TotalRecords => _totalRecords;
    public int ProcessedRecords => _processedRecords;
    public bool IsSyncing => _state == SyncStatusState.Syncing;
    public DateTime? LastSyncTime => _lastSyncTime;
    public string ModeName => _modeName;

    // ── Mutation helpers (called from SyncWorker / engine) ────────────────────

    public void SetMode(string mode)
    {
        _modeName = mode;
        // Any mode other than "Sync", in any letter case, forces Disabled. Switching to Sync
        // changes only the name and leaves the state and message for the next setter.
        if (!mode.Equals("Sync", StringComparison.OrdinalIgnoreCase))
        {
            _state = SyncStatusState.Disabled;
            _statusMessage = "Basic Mode — sync disabled";
        }
        RaiseChanged();
    }

    public void SetIdle(DateTime syncTime)
    {
        _state = SyncStatusState.Idle;
        _lastSyncTime = syncTime;
        // The message shows the time in 24-hour format. The full value, date included, is kept in
        // LastSyncTime.
        _statusMessage = $"Synced at {syncTime:HH:mm:ss}";
        _progress = 0;
        _totalRecords = 0;
        _processedRecords = 0;
        RaiseChanged();
    }

    public void SetSyncing(string message, int total = 0)
    {
        _state = SyncStatusState.Syncing;
        _statusMessage = message;
        _totalRecords = total;
        _processedRecords = 0;
        _progress = 0;
        RaiseChanged();
    }

    public void SetProgress(int processed, int total, string? message = null)
    {
        _processedRecords = processed;
        _totalRecords = total;
        // Example: 37 of 150 gives 24, because the cast truncates rather than rounds. A total of 0
        // or less gives 0 instead of dividing by zero.
        _progress = total > 0 ? (int)((double)processed / total * 100) : 0;
        // A null message keeps the previous text, so the counts can be updated on their own.
        if (message != null) _statusMessage = message;
        RaiseChanged();
    }

    public void SetOffline(string message = "Offline — waiting for connection...")
    {
        // Only the state and message change; the progress counts and LastSyncTime keep their last
        // values.
        _state = SyncStatusState.Offline;
        _statusMessage = message;
        RaiseChanged();
    }

    public void SetError(string message)
    {
        _state = SyncStatusState.Error;
        // The prefix is added here, so callers pass only the bare reason.
        _statusMessage = "Sync failed: " + message;
        RaiseChanged();
    }

    /// <summary>
    /// The null-conditional call means a change with no subscribers is simply dropped.
    /// </summary>
    private void RaiseChanged() => StatusChanged?.Invoke(this, EventArgs.Empty);
}
