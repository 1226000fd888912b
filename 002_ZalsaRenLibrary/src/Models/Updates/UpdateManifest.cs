/*
 * The manifest the update feed serves as JSON: the version on offer, where its installer is, the
 * installer's SHA-256 and size, the oldest version still allowed to sync, and the publisher's
 * mandatory and paused flags. FromJson gives null for a body that cannot be read as one.
 */
using System.Text.Json;

namespace ZalsaRen.Library.Models.Updates;

public sealed class UpdateManifest
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public string Version { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public long SizeBytes { get; set; }
    public string? MinimumSupported { get; set; }
    public bool Mandatory { get; set; }
    public bool Paused { get; set; }

    public static UpdateManifest? FromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<UpdateManifest>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
