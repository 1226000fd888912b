/*
 * Library jobs: the local and central databases, the two containers, data
 * access and transactions, repository writes with their sync log, id and code minting, and the
 * session scope after sign-in.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.MySQL;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Tests the storage layer beneath the services: the encrypted local file and its seed, the central
/// MySQL database built from its scripts, and the dependency containers wired for each. They also
/// check how IDataAccess treats an ambient transaction that is not committed, how repository writes
/// feed the synchronization log, and how ids and student codes are minted from a per-writer slice.
/// Each test starts its own LocalSchool or CentralDatabase and disposes it, so no state carries
/// between tests. The last test checks that the school and writer contexts refuse to initialize
/// when the user's registration or writer slot is missing.
/// </summary>
public class DataTests
{
    [Fact]
    public void InitializeDatabase_CreatesEncryptedSeededFile_AndReopensIt()
    {
        // school: false creates and seeds the database without a school row, and the next line
        // starts it a second time on the same file.
        using var db = new LocalSchool(school: false);
        DatabaseHelper.InitializeDatabase(LocalSchool.DatabasePassword); // second start: migration path

        // The first 15 bytes are not the plain SQLite header, so the file on disk is encrypted.
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(DatabaseHelper.DatabasePath), 0, 15));
        Assert.Equal(DatabaseHelper.ExpectedSchemaVersion, db.Scalar<long>("SELECT MAX(Version) FROM schema_version"));
        Assert.Equal(9, db.Scalar<long>("SELECT COUNT(*) FROM roles"));
        Assert.True(db.Scalar<long>("SELECT COUNT(*) FROM reportdesigns") > 0);
        Assert.Equal(0, db.Scalar<long>("SELECT COUNT(*) FROM schools"));
        using var wrongKey = new SqliteConnection(DatabaseHelper.BuildConnectionString("wrong"));
        // A connection with the wrong key fails when it is opened or on its first query, not
        // later.
        Assert.Throws<SqliteException>(() => { wrongKey.Open(); wrongKey.ExecuteScalar("SELECT COUNT(*) FROM roles"); });
    }

    [Fact]
    public void SqliteContainer_ResolvesEveryRegisteredService_AndPicksTheTransportByMode()
    {
        using var db = new LocalSchool(school: false);
        // A fresh collection is built only to list the registered service types, which are then
        // resolved from the test's own container.
        var services = new ServiceCollection().AddSqliteDataAccess(db.Get<Microsoft.Extensions.Configuration.IConfiguration>());
        var hostSupplied = new[] { typeof(ZalsaRen.Library.Services.Updates.IUpdateService), typeof(ZalsaRen.Library.Services.Updates.UpdateCoordinator) };
        foreach (var type in services.Select(d => d.ServiceType).Except(hostSupplied)) // the installed version and installer come from the host
            Assert.NotNull(db.Services.GetRequiredService(type));
        // The repository resolves to the same instance twice, so it is registered once per
        // provider and not per request.
        Assert.Same(db.Get<IStudentRepository>(), db.Get<IStudentRepository>());
        // Without a sync mode set, the transport is NullSyncTransport. The Direct and Api settings
        // below select the other two transports.
        Assert.IsType<NullSyncTransport>(db.Get<ISyncTransport>());

        using var direct = new LocalSchool(school: false, new Dictionary<string, string?>
        {
            ["SyncSettings:Mode"] = "Direct", ["ConnectionStrings:Remote"] = CentralDatabase.Server + ";Database=none",
        });
        Assert.IsType<DirectDbSyncTransport>(direct.Get<ISyncTransport>());
        using var api = new LocalSchool(school: false, new Dictionary<string, string?>
        {
            ["SyncSettings:Mode"] = "Api", ["SyncSettings:ApiBaseUrl"] = "http://127.0.0.1:5999/",
        });
        Assert.IsType<ApiSyncTransport>(api.Get<ISyncTransport>());
    }

    [Fact]
    public async Task CentralDatabase_IsCreatedFromTheScripts_AndItsContainerResolvesEveryService()
    {
        using var central = new CentralDatabase("data");
        // Running the scripts again on an existing database must not seed twice: the roles stay at
        // 9 and the device registry stays empty.
        await MySqlDatabaseInitializer.InitializeAsync(central.ConnectionString); // again, on the existing database
        Assert.Equal(9, central.Scalar<long>("SELECT COUNT(*) FROM roles"));
        Assert.Equal(0, central.Scalar<long>("SELECT COUNT(*) FROM deviceregistry"));

        // The services are resolved inside a scope, so scoped registrations can also be created.
        using var scope = central.Services.CreateScope();
        foreach (var type in new ServiceCollection().AddMySqlDataAccess(central.Configuration).Select(d => d.ServiceType))
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
        Assert.IsType<ServerWriterContext>(scope.ServiceProvider.GetRequiredService<IWriterContext>());
    }

    [Fact]
    public async Task DataAccess_CommitsOrRollsBackTheAmbientTransaction()
    {
        using var db = new LocalSchool();
        var data = db.Get<IDataAccess>();
        const string insert = "INSERT INTO departments (Id, SchoolId, DepartmentCode, DepartmentName) VALUES (@Id, 1, @Code, @Code)";

        // Disposing a transaction without a commit rolls back its insert, so ROLLED is absent.
        await using (data.BeginTransaction())
            await data.SaveDataAsync(insert, new { Id = 10, Code = "ROLLED" });
        await using (var tx = data.BeginTransaction())
        {
            await data.SaveDataAsync(insert, new { Id = 11, Code = "KEPT" });
            await tx.CommitAsync();
        }
        await using (data.BeginTransaction()) // a later scope in the same method is a transaction too
            await data.SaveDataAsync(insert, new { Id = 12, Code = "LATER" });

        var codes = await data.LoadDataAsync<string, object>("SELECT DepartmentCode FROM departments", new { });
        // Only the committed insert survives, so LATER was rolled back like ROLLED.
        Assert.Equal(new[] { "KEPT" }, codes);
        Assert.True(await data.TestConnectionAsync("Default"));
    }

    [Fact]
    public async Task RepositoryWrites_AreLoggedForSync_UnlessTheTrackerIsSuspended()
    {
        using var db = new LocalSchool();
        var departments = db.Get<IDepartmentRepository>();
        var id = await departments.InsertDepartmentAsync(1, new Department { DepartmentCode = "SCI", DepartmentName = "Science" });
        await departments.UpdateDepartmentAsync(1, new Department { Id = id, DepartmentCode = "SCI", DepartmentName = "Sciences" });
        Assert.Equal("Sciences", (await departments.GetDepartmentByIdAsync(1, id)).DepartmentName);
        var tracker = db.Get<ISyncTracker>();
        // While the tracker is suspended, the delete writes no log row, although the department is
        // still removed.
        tracker.Suspend();
        await departments.DeleteDepartmentAsync(1, id);
        tracker.Resume();

        Assert.Empty(await departments.GetDepartmentsAsync(1));
        var logs = db.Query<(string EntityName, string OperationType, long EntityId, string Status)>(
            "SELECT EntityName, OperationType, EntityId, Status FROM synchronizationlogs ORDER BY Id");
        // The insert and the update are each logged as Pending against the new id, in the order
        // they happened.
        Assert.Equal(new[] { ("departments", "INSERT", id, "Pending"), ("departments", "UPDATE", id, "Pending") }, logs);
        // The update's payload holds the new name, so the log replays the values and not just the
        // id.
        Assert.Contains("Sciences", db.Scalar<string>("SELECT PayloadSQL FROM synchronizationlogs WHERE OperationType = 'UPDATE'"));
    }

    [Fact]
    public async Task Ids_AndStudentCodes_ComeFromThisWritersSlice()
    {
        using var db = new LocalSchool();
        var ids = db.Get<IIdGenerator>();
        var first = await ids.NextIdAsync("students");
        // Ids for this school and device start just above the slice's low bound and go up by one
        // per call.
        Assert.Equal(SchoolIdPartition.DeviceSliceLow(1, 1) + 1, first);
        Assert.Equal(first + 1, await ids.NextIdAsync("students"));
        // Counting is per table: the schools table already holds school 1, so its next id is 2.
        Assert.Equal(2, await ids.NextIdAsync("schools"));
        // A table name the generator does not handle is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ids.NextIdAsync("sqlite_master"));
        Assert.Equal((long?)1, SchoolIdPartition.SchoolIdOf(first));
        // The school and device ordinal can be read back from the id alone.
        Assert.Equal((int?)1, SchoolIdPartition.DeviceOrdinalOf(first));

        var codes = await db.Get<IStudentCodeGenerator>().GenerateBatchAsync(2);
        Assert.Equal(new[] { "TST012601B", "TST012602B" }, codes);
        // The single call continues the batch's sequence at 03, so both calls draw on one counter.
        Assert.Equal("TST012603B", await db.Get<IStudentCodeGenerator>().GenerateAsync());
    }

    [Fact]
    public async Task SessionScope_IsRefusedWithoutRegistrationOrWriterSlot()
    {
        using var db = new LocalSchool();
        var school = db.Get<ISchoolContext>();
        Assert.Equal(("TST01", "2026/2027"), (school.CurrentSchoolCode, school.CurrentAcademicYearName));
        Assert.Equal(1, db.Get<IWriterContext>().CurrentOrdinal);

        db.Execute("INSERT INTO schools (Id, SchoolCode, SchoolName, IsActive) VALUES (2, 'OTHER', 'Other', 1)");
        // School 2 has no userschools row for the user, so initializing it throws and the context
        // stays on school 1.
        await Assert.ThrowsAsync<InvalidOperationException>(() => school.InitializeAsync(2));
        Assert.Equal(1, school.CurrentSchoolId);
        db.Execute("UPDATE userschools SET WriterOrdinal = NULL");
        // With the user's writer ordinal cleared, a new writer context refuses to initialize.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new WriterContext(db.Get<IDataAccess>()).InitializeAsync(1, 1));
    }
}
