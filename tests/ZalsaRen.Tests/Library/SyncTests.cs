/*
 * Library jobs: sync between devices through the central database (Direct) and through
 * the sync API stand-in (Api, with photos), the background worker, the diagnostics of rejected and parked changes, and a new device's bootstrap
 * from the server's snapshot. The desktop's restore from the server and the Settings sync
 * section's problems, resend and retry make the calls of the bootstrap and the diagnostics.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Photos;
using ZalsaRen.Windows.ViewModels.Forms;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Runs sync scenarios between LocalSchool devices and a central database created with a school
/// already in it. The devices sync either through the Direct setting or through the Api setting,
/// which points at a SyncApi server process. Each device has its own local database and writer
/// ordinal. A change reaches another device only through SyncSchoolDataAsync or the background
/// worker. Assertions compare pushed and pulled counts, the departments on each side, and the sync
/// service's problem and backlog reports. The bootstrap part needs its calls in order: seed the id
/// sequence, probe for a manifest, then restore with that manifest.
/// </summary>
public class SyncTests
{
    /// <summary>
    /// Uses the code as the name as well, since only codes are compared.
    /// </summary>
    private static Department Department(string code) => new() { DepartmentCode = code, DepartmentName = code };

    /// <summary>
    /// Sorted by code, so the checks do not depend on which device inserted first.
    /// </summary>
    private static IEnumerable<string> DepartmentCodes(LocalSchool device) =>
        device.Query<string>("SELECT DepartmentCode FROM departments ORDER BY DepartmentCode");

    /// <summary>
    /// Keeps every progress report in order, so the test can check that the departments table was
    /// reported.
    /// </summary>
    private sealed class Steps : IProgress<BootstrapProgress>
    {
        public List<BootstrapProgress> Seen { get; } = [];
        public void Report(BootstrapProgress value) => Seen.Add(value);
    }

    [Fact]
    public async Task DirectSync_CarriesChangesBetweenDevices_AndANewDeviceBootstrapsFromTheServer()
    {
        using var central = CentralDatabase.WithSchool("sync_direct");
        // Device A is ordinal 1, and device B below is ordinal 2.
        using var a = new LocalSchool(settings: central.Direct(), ordinal: 1);
        await a.Get<IDepartmentRepository>().InsertDepartmentAsync(1, Department("SCI"));
        var firstA = await a.Get<ISynchronizationService>().SyncSchoolDataAsync(1);
        using var b = new LocalSchool(settings: central.Direct(), ordinal: 2);
        await b.Get<IDepartmentRepository>().InsertDepartmentAsync(1, Department("ART"));
        var firstB = await b.Get<ISynchronizationService>().SyncSchoolDataAsync(1);
        var secondA = await a.Get<ISynchronizationService>().SyncSchoolDataAsync(1);

        Assert.Equal((1, 1), (firstA.RecordsPushed, firstA.RecordsPulled)); // its department out, the school in
        // B pushes ART and pulls two records: the school and A's SCI.
        Assert.Equal((1, 2), (firstB.RecordsPushed, firstB.RecordsPulled));
        // A has nothing new to push and pulls only B's ART.
        Assert.Equal((0, 1), (secondA.RecordsPushed, secondA.RecordsPulled));
        Assert.Equal(new[] { "ART", "SCI" }, DepartmentCodes(a));
        Assert.Equal(new[] { "ART", "SCI" }, DepartmentCodes(b));
        // Each device that has synced has a registry row, so there are two devices for school 1.
        Assert.Equal(2, central.Scalar<long>("SELECT COUNT(*) FROM deviceregistry WHERE SchoolId = 1"));

        // App.OfferRestoreFromServer: the id counters first, then what RestoreFromServerViewModel probes and copies.
        using var c = new LocalSchool(settings: central.Direct(), ordinal: 3);
        var bootstrap = c.Get<SyncBootstrapService>();
        await bootstrap.SeedIdSequenceFromServerAsync(1);
        var manifest = (await bootstrap.ProbeAsync(1))!;
        var steps = new Steps();
        // The progress sink collects a report for each table copied.
        var restored = await bootstrap.RestoreAsync(1, manifest, steps, CancellationToken.None);
        Assert.True(restored.Succeeded, restored.Error);
        Assert.Equal(new[] { "ART", "SCI" }, DepartmentCodes(c));
        // The restore copies exactly the manifest's row count and ends at its watermark.
        Assert.Equal((manifest.TotalRows, manifest.WatermarkSeq), (restored.RowsCopied, restored.WatermarkSeq));
        Assert.Contains(steps.Seen, s => s.TableName == "departments");
        Assert.False(await new RestoreFromServerViewModel(bootstrap, c.Get<ISchoolContext>()).PrepareAsync()); // nothing left to copy
        c.Execute("UPDATE syncbootstrap SET Status = 'Failed' WHERE SchoolId = 1"); // a seed that stopped part-way is offered again
        Assert.NotNull(await bootstrap.ProbeAsync(1));
    }

    [Fact] // Api transport
    public async Task ApiSync_SignsIn_AndCarriesChangesAndPhotosThroughTheServer()
    {
        using var central = CentralDatabase.WithSchool("sync_api");
        // The server's admin row gets the hash of the same password that the devices use to sign
        // in.
        var (hash, salt) = PasswordHasher.Hash(LocalSchool.AdminPassword);
        central.Execute("""
            UPDATE academicyears SET IsCurrent = 1, IsRegistered = 1 WHERE Id = 3;
            INSERT INTO schoolregistration (Id, SchoolId, AcademicYearId, IsRegistered, IsActive) VALUES (10, 1, 3, 1, 1);
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, IsActive) VALUES (1, 'admin', @hash, @salt, 1);
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool, WriterOrdinal) VALUES (1, 1, 1, 3, 1, 1, 1);
            """, new { hash, salt });
        // Port 0 lets the system choose a free port, which is read back through server.Url. The
        // photo root is a new empty folder.
        using var server = new StubServer("SyncApi", "--urls", "http://127.0.0.1:0", "--ConnectionStrings:Default", central.ConnectionString, "--Photos:Root", StubServer.NewFolder());
        // Each device gets the Api mode and the running server's address.
        Dictionary<string, string?> Api() => new() { ["SyncSettings:Mode"] = "Api", ["SyncSettings:ApiBaseUrl"] = server.Url };

        using var a = new LocalSchool(settings: Api());
        var transport = (ApiSyncTransport)a.Get<ISyncTransport>();
        // Without a sign-in, the transport reports that it is unavailable.
        Assert.False(await transport.IsAvailableAsync()); // not signed in yet
        Assert.False(await transport.AuthenticateAsync("admin", "wrong", 1));
        // A refused sign-in leaves the server's message in LastAuthError.
        Assert.Equal("Invalid username or password.", transport.LastAuthError);
        Assert.True(await transport.AuthenticateAsync("admin", LocalSchool.AdminPassword, 1));
        await a.Get<IDepartmentRepository>().InsertDepartmentAsync(1, Department("SCI"));
        // The photo is written on device A before the sync, so it travels with that sync.
        await a.Get<PhotoFolder>().WriteAsync("StudentPhotos", "61.jpg", [1, 2, 3, 4]);
        var sent = await a.Get<ISynchronizationService>().SyncSchoolDataAsync(1);
        Assert.True(sent.IsSuccess, sent.ErrorMessage);
        Assert.Equal(1, sent.RecordsPushed);

        using var b = new LocalSchool(settings: Api(), ordinal: 2);
        Assert.True(await ((ApiSyncTransport)b.Get<ISyncTransport>()).AuthenticateAsync("admin", LocalSchool.AdminPassword, 1));
        var received = await b.Get<ISynchronizationService>().SyncSchoolDataAsync(1);
        Assert.True(received.IsSuccess, received.ErrorMessage);
        Assert.Equal(new[] { "SCI" }, DepartmentCodes(b));
        // B receives the photo byte for byte in its own photo folder, carried through the server.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(b.Get<PhotoFolder>().PathFor("StudentPhotos", "61.jpg")));
    }

    [Fact]
    public async Task SyncWorker_PushesALoggedChange_AndBasicModeStaysOff()
    {
        using var central = CentralDatabase.WithSchool("sync_worker");
        // A device with no sync settings starts the worker, but its status stays Disabled.
        using (var basic = new LocalSchool())
        {
            basic.Get<ISyncWorker>().Start(1);
            Assert.Equal(SyncStatusState.Disabled, basic.Get<ISyncStatusService>().State);
        }
        using var device = new LocalSchool(settings: central.Direct());
        var worker = device.Get<ISyncWorker>();
        worker.Start(1);
        await device.Get<IDepartmentRepository>().InsertDepartmentAsync(1, Department("SCI"));

        // Polls up to 100 times, 100 ms apart (about ten seconds), because the worker pushes the
        // logged change on its own schedule.
        for (var i = 0; i < 100 && central.Scalar<long>("SELECT COUNT(*) FROM departments") == 0; i++) await Task.Delay(100);
        worker.Stop();
        Assert.Equal("SCI", central.Scalar<string>("SELECT DepartmentCode FROM departments"));
        Assert.Equal("Sync", device.Get<ISyncStatusService>().ModeName);
    }

    [Fact]
    public async Task RejectedAndParkedChanges_AreExplained_RetriedAndResent()
    {
        using var central = CentralDatabase.WithSchool("sync_problems");
        // With maxRetries set to 1, the first failed push is already given up on.
        using var device = new LocalSchool(settings: central.Direct(maxRetries: "1"));
        const long badId = 1_010_000_500;
        // The payload has a Bogus column that the central departments table lacks, so the server
        // rejects this change.
        await device.Get<ISyncTracker>().LogChangeAsync("departments", "INSERT", 1, badId,
            new { Id = badId, SchoolId = 1, DepartmentCode = "BAD", DepartmentName = "Bad", Bogus = 1 });
        // A change from another device with an unknown Nonsense column and ServerSeq 100. The
        // device cannot apply it when pulling, so it is parked.
        central.Execute("""
            INSERT INTO synchronizationlogs (Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL, SourceDeviceId, CreatedAt, ServerSeq)
            VALUES (1000000001, 1, 1000000001, 'departments', 'INSERT', '{"Id":1000000001,"SchoolId":1,"Nonsense":1}', 'other', NOW(6), 100)
            """);
        var sync = device.Get<ISynchronizationService>();
        await sync.SyncSchoolDataAsync(1);

        // Only the rejected push is listed as a problem, and its single retry is already spent.
        var problem = Assert.Single(await sync.GetProblemsAsync(1));
        Assert.True(problem.IsGivenUpOn);
        // A change that was given up on still counts as pending for its row.
        Assert.True(await sync.IsChangePendingAsync(1, "departments", badId));
        var explained = SyncProblemExplainer.Describe(problem.EntityName, problem.ErrorMessage!);
        Assert.StartsWith("The server does not recognise part of this", explained);
        // Resending fails again and returns the same explanation that Describe gives.
        Assert.Equal(new SyncResendOutcome(false, explained), await sync.ResendAsync(1, problem.LogId));
        var backlog = await sync.GetBacklogAsync(1);
        // The backlog counts the rejected push as failed and the parked pull as quarantined.
        Assert.Equal((1, 1), (backlog.FailedPush, backlog.Quarantined));
        Assert.Equal(1000000001, Assert.Single(await device.Get<SyncQuarantine>().DescribeStuckAsync(1)).EntityId);

        Assert.Equal(2, await sync.RetryStalledAsync(1)); // the rejected change and the parked one
        // After the retry, the rejected change is pending again and none is left failed.
        Assert.Equal((1, 0), ((await sync.GetBacklogAsync(1)).PendingPush, (await sync.GetBacklogAsync(1)).FailedPush));
    }
}
