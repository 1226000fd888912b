/*
 * Library jobs L23, L25-L27: Direct sync between devices through the central database, the
 * background worker, the diagnostics of rejected and parked changes, and a new device's bootstrap
 * from the server's snapshot.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

public class SyncTests
{
    private static CentralDatabase CentralWithSchool(string name)
    {
        var central = new CentralDatabase(name);
        using var scope = central.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ISchoolRepository>().InsertSchoolAsync(
            new School { SchoolCode = "TST01", SchoolName = "Test School", Level = "Secondary", IsActive = true }).GetAwaiter().GetResult();
        return central;
    }

    private static Dictionary<string, string?> Direct(CentralDatabase central, string maxRetries = "3") => new()
    {
        ["SyncSettings:Mode"] = "Direct", ["ConnectionStrings:Remote"] = central.ConnectionString, ["SyncSettings:MaxRetries"] = maxRetries,
    };

    private static Department Department(string code) => new() { DepartmentCode = code, DepartmentName = code };

    private static IEnumerable<string> DepartmentCodes(LocalSchool device) =>
        device.Query<string>("SELECT DepartmentCode FROM departments ORDER BY DepartmentCode");

    [Fact] // L23, L27
    public async Task DirectSync_CarriesChangesBetweenDevices_AndANewDeviceBootstrapsFromTheServer()
    {
        using var central = CentralWithSchool("sync_direct");
        using var a = new LocalSchool(settings: Direct(central), ordinal: 1);
        await a.Get<IDepartmentRepository>().InsertDepartmentAsync(1, Department("SCI"));
        var firstA = await a.Get<ISynchronizationService>().SyncSchoolDataAsync(1);
        using var b = new LocalSchool(settings: Direct(central), ordinal: 2);
        await b.Get<IDepartmentRepository>().InsertDepartmentAsync(1, Department("ART"));
        var firstB = await b.Get<ISynchronizationService>().SyncSchoolDataAsync(1);
        var secondA = await a.Get<ISynchronizationService>().SyncSchoolDataAsync(1);

        Assert.Equal((1, 1), (firstA.RecordsPushed, firstA.RecordsPulled)); // its department out, the school in
        Assert.Equal((1, 2), (firstB.RecordsPushed, firstB.RecordsPulled));
        Assert.Equal((0, 1), (secondA.RecordsPushed, secondA.RecordsPulled));
        Assert.Equal(new[] { "ART", "SCI" }, DepartmentCodes(a));
        Assert.Equal(new[] { "ART", "SCI" }, DepartmentCodes(b));
        Assert.Equal(2, central.Scalar<long>("SELECT COUNT(*) FROM deviceregistry WHERE SchoolId = 1"));

        using var c = new LocalSchool(settings: Direct(central), ordinal: 3);
        var bootstrap = c.Get<SyncBootstrapService>();
        var manifest = await bootstrap.ProbeAsync(1);
        var restored = await bootstrap.RestoreAsync(1, manifest!);
        Assert.True(restored.Succeeded, restored.Error);
        Assert.Equal(new[] { "ART", "SCI" }, DepartmentCodes(c));
        Assert.Equal(manifest!.WatermarkSeq, restored.WatermarkSeq);
    }

    [Fact] // L25
    public async Task SyncWorker_PushesALoggedChange_AndBasicModeStaysOff()
    {
        using var central = CentralWithSchool("sync_worker");
        using (var basic = new LocalSchool())
        {
            basic.Get<ISyncWorker>().Start(1);
            Assert.Equal(SyncStatusState.Disabled, basic.Get<ISyncStatusService>().State);
        }
        using var device = new LocalSchool(settings: Direct(central));
        var worker = device.Get<ISyncWorker>();
        worker.Start(1);
        await device.Get<IDepartmentRepository>().InsertDepartmentAsync(1, Department("SCI"));

        for (var i = 0; i < 100 && central.Scalar<long>("SELECT COUNT(*) FROM departments") == 0; i++) await Task.Delay(100);
        worker.Stop();
        Assert.Equal("SCI", central.Scalar<string>("SELECT DepartmentCode FROM departments"));
        Assert.Equal("Sync", device.Get<ISyncStatusService>().ModeName);
    }

    [Fact] // L26
    public async Task RejectedAndParkedChanges_AreExplained_RetriedAndResent()
    {
        using var central = CentralWithSchool("sync_problems");
        using var device = new LocalSchool(settings: Direct(central, maxRetries: "1"));
        const long badId = 1_010_000_500;
        await device.Get<ISyncTracker>().LogChangeAsync("departments", "INSERT", 1, badId,
            new { Id = badId, SchoolId = 1, DepartmentCode = "BAD", DepartmentName = "Bad", Bogus = 1 });
        central.Execute("""
            INSERT INTO synchronizationlogs (Id, SchoolId, EntityId, EntityName, OperationType, PayloadSQL, SourceDeviceId, CreatedAt, ServerSeq)
            VALUES (1000000001, 1, 1000000001, 'departments', 'INSERT', '{"Id":1000000001,"SchoolId":1,"Nonsense":1}', 'other', NOW(6), 100)
            """);
        var sync = device.Get<ISynchronizationService>();
        await sync.SyncSchoolDataAsync(1);

        var problem = Assert.Single(await sync.GetProblemsAsync(1));
        Assert.True(problem.IsGivenUpOn);
        Assert.True(await sync.IsChangePendingAsync(1, "departments", badId));
        var explained = SyncProblemExplainer.Describe(problem.EntityName, problem.ErrorMessage!);
        Assert.StartsWith("The server does not recognise part of this", explained);
        Assert.Equal(new SyncResendOutcome(false, explained), await sync.ResendAsync(1, problem.LogId));
        var backlog = await sync.GetBacklogAsync(1);
        Assert.Equal((1, 1), (backlog.FailedPush, backlog.Quarantined));
        Assert.Equal(1000000001, Assert.Single(await device.Get<SyncQuarantine>().DescribeStuckAsync(1)).EntityId);

        Assert.Equal(2, await sync.RetryStalledAsync(1)); // the rejected change and the parked one
        Assert.Equal((1, 0), ((await sync.GetBacklogAsync(1)).PendingPush, (await sync.GetBacklogAsync(1)).FailedPush));
    }
}
