/*
 * Checks the update feed and turns its manifest into an UpdateDecision. CheckAsync first asks the
 * settings whether the feed may be contacted. It then fetches the manifest over HTTP with caching
 * disabled and passes the parsed result to Decide. Every failure except cancellation becomes a
 * "nothing to do" decision carrying a reason. Decide runs its checks in a fixed order: unreadable
 * manifest, bad version, paused, missing download or checksum, minimum supported version, and
 * finally the comparison with the offered version and the mandatory flag.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Models.Updates;

namespace ZalsaRen.Library.Services.Updates;

/// <summary>
///     Spanish: comprueba y decide. Nada de la interfaz está aquí.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly HttpClient _http;
    private readonly UpdateSettings _settings;
    private readonly ILogger<UpdateService>? _logger;
    /// <summary>
    /// Called at the start of every check, so each decision uses the installed version as it is at
    /// that moment.
    /// </summary>
    private readonly Func<ReleaseVersion> _installedVersion;

    public UpdateService(
        HttpClient http,
        UpdateSettings settings,
        Func<ReleaseVersion> installedVersion,
        ILogger<UpdateService>? logger = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _installedVersion = installedVersion ?? throw new ArgumentNullException(nameof(installedVersion));
        _logger = logger;
    }

    public async Task<UpdateDecision> CheckAsync(CancellationToken ct = default)
    {
        // Read before any other step so that even a refusal or failure decision reports the
        // installed version.
        var installed = _installedVersion();

        // A non-null reason means the feed is never contacted, and the reason becomes the
        // decision's message.
        var block = _settings.Unusable();
        if (block is not null)
        {
            return UpdateDecision.Nothing(installed, block);
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _settings.FeedUrl);

            // El manifiesto se pide sin caché para recibir siempre la versión más reciente.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

            using var response = await _http.SendAsync(request, ct);

            // A failing status such as 503 yields a "nothing" decision that quotes the numeric
            // code.
            if (!response.IsSuccessStatusCode)
            {
                return UpdateDecision.Nothing(
                    installed,
                    $"The update server answered {(int)response.StatusCode}. This will be tried again later.");
            }

            var body = await response.Content.ReadAsStringAsync(ct);
            // Decide itself handles a null manifest, so there is no null check here.
            return Decide(UpdateManifest.FromJson(body), installed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown so that cancellation reaches the caller instead of being reported as an
            // unreachable server.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error is logged only at debug level and reported to the user as an
            // unreachable server.
            _logger?.LogDebug(ex, "UPDATE_CHECK_FAILED: {Feed}", _settings.FeedUrl);
            return UpdateDecision.Nothing(installed, "The update server could not be reached.");
        }
    }

    /// <summary>
    ///     Spanish: función pura: recibe el manifiesto y la versión y devuelve la decisión, sin red ni disco, por tanto se prueba entera.
    /// </summary>
    public UpdateDecision Decide(UpdateManifest? manifest, ReleaseVersion installed)
    {
        if (manifest is null)
        {
            return UpdateDecision.Nothing(installed, "The update server sent something this version cannot read.");
        }

        if (!ReleaseVersion.TryParse(manifest.Version, out var offered))
        {
            return UpdateDecision.Nothing(
                installed,
                $"The update server offered '{manifest.Version}', which is not a version number.");
        }

        // Checked before the download and minimum-version checks, so a paused release always
        // reports UpToDate, even without a URL and even if the installed version is below the
        // minimum.
        if (manifest.Paused)
        {
            return new UpdateDecision(
                UpdateAction.UpToDate, installed, offered, manifest,
                "An update exists but has been withheld by the publisher. Nothing will be downloaded.");
        }

        // Una versión sin descarga o sin suma de comprobación no se puede verificar.
        if (string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            return UpdateDecision.Nothing(
                installed,
                $"Version {offered} is listed without a download or a checksum, so it cannot be verified.");
        }

        // The minimum counts only if it parses; an unreadable value is ignored. With installed
        // 2.0, minimum 2.1 and offered 2.3, the result is Required even when Mandatory is false,
        // because this check runs before the offered-version comparison.
        if (ReleaseVersion.TryParse(manifest.MinimumSupported, out var mustAtLeast) && installed < mustAtLeast)
        {
            return new UpdateDecision(
                UpdateAction.Required, installed, offered, manifest,
                $"This computer is on version {installed}, and version {mustAtLeast} is now the oldest " +
                $"that can exchange records with the school's other computers. It must be updated.");
        }

        // Equal or newer is UpToDate; the message tells the cases apart, so installed 3.1 against
        // offered 3.0 reads as newer.
        if (installed >= offered)
        {
            return new UpdateDecision(
                UpdateAction.UpToDate, installed, offered, manifest,
                installed > offered
                    ? $"This computer is on version {installed}, which is newer than the {offered} on offer."
                    : "This computer is up to date.");
        }

        // Reached only when the offered version is newer; the Mandatory flag alone chooses
        // Required over Available.
        return manifest.Mandatory
            ? new UpdateDecision(
                UpdateAction.Required, installed, offered, manifest,
                $"Version {offered} is a required update.")
            : new UpdateDecision(
                UpdateAction.Available, installed, offered, manifest,
                $"Version {offered} is available.");
    }
}
