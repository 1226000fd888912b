/*
 * Carries sync over HTTP to the sync API at SyncSettings.ApiBaseUrl, for a central server that is
 * reached over the internet rather than the school's network. Each ISyncTransport call is one
 * request with a JSON body or query and a JSON answer of the same types DirectDbSyncTransport
 * takes and gives; the photo calls go to /photos and /gallery. AuthenticateAsync signs in once
 * after the local sign-in and keeps the bearer token the server hands back, which every later
 * request carries; a refused sign-in leaves its reason in LastAuthError. A status that is not a
 * success throws HttpRequestException with that status, for the caller to count as a failure.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Photos;
using ZalsaRen.Library.Services.Photos;

namespace ZalsaRen.Library.Services;

public sealed class ApiSyncTransport : ISyncTransport, IAuthenticatedSyncTransport, IPhotoTransport
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private string? _token;

    public ApiSyncTransport(HttpClient http, SyncSettings settings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        ArgumentNullException.ThrowIfNull(settings);
        // A trailing slash makes every route resolve below the base path rather than beside it.
        _baseUri = new Uri(settings.ApiBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
    }

    /// <summary>Why the last sign-in failed; null after a successful one.</summary>
    public string? LastAuthError { get; private set; }

    // ---------------------------------------------------------------
    // Sign-in
    // ---------------------------------------------------------------

    public async Task<bool> AuthenticateAsync(string userName, string password, long schoolId)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "auth/login",
                JsonContent.Create(new { userName, password, schoolId }, options: Json), CancellationToken.None);
            var body = await response.Content.ReadAsStringAsync();
            var token = response.IsSuccessStatusCode ? Field(body, "token") : null;

            _token = string.IsNullOrEmpty(token) ? null : token;
            LastAuthError = _token is not null
                ? null
                : Field(body, "error") ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            return _token is not null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _token = null;
            LastAuthError = ex.Message;
            return false;
        }
    }

    /// <summary>One string property of a JSON object, or null when the body is not such an object.</summary>
    private static string? Field(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------
    // ISyncTransport
    // ---------------------------------------------------------------

    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "sync/ping", null, CancellationToken.None);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public Task<SyncPushResponse> PushLogsAsync(SyncPushRequest request) =>
        PostAsync<SyncPushResponse>("sync/push", request);

    public Task<SyncPullResponse> FetchLogsAsync(long schoolId, string deviceId, long sinceSeq, DateTime since, long sinceId, int maxBatch) =>
        GetAsync<SyncPullResponse>(
            $"sync/pull?schoolId={schoolId}&deviceId={Uri.EscapeDataString(deviceId)}&sinceSeq={sinceSeq}" +
            $"&since={Uri.EscapeDataString(since.ToString("O", CultureInfo.InvariantCulture))}&sinceId={sinceId}&maxBatch={maxBatch}");

    public Task<DeviceEnrollResponse> EnrollDeviceAsync(DeviceEnrollRequest request) =>
        PostAsync<DeviceEnrollResponse>("sync/enroll", request);

    /// <summary>Null when the server answers 204: it holds nothing for this school.</summary>
    public async Task<SnapshotManifest?> FetchSnapshotManifestAsync(long schoolId)
    {
        using var response = await SendAsync(HttpMethod.Get, $"sync/snapshot/{schoolId}/manifest", null, CancellationToken.None);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        return await ReadAsync<SnapshotManifest>(response, CancellationToken.None);
    }

    /// <summary>The rows' values arrive as JsonElement, which SyncReplayEngine.NormalizeValue resolves.</summary>
    public Task<SnapshotPage> FetchSnapshotPageAsync(long schoolId, string tableName, long afterId, int maxRows) =>
        GetAsync<SnapshotPage>($"sync/snapshot/{schoolId}/tables/{Uri.EscapeDataString(tableName)}?afterId={afterId}&maxRows={maxRows}");

    public async Task<IReadOnlyList<SnapshotRowState>> FetchSnapshotRowStateAsync(long schoolId, string afterTable, long afterEntityId, int maxRows) =>
        await GetAsync<List<SnapshotRowState>>(
            $"sync/snapshot/{schoolId}/rowstate?afterTable={Uri.EscapeDataString(afterTable ?? "")}&afterEntityId={afterEntityId}&maxRows={maxRows}");

    public Task<IdWatermarkResponse> FetchIdWatermarksAsync(long schoolId) =>
        GetAsync<IdWatermarkResponse>($"sync/snapshot/{schoolId}/watermarks");

    /// <summary>Fails closed, as the direct transport does: an unreachable server refuses with Offline.</summary>
    public async Task<UserNameReservationResponse> ReserveUserNameAsync(UserNameReservationRequest request)
    {
        try
        {
            return await PostAsync<UserNameReservationResponse>("sync/usernames/reserve", request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new UserNameReservationResponse { Reserved = false, Reason = "Offline" };
        }
    }

    // ---------------------------------------------------------------
    // IPhotoTransport
    // ---------------------------------------------------------------

    public Task<PhotoChangesResponse> FetchPhotoChangesAsync(long schoolId, long sinceSeq, int max, CancellationToken ct = default) =>
        GetAsync<PhotoChangesResponse>($"gallery?schoolId={schoolId}&sinceSeq={sinceSeq}&max={max}", ct);

    public async Task<byte[]> DownloadPhotoAsync(long schoolId, string category, string fileName, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, PhotoRoute(schoolId, category, fileName), null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<PhotoWriteResult> UploadPhotoAsync(long schoolId, string category, string fileName, byte[] content,
        DateTime changedAtUtc, CancellationToken ct = default)
    {
        var bytes = new ByteArrayContent(content);
        bytes.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await SendAsync(HttpMethod.Put, PhotoRoute(schoolId, category, fileName, changedAtUtc), bytes, ct);
        return await ReadWriteResultAsync(response, ct);
    }

    public async Task<PhotoWriteResult> DeletePhotoAsync(long schoolId, string category, string fileName,
        DateTime changedAtUtc, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, PhotoRoute(schoolId, category, fileName, changedAtUtc), null, ct);
        return await ReadWriteResultAsync(response, ct);
    }

    /// <summary>200 and 409 SupersededWrite both carry the row as the server holds it; anything else throws.</summary>
    private static async Task<PhotoWriteResult> ReadWriteResultAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.StatusCode == HttpStatusCode.Conflict)
            return await response.Content.ReadFromJsonAsync<PhotoWriteResult>(Json, ct)
                   ?? throw new HttpRequestException("The server sent an empty answer.", null, response.StatusCode);
        return await ReadAsync<PhotoWriteResult>(response, ct);
    }

    private static string PhotoRoute(long schoolId, string category, string fileName, DateTime? changedAtUtc = null) =>
        $"photos/{schoolId}/{Uri.EscapeDataString(category)}/{Uri.EscapeDataString(fileName)}" +
        (changedAtUtc is { } at ? "?changedAtUtc=" + Uri.EscapeDataString(at.ToString("O", CultureInfo.InvariantCulture)) : "");

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, route)) { Content = content };
        if (_token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return await _http.SendAsync(request, ct);
    }

    private async Task<T> GetAsync<T>(string route, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, route, null, ct);
        return await ReadAsync<T>(response, ct);
    }

    private async Task<T> PostAsync<T>(string route, object body)
    {
        using var response = await SendAsync(HttpMethod.Post, route, JsonContent.Create(body, body.GetType(), options: Json), CancellationToken.None);
        return await ReadAsync<T>(response, CancellationToken.None);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, ct)
               ?? throw new HttpRequestException("The server sent an empty answer.", null, response.StatusCode);
    }
}
