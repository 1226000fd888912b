/*
 * Stand-in for the sync API server that ApiSyncTransport calls, which is not part of this tree: a
 * minimal API on 127.0.0.1 whose routes hand on to the library's own server-side code on the
 * central database (MariaDB here): auth/login to AuthenticationService, sync/* to
 * DirectDbSyncTransport, gallery and photos to PhotoAssetCatalog, with the files in one PhotoFolder
 * per school. A sign-in hands back a random bearer token, kept in memory, that every other route
 * asks for. Settings: ConnectionStrings:Default (the central database, created or brought up to
 * date at start), Photos:Root (where the photo files are kept), --urls (default
 * http://127.0.0.1:5080).
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.MySQL;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Photos;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Photos;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
config["ConnectionStrings:Default"] ??= "Server=127.0.0.1;Port=3306;User ID=zalsaren;Password=zalsaren;Database=zalsaren_central";
// DirectDbSyncTransport reaches the central database by the name "Remote": here it is this server's own.
config["ConnectionStrings:Remote"] ??= config.GetConnectionString("Default");
if (config["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");

builder.Services.AddMySqlDataAccess(config);
builder.Services.AddSingleton(sp => new DirectDbSyncTransport(sp.GetRequiredService<IDataAccess>(), new SyncReplayEngine()));
builder.Services.AddSingleton(sp => new PhotoAssetCatalog(sp.GetRequiredService<IDataAccess>()));
var photoRoot = config["Photos:Root"] ?? Path.Combine(Path.GetTempPath(), "zalsaren-syncapi-photos");
// Each token a sign-in handed back, with the user it signed in.
var sessions = new ConcurrentDictionary<string, string>();

await MySqlDatabaseInitializer.InitializeAsync(config.GetConnectionString("Default")!, Console.WriteLine);
var app = builder.Build();

app.MapPost("/auth/login", async (LoginRequest login, IAuthenticationService auth) =>
{
    var result = await auth.LoginAsync(login.UserName, login.Password);
    if (!result.IsSuccess)
        return Results.Json(new { error = result.ErrorMessage }, statusCode: StatusCodes.Status401Unauthorized);
    if (!result.UserSchools.Any(s => s.SchoolId == login.SchoolId))
        return Results.Json(new { error = "You are not assigned to this school." }, statusCode: StatusCodes.Status403Forbidden);

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = login.UserName;
    return Results.Ok(new { token });
});

// Every other route asks for the token that a sign-in handed back, as "Authorization: Bearer <token>".
var api = app.MapGroup("/").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.TryGetValue(header["Bearer ".Length..], out var userName))
        return Results.Unauthorized();
    context.HttpContext.Items[nameof(UserName)] = userName;
    return await next(context);
});

api.MapGet("/sync/ping", async (DirectDbSyncTransport sync) =>
    await sync.IsAvailableAsync() ? Results.Ok() : Results.StatusCode(StatusCodes.Status503ServiceUnavailable));
api.MapPost("/sync/push", (SyncPushRequest request, DirectDbSyncTransport sync) => sync.PushLogsAsync(request));
api.MapGet("/sync/pull", (long schoolId, string deviceId, long sinceSeq, string since, long sinceId, int maxBatch, DirectDbSyncTransport sync) =>
    sync.FetchLogsAsync(schoolId, deviceId, sinceSeq, ParseTime(since), sinceId, maxBatch));
api.MapPost("/sync/enroll", (DeviceEnrollRequest request, DirectDbSyncTransport sync) => sync.EnrollDeviceAsync(request));
api.MapGet("/sync/snapshot/{schoolId}/manifest", async (long schoolId, DirectDbSyncTransport sync) =>
    await sync.FetchSnapshotManifestAsync(schoolId) is { } manifest ? Results.Ok(manifest) : Results.NoContent());
api.MapGet("/sync/snapshot/{schoolId}/tables/{tableName}", (long schoolId, string tableName, long afterId, int maxRows, DirectDbSyncTransport sync) =>
    sync.FetchSnapshotPageAsync(schoolId, tableName, afterId, maxRows));
api.MapGet("/sync/snapshot/{schoolId}/rowstate", (long schoolId, string? afterTable, long afterEntityId, int maxRows, DirectDbSyncTransport sync) =>
    sync.FetchSnapshotRowStateAsync(schoolId, afterTable ?? "", afterEntityId, maxRows));
api.MapGet("/sync/snapshot/{schoolId}/watermarks", (long schoolId, DirectDbSyncTransport sync) => sync.FetchIdWatermarksAsync(schoolId));
api.MapPost("/sync/usernames/reserve", (UserNameReservationRequest request, DirectDbSyncTransport sync) => sync.ReserveUserNameAsync(request));

api.MapGet("/gallery", (long schoolId, long sinceSeq, int max, PhotoAssetCatalog catalog, CancellationToken ct) =>
    catalog.ChangesSinceAsync(schoolId, sinceSeq, max, ct));
api.MapGet("/photos/{schoolId}/{category}/{fileName}", async (long schoolId, string category, string fileName, CancellationToken ct) =>
    Folder(schoolId) is var folder && folder.Exists(category, fileName)
        ? Results.Bytes(await folder.ReadAsync(category, fileName, ct), "application/octet-stream")
        : Results.NotFound());
// The bytes are staged first and take the file's name only once the catalogue has applied the write.
api.MapPut("/photos/{schoolId}/{category}/{fileName}", async (long schoolId, string category, string fileName, string changedAtUtc,
    HttpContext http, PhotoAssetCatalog catalog, CancellationToken ct) =>
{
    using var body = new MemoryStream();
    await http.Request.Body.CopyToAsync(body, ct);
    var content = body.ToArray();
    var folder = Folder(schoolId);
    var changedAt = ParseTime(changedAtUtc);
    var staged = await folder.StageAsync(category, fileName, content, ct);
    try
    {
        var result = await catalog.RecordSavedAsync(schoolId, category, fileName, PhotoFolder.Hash(content), content.Length,
            changedAt, UserName(http), ct);
        if (result.Outcome == PhotoWriteOutcome.Applied)
            folder.CommitStaged(staged, category, fileName, changedAt);
        return Written(result);
    }
    finally
    {
        PhotoFolder.DiscardStaged(staged);
    }
});
api.MapDelete("/photos/{schoolId}/{category}/{fileName}", async (long schoolId, string category, string fileName, string changedAtUtc,
    HttpContext http, PhotoAssetCatalog catalog, CancellationToken ct) =>
{
    var result = await catalog.RecordDeletedAsync(schoolId, category, fileName, ParseTime(changedAtUtc), UserName(http), ct);
    if (result.Outcome == PhotoWriteOutcome.Applied)
        Folder(schoolId).Delete(category, fileName);
    return Written(result);
});

app.Run();

PhotoFolder Folder(long schoolId) => new(Path.Combine(photoRoot, schoolId.ToString(CultureInfo.InvariantCulture)));

// ApiSyncTransport sends its times in the round-trip ("O") form.
static DateTime ParseTime(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

static string UserName(HttpContext http) => (string)http.Items[nameof(UserName)]!;

// A write that a newer one already superseded answers 409 with the row as it stands.
static IResult Written(PhotoWriteResult result) => result.Outcome == PhotoWriteOutcome.SkippedStale
    ? Results.Json(result, statusCode: StatusCodes.Status409Conflict)
    : Results.Ok(result);

record LoginRequest(string UserName, string Password, long SchoolId);
