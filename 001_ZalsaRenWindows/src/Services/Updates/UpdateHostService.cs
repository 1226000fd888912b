/*
 * Schedules update checks through the coordinator. Start checks the settings and, when they are
 * usable, sets a timer for a first check three minutes later and then repeats at a clamped
 * interval. It also watches for the network becoming available. Every trigger, whether timer,
 * regained network or a direct RunAsync call, is skipped when offline or, if configured, on a
 * metered connection. Otherwise it calls CheckAndFetchAsync with one shared cancellation token,
 * which Dispose cancels.
 */
using ZalsaRen.Library.Services.Updates;

namespace ZalsaRen.Windows.Services.Updates;

using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

/// <summary>
/// Runs the <see cref="UpdateCoordinator"/> in the background.
///
/// - One first check shortly after start-up.
/// - Then every <see cref="UpdateSettings.CheckEveryHours"/> hours.
/// - And on demand when the network comes back, instead of waiting for the
///   next tick.
///
/// Never installs anything.
/// </summary>
public sealed class UpdateHostService : IDisposable
{
    private readonly UpdateCoordinator _coordinator;
    private readonly UpdateSettings _settings;
    private readonly ILogger<UpdateHostService>? _logger;
    /// <summary>
    /// Stays null unless Start found usable settings.
    /// </summary>
    private Timer? _timer;
    private bool _started;
    /// <summary>
    /// Shared by the network delay and every check, so a single Cancel in Dispose stops all of
    /// them.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// The first check goes out this long after start-up.
    /// </summary>
    private static readonly TimeSpan FirstCheckAfter = TimeSpan.FromMinutes(3);

    public UpdateHostService(
        UpdateCoordinator coordinator,
        UpdateSettings settings,
        ILogger<UpdateHostService>? logger = null)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger;
    }

    public UpdateStatus Status => _coordinator.Status;

    /// <summary>
    /// Handlers are stored on the coordinator itself and raised on whatever thread it raises them.
    /// This class does not marshal them to the UI thread.
    /// </summary>
    public event EventHandler<UpdateStatus>? Changed
    {
        add => _coordinator.Changed += value;
        remove => _coordinator.Changed -= value;
    }

    /// <summary>
    /// Call once. Nothing here blocks start-up.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        // Set before the settings check, so a later Start never retries even if updates were off
        // the first time.
        _started = true;

        var inert = _settings.Unusable();
        // A non-null reason is logged and leaves the service idle, with no timer and no network
        // subscription. A manual RunAsync can still run a check.
        if (inert != null)
        {
            _logger?.LogInformation("UPDATES_OFF: {Reason}", inert);
            return;
        }

        // Clamped to 1–168 hours: 0 becomes 1 hour, 500 becomes 168 hours, and 24 stays 24.
        var every = TimeSpan.FromHours(Math.Clamp(_settings.CheckEveryHours, 1, 168));
        _timer = new Timer(_ => Tick(), null, FirstCheckAfter, every);

        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;

        _logger?.LogInformation(
            "UPDATES_ON: first check in {First}, then every {Every}h, limited to {Limit} KB/s.",
            FirstCheckAfter, every.TotalHours, _settings.MaxKilobytesPerSecond);
    }

    private void OnNetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Only a change to available triggers a check. Losing the network is ignored.
        if (!e.IsAvailable) return;

        // Give the network a moment to finish settling.
        _ = Task.Run(async () =>
        {
            try
            {
                // The delay observes the stopping token, so a Dispose during the 20 seconds ends
                // it with OperationCanceledException, which is swallowed.
                await Task.Delay(TimeSpan.FromSeconds(20), _stopping.Token);
                await RunAsync();
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// The timer callback discards the task. RunAsync catches every exception itself, so nothing
    /// goes unobserved.
    /// </summary>
    private void Tick() => _ = RunAsync();

    /// <summary>
    /// One check, for a button. Safe to call whenever.
    /// </summary>
    public async Task<UpdateStatus> RunAsync()
    {
        // After Dispose has cancelled, the last known status is returned without a check.
        if (_stopping.IsCancellationRequested) return _coordinator.Status;
        if (!IsWorthTrying()) return _coordinator.Status;

        try
        {
            return await _coordinator.CheckAndFetchAsync(_stopping.Token);
        }
        catch (OperationCanceledException)
        {
            return _coordinator.Status;
        }
        catch (Exception ex)
        {
            // Backstop: this runs from timers and background tasks, so nothing
            // may escape from here.
            _logger?.LogDebug(ex, "UPDATE_TICK_FAILED");
            return _coordinator.Status;
        }
    }

    private bool IsWorthTrying()
    {
        // This reports whether any network interface is up, not whether the update server can be
        // reached.
        if (!NetworkInterface.GetIsNetworkAvailable()) return false;

        if (_settings.SkipMeteredConnections && IsMetered())
        {
            _logger?.LogDebug("UPDATE_SKIPPED: the connection is metered.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when Windows reports a data-capped or costed connection.
    /// The WinRT network information type is resolved at runtime, so no
    /// compile-time reference to the Windows SDK projection is needed; where
    /// it cannot be resolved the method returns false.
    /// </summary>
    private static bool IsMetered()
    {
        try
        {
            // If the type cannot be resolved, every ?. step yields null and costType ends as null,
            // giving false. Only the "Variable" and "OverDataLimit" cost types count as metered.
            var niqType = Type.GetType(
                "Windows.Networking.Connectivity.NetworkInformation, Windows, ContentType=WindowsRuntime");
            var profile = niqType?.GetMethod("GetInternetConnectionProfile")?.Invoke(null, null);
            var cost = profile?.GetType().GetMethod("GetConnectionCost")?.Invoke(profile, null);
            var costType = cost?.GetType().GetProperty("NetworkCostType")?.GetValue(cost)?.ToString();
            return costType == "Variable" || costType == "OverDataLimit";
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Unsubscribes first so no new network-triggered runs start. It then cancels pending
        // delays and checks, stops the timer, and finally releases the token source.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        try { _stopping.Cancel(); } catch { }
        _timer?.Dispose();
        _stopping.Dispose();
    }
}
