/*
 * Runs one background loop per signed-in school. The loop waits for either the configured interval
 * or a push signal, calls SyncSchoolDataAsync in both directions, and reports each outcome to the
 * status service. Changes logged by the tracker wake the loop early through a semaphore, and
 * failed log writes are shown as an error status. Start must follow sign-in, and Stop or Dispose
 * must come before switching schools or exiting; Start always stops an earlier loop first. Each
 * failure doubles the wait up to five minutes, and a success restores the configured interval.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// The background engine of the sync system.
/// Runs as an async loop that calls <see cref="ISynchronizationService.SyncSchoolDataAsync"/> every
/// N seconds, triggers extra pushes when writes happen (event-driven push), and reports
/// all state changes to <see cref="ISyncStatusService"/> so every visible page sees live updates.
/// <para>
/// Lifecycle: <see cref="Start"/> → loop runs → <see cref="Stop"/> (call on logout/exit).
/// The worker is disposable; dispose cancels the loop and releases resources.
/// </para>
/// </summary>
public class SyncWorker : ISyncWorker, IDisposable
{
    private readonly ISynchronizationService _syncService;
    private readonly ISyncTracker _syncTracker;
    private readonly ISyncStatusService _status;
    private readonly SyncSettings _settings;
    /// <summary>
    /// Replaced on every Start and cleared by Stop; its token is the only way the loop is told to
    /// end.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private long _schoolId;
    /// <summary>
    /// Example: an interval of 30 grows to 60, 120, 240 and then stays at 300 after each further
    /// failure.
    /// </summary>
    private const int MaxBackoffSeconds = 300; // 5 minutes

    /// <summary>True while the background loop is actively running.</summary>
    public bool IsRunning => _loopTask is { IsCompleted: false };

    // Signal semaphore — event-driven push fires this to wake the loop early.
    private readonly SemaphoreSlim _pushSignal = new(0);

    public SyncWorker(ISynchronizationService syncService, ISyncTracker syncTracker, ISyncStatusService status, SyncSettings settings)
    {
        _syncService = syncService ?? throw new ArgumentNullException(nameof(syncService));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // These handlers are attached here and removed only in Dispose, so they keep firing while
        // the worker is stopped. TriggerPush ignores them then, but OnLogWriteFailed still sets an
        // error status.
        _syncTracker.ChangeLogged += OnChangeLogged;
        _syncTracker.LogWriteFailed += OnLogWriteFailed;
    }

    /// <summary>Call after login to start the background loop.</summary>
    public void Start(long schoolId)
    {
        // Stopping first ensures only one loop ever runs, even if Start is called twice for
        // different schools.
        Stop(); // kill any previous loop
        _schoolId = schoolId;

        // With sync disabled, no loop starts, so IsRunning stays false and later TriggerPush calls
        // do nothing.
        if (!_settings.IsSyncEnabled)
        {
            _status.SetMode("Basic");
            return; // no need to start the loop
        }

        _status.SetMode("Sync");
        _cts = new CancellationTokenSource();
        // The signal is released before the loop starts, so the first wait returns at once and the
        // first sync runs immediately rather than after a full interval.
        _pushSignal.Release(); // trigger an immediate first sync
        // The loop runs on the thread pool, and IsRunning stays true until this task completes.
        _loopTask = Task.Run(() => SyncLoopAsync(_cts.Token));
    }

    /// <summary>Call on logout or app exit.</summary>
    public void Stop()
    {
        // Does nothing when the worker was never started, was started with sync disabled, or is
        // already stopped.
        if (_cts is null) return;
        _cts.Cancel();
        // The sync call itself is not given the token, so cancellation takes effect at the next
        // wait. Wait blocks the calling thread for at most five seconds, and any error from
        // joining the loop is swallowed.
        try { _loopTask?.Wait(TimeSpan.FromSeconds(5)); } catch { /* ignore join errors */ }
        _cts.Dispose();
        _cts = null;
        _loopTask = null;
    }

    /// <summary>Trigger an immediate push outside the normal interval.
    /// Call this after any write so the change reaches central without waiting
    /// for the next poll cycle.
    /// Safe to call when the loop is not running (no-op).</summary>
    public void TriggerPush()
    {
        // Signals are not released while stopped, so none pile up to trigger a burst of syncs when
        // the next session starts.
        if (!IsRunning) return;
        _pushSignal.Release();
    }

    // ── Core loop ─────────────────────────────────────────────────────────────

    private async Task SyncLoopAsync(CancellationToken ct)
    {
        // The starting wait is the configured interval; backoff changes this local variable only.
        var wait = _settings.IntervalSeconds; // current wait (grows on failure, resets on success)

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Wait for config interval OR a push signal — whichever comes first.
                await WaitForSignalOrTimeoutAsync(
                    TimeSpan.FromSeconds(wait), ct);

                // Checked again after waking, so a cancellation that arrives alongside a signal
                // does not start another sync.
                if (ct.IsCancellationRequested) break;

                _status.SetSyncing("Syncing...");

                // The school id is narrowed to int for this call.
                var result = await _syncService.SyncSchoolDataAsync(
                    (int)_schoolId, SyncDirection.Both);

                // A success clears the backoff and records the local time of the sync.
                if (result.IsSuccess)
                {
                    wait = _settings.IntervalSeconds; // reset backoff
                    _status.SetIdle(DateTime.Now);
                }
                else
                {
                    // Failure — back off but don't stop
                    wait = Math.Min(wait * 2, MaxBackoffSeconds);
                    // An unreachable or unconfigured remote means offline; anything else is an error.
                    if (result.ErrorMessage?.Contains("reachable") == true ||
                        result.ErrorMessage?.Contains("configured") == true)
                        _status.SetOffline(result.ErrorMessage ?? "Remote unreachable");
                    else
                        _status.SetError(result.ErrorMessage ?? "Sync failed");

                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation during the wait ends the loop without changing the status.
                break;
            }
            catch (Exception ex)
            {
                // An exception from the sync service or the status service is shown as an error
                // and backs off like a failed result.
                _status.SetError(ex.Message);
                // Back off on unexpected errors
                wait = Math.Min(wait * 2, MaxBackoffSeconds);
            }
        }
    }

    private async Task<bool> WaitForSignalOrTimeoutAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Returns true if something signalled us early (e.g. TriggerPush).
        // Returns false if the timeout expired (i.e. the normal poll wait fired).
        var signalled = await _pushSignal.WaitAsync(timeout, ct);
        // Draining means several TriggerPush calls during one sync produce a single extra sync,
        // not one per call.
        if (signalled)
        {
            // Drain any extra signals that queued up.
            while (_pushSignal.CurrentCount > 0) _pushSignal.Wait(0);
        }
        return signalled;
    }

    // ── Triggers ─────────────────────────────────────────────────────────────

    private void OnChangeLogged(object? sender, EventArgs e) => TriggerPush();

    private void OnLogWriteFailed(object? sender, SyncLogFailure failure)
    {
        // The table name comes from the failure; the rest of the message is fixed.
        _status.SetError(
            $"A change to {failure.TableName} could not be queued for synchronisation and will not reach " +
            "other computers. Please contact support before entering more data.");
    }

    // ── Disposable ────────────────────────────────────────────────────────────

    public void Dispose()
    {
        // Handlers are detached before Stop and before the semaphore is disposed, so a late event
        // cannot release a disposed semaphore.
        _syncTracker.ChangeLogged -= OnChangeLogged;
        _syncTracker.LogWriteFailed -= OnLogWriteFailed;

        Stop();
        _pushSignal.Dispose();
    }
}
