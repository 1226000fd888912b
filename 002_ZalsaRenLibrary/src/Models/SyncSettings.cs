/*
 * The SyncSettings section of configuration: which transport carries sync (Basic: none, Direct:
 * straight to the central database over the Remote connection, Api: over HTTP to ApiBaseUrl), this
 * computer's device id, and the pace and size of a sync cycle. Validate is called once at start,
 * with the Remote connection string, and refuses a mode that cannot run.
 */
namespace ZalsaRen.Library.Models;

public class SyncSettings
{
    private bool _remoteMissing;

    public string Mode { get; set; } = "Basic";
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ConflictResolution { get; set; } = "LastWriteWins";
    public int IntervalSeconds { get; set; } = 30;
    public int MaxRetries { get; set; } = 3;
    public int BatchSize { get; set; } = 100;

    public bool IsApiMode => Mode.Equals("Api", StringComparison.OrdinalIgnoreCase);
    public bool IsDirectMode => Mode.Equals("Direct", StringComparison.OrdinalIgnoreCase);

    /// <summary>Api mode, or Direct mode unless Validate found no Remote connection string.</summary>
    public bool IsSyncEnabled => IsApiMode || (IsDirectMode && !_remoteMissing);

    /// <summary>The batch size, with a non-positive setting taken as the default 100.</summary>
    public int EffectiveBatchSize => BatchSize > 0 ? BatchSize : 100;

    public void Validate(string? remoteConnectionString)
    {
        if (!IsApiMode && !IsDirectMode && !Mode.Equals("Basic", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"SyncSettings:Mode '{Mode}' is not one of Basic, Direct or Api.");

        if (IsApiMode && (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var uri)
                          || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)))
            throw new InvalidOperationException("SyncSettings:ApiBaseUrl must be an absolute http or https address in Api mode.");

        _remoteMissing = string.IsNullOrWhiteSpace(remoteConnectionString);
    }
}
