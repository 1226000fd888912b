/*
 * Holds the update configuration and reports whether the feed address can be used. Unusable
 * returns the first failing reason, checked in order (switched off, blank address, not an absolute
 * address, not https), or null when all pass. IsConfigured applies the same conditions as a plain
 * true or false, so the two must be kept in step when either changes.
 */
namespace ZalsaRen.Library.Services.Updates;

/// <summary>
///     Spanish: parámetros de las actualizaciones.
/// </summary>
public sealed class UpdateSettings
{
    /// <summary>
    /// Defaults to false, so a new instance stays unusable until updates are switched on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Spanish: dirección del manifiesto. Tiene que ser https.</summary>
    public string FeedUrl { get; set; } = string.Empty;

    public int CheckEveryHours { get; set; } = 6;

    /// <summary>Spanish: carpeta de descarga del instalador.</summary>
    public string? DownloadDirectory { get; set; }

    /// <summary>Spanish: tope de velocidad de descarga.</summary>
    public int MaxKilobytesPerSecond { get; set; } = 256;

    public bool SkipMeteredConnections { get; set; } = true;

    /// <summary>Spanish: si hay una dirección utilizable.</summary>
    public bool IsConfigured
    {
        get
        {
            // Short-circuits in the same order as Unusable, so it is true exactly when Unusable
            // returns null.
            return Enabled
                   && !string.IsNullOrWhiteSpace(FeedUrl)
                   && Uri.TryCreate(FeedUrl, UriKind.Absolute, out var uri)
                   && uri.Scheme == Uri.UriSchemeHttps;
        }
    }

    /// <summary>
    ///     Spanish: null si la configuración es utilizable y, en caso contrario, el motivo.
    /// </summary>
    public string? Unusable()
    {
        if (!Enabled)
        {
            return "Automatic updates are switched off for this installation.";
        }

        if (string.IsNullOrWhiteSpace(FeedUrl))
        {
            return "No update address is configured.";
        }

        // A relative address such as "updates/manifest.json" fails here.
        if (!Uri.TryCreate(FeedUrl, UriKind.Absolute, out var uri))
        {
            return $"The update address '{FeedUrl}' is not a valid address.";
        }

        // Any absolute address with a scheme other than https, such as http, is refused here.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return "The update address must be https. The installer is verified by a hash the address " +
                   "itself supplies, so an address that can be tampered with proves nothing.";
        }

        return null;
    }
}
