/*
 * Library jobs on the central database (MariaDB): a school's lifecycle on the
 * platform, administrator sign-in, bulk password resets, the admin console's reads, the demo
 * school's snapshot and reset, and the server's photo catalogue.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.Platform;
using ZalsaRen.Library.Models.Photos;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Repositories.Platform;
using ZalsaRen.Library.Services.Demo;
using ZalsaRen.Library.Services.Photos;
using ZalsaRen.Library.Services.Platform;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Exercises platform services against a fresh central MariaDB database that each test creates with
/// its own name and disposes at the end. Most tests resolve services from a DI scope, add a school
/// through AddSchoolAsync, and then call a service. Outcomes are checked by MessageKey or Success,
/// and by direct SQL through Execute and Scalar. The lifecycle test depends on call order:
/// activation comes before sync approval, then suspension, and a device must be revoked before
/// deletion can succeed. The demo and photo tests build DemoSnapshotService and PhotoAssetCatalog
/// themselves over IDataAccess.
/// </summary>
public class PlatformTests
{
    /// <summary>
    /// Acting administrator id passed to the provisioning, deletion and revocation calls. No users
    /// row with this id is inserted anywhere in this file.
    /// </summary>
    private const long Actor = 900_000_001;

    /// <summary>
    /// Makes academic year 3 current before the insert, then inserts an inactive school with the
    /// given code and returns its id. The lifecycle test expects such a school to classify as
    /// AwaitingActivation, and later calls pass the same year 3 to ActivateAsync.
    /// </summary>
    private static async Task<long> AddSchoolAsync(IServiceProvider services, string code = "PLT01")
    {
        await services.GetRequiredService<IAcademicYearRepository>().SetCurrentAsync(3);
        return await services.GetRequiredService<ISchoolRepository>().InsertSchoolAsync(
            new School { SchoolCode = code, SchoolName = "Platform School", Level = "Secondary", IsActive = false });
    }

    [Fact]
    public async Task School_GoesThroughActivation_Approval_Suspension_AndDeletion()
    {
        using var central = new CentralDatabase("platform_school");
        using var scope = central.Services.CreateScope();
        var schoolId = await AddSchoolAsync(scope.ServiceProvider);
        var schools = scope.ServiceProvider.GetRequiredService<IPlatformSchoolRepository>();
        var platform = scope.ServiceProvider.GetRequiredService<IPlatformProvisioningService>();
        // Re-reads the school row on every call before classifying it. The null-forgiving operator
        // assumes the row exists, so this is only called before the deletion.
        async Task<SchoolLifecycleState> StateAsync() => SchoolLifecycle.Classify((await schools.GetAsync(schoolId))!);

        Assert.Equal(SchoolLifecycleState.AwaitingActivation, await StateAsync());
        // Activation moves an inactive school from AwaitingActivation to Registered, and sync
        // approval then makes it Live.
        Assert.Equal("Admin.Result.Activated", (await platform.ActivateAsync(schoolId, 3, Actor, "127.0.0.1")).MessageKey);
        Assert.Equal(SchoolLifecycleState.Registered, await StateAsync());
        await platform.SetSyncApprovalAsync(schoolId, true, Actor, "127.0.0.1");
        Assert.Equal(SchoolLifecycleState.Live, await StateAsync());
        // "Nursery" is not an accepted level, so the details edit is refused with UnknownLevel
        // instead of being saved.
        Assert.Equal("Admin.Result.UnknownLevel", (await platform.UpdateSchoolDetailsAsync(schoolId, new SchoolDetailsEdit { SchoolName = "X", Level = "Nursery" }, Actor, null)).MessageKey);
        await platform.SuspendAsync(schoolId, Actor, "127.0.0.1");
        Assert.Equal(SchoolLifecycleState.Suspended, await StateAsync());

        // Enrols a device straight into deviceregistry so that deletion has a registered device to
        // refuse on.
        central.Execute("INSERT INTO deviceregistry (SchoolId, Ordinal, DeviceId, EnrolledAt) VALUES (@schoolId, 1, 'dev-1', NOW(6))", new { schoolId });
        // The confirmation code must match the school code; "WRONG" does not.
        Assert.Equal("Admin.Result.DeleteCodeMismatch", (await platform.DeleteSchoolAsync(schoolId, "WRONG", Actor, null)).MessageKey);
        // The code now matches, but the school still has a device that has not been revoked, so
        // deletion is refused with DeleteHasDevices.
        Assert.Equal("Admin.Result.DeleteHasDevices", (await platform.DeleteSchoolAsync(schoolId, "PLT01", Actor, null)).MessageKey);
        await platform.SetDeviceRevocationAsync(schoolId, "dev-1", true, Actor, null);
        // Once dev-1 is revoked, deletion succeeds even with the lower-case "plt01", so the code
        // comparison ignores case.
        Assert.True((await platform.DeleteSchoolAsync(schoolId, "plt01", Actor, null)).Success);
        Assert.Null(await schools.GetAsync(schoolId));
        // Eight platform calls were made above and three of them were refused. The expected five
        // audit rows equals the number of calls that succeeded.
        Assert.Equal(5, central.Scalar<long>("SELECT COUNT(*) FROM platformauditlog"));
    }

    [Fact]
    public async Task PlatformAdmin_SignsIn_IsLockedOutAfterFiveFailures_AndChangesPassword()
    {
        using var central = new CentralDatabase("platform_admin");
        using var scope = central.Services.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<IPlatformAdminAuthenticationService>();
        // "short" is under the minimum password length, so no account is created.
        Assert.Equal("Admin.Auth.PasswordTooShort", (await auth.CreateAsync("support", "Support", null, "short")).MessageKey);
        var admin = (await auth.CreateAsync("support", "Support", null, "correct horse battery")).Admin!;
        // A second account with the same user name is refused with AlreadyExists.
        Assert.Equal("Admin.Auth.AlreadyExists", (await auth.CreateAsync("support", "Support", null, "correct horse battery")).MessageKey);

        // A password change needs the current password, and sign-in afterwards works with the new
        // one.
        Assert.True((await auth.ChangePasswordAsync(admin.Id, "correct horse battery", "another long secret")).Success);
        Assert.True((await auth.SignInAsync("support", "another long secret")).Success);
        for (var i = 0; i < 5; i++) Assert.False((await auth.SignInAsync("support", "wrong")).Success);
        // After five failed attempts in a row, even the correct password is refused, and the
        // result reports a LockedOutFor duration.
        Assert.NotNull((await auth.SignInAsync("support", "another long secret")).LockedOutFor);
    }

    [Fact]
    public async Task PasswordReset_IssuesTemporaryPasswords_AndTheConsoleReadsTheSchool()
    {
        using var central = new CentralDatabase("platform_users");
        using var scope = central.Services.CreateScope();
        var services = scope.ServiceProvider;
        var schoolId = await AddSchoolAsync(services);
        await services.GetRequiredService<IPlatformProvisioningService>().ActivateAsync(schoolId, 3, Actor, null);
        // Seeds user 5 with a link to the new school and one enrolled device, for the reset and
        // the console reads below.
        central.Execute("""
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName, Gender, IsActive) VALUES (5, 'marie', 'x', 'y', 'Marie', 'Ngo', 'Female', 1);
            INSERT INTO userschools (Id, UserId, SchoolId, IsActive, IsDefaultSchool, WriterOrdinal) VALUES (5, 5, @schoolId, 1, 1, 1);
            INSERT INTO deviceregistry (SchoolId, Ordinal, DeviceId, EnrolledAt) VALUES (@schoolId, 1, 'dev-1', NOW(6));
            """, new { schoolId });

        // Id 77 has no account. It gets its own row with a Problem text, and the whole call still
        // succeeds for user 5.
        var issued = await services.GetRequiredService<IPlatformPasswordResetService>().ResetAsync([5, 77]);
        Assert.Equal("No such account.", issued.Single(r => r.UserId == 77).Problem);
        var marie = issued.Single(r => r.UserId == 5);
        // The reset also sets MustChangePassword, so the temporary password has to be replaced at
        // the next sign-in.
        Assert.Equal(1, central.Scalar<long>("SELECT MustChangePassword FROM users WHERE Id = 5"));
        // The English handover text opens with a title and the full name, with the school's name
        // on the next line. ReplaceLineEndings normalises line breaks so the check does not depend
        // on the platform.
        Assert.StartsWith("Madam Marie Ngo\nof Platform School", PasswordHandoverMessage.For(marie, "en").ReplaceLineEndings("\n"));
        // The fr-CM text carries the same temporary password after the French label, which has a
        // space before the colon.
        Assert.Contains("Mot de passe : " + marie.TempPassword, PasswordHandoverMessage.For(marie, "fr-CM"));

        // The console reads all count the one device enrolled above: the device list,
        // ActiveDevices in the school list, and DeviceCount in the sync health report.
        Assert.Equal("dev-1", Assert.Single(await services.GetRequiredService<IPlatformSchoolRepository>().GetDevicesAsync(schoolId)).DeviceId);
        Assert.Equal(1, (await services.GetRequiredService<IPlatformSchoolRepository>().GetAllAsync()).Single().ActiveDevices);
        Assert.Equal(1, (await services.GetRequiredService<IPlatformMonitoringRepository>().GetSyncHealthAsync()).Single(r => r.SchoolId == schoolId).DeviceCount);
        Assert.Single(await services.GetRequiredService<IPlatformMonitoringRepository>().GetStorageAsync(), r => r.SchoolId == schoolId);
        // The user search returns the user's school names in its Schools column.
        Assert.Equal("Platform School", Assert.Single(await services.GetRequiredService<IPlatformUserRepository>().SearchAsync("marie", null, null)).Schools);
        await services.GetRequiredService<IUserContactRepository>().SaveAsync(5, "+237670000000", true);
        Assert.Equal("+237670000000", (await services.GetRequiredService<IUserContactRepository>().GetAsync(5))!.Phone);
        await services.GetRequiredService<ISignInFailureRepository>().RecordAsync(new SignInFailure { UserName = "marie", Reason = "BadPassword", IpAddress = "10.0.0.1" });
        // The failure recorded just now falls inside the last hour, so it is counted once among
        // the top targets.
        Assert.Equal(1, Assert.Single(await services.GetRequiredService<ISignInFailureRepository>().GetTopTargetsAsync(DateTime.UtcNow.AddHours(-1))).Failures);
    }

    [Fact]
    public async Task DemoSchool_IsCapturedAndPutBack_AndVisitorsLoseAccountManagement()
    {
        using var central = new CentralDatabase("platform_demo");
        using var scope = central.Services.CreateScope();
        var schoolId = await AddSchoolAsync(scope.ServiceProvider, "DEMO");
        var departments = scope.ServiceProvider.GetRequiredService<IDepartmentRepository>();
        await departments.InsertDepartmentAsync(schoolId, new Department { DepartmentCode = "SCI", DepartmentName = "Science" });
        // The service works directly over IDataAccess and does not need other services from the
        // scope.
        var demo = new DemoSnapshotService(scope.ServiceProvider.GetRequiredService<IDataAccess>());

        // The snapshot is taken while the school has only the SCI department.
        var info = await demo.CaptureAsync(schoolId);
        // ART is added after the capture, so RestoreAsync must remove it.
        await departments.InsertDepartmentAsync(schoolId, new Department { DepartmentCode = "ART", DepartmentName = "Arts" });
        var report = await demo.RestoreAsync();

        // ReadAsync returns the stored snapshot's details, with the same row count as the capture
        // reported.
        Assert.Equal(info.RowsCaptured, (await demo.ReadAsync())!.RowsCaptured);
        Assert.Equal(schoolId, report.SchoolId);
        Assert.Equal("SCI", Assert.Single(await departments.GetDepartmentsAsync(schoolId)).DepartmentCode);
        Assert.Equal(0, await demo.CountLiveDevicesAsync(schoolId));
        // Filter drops every withheld permission and keeps the rest, so only VIEW_STUDENTS is
        // left.
        Assert.Equal(new[] { "VIEW_STUDENTS" }, DemoPermissions.Filter(DemoPermissions.Withheld.Append("VIEW_STUDENTS")));
        // Accepts is true here, with the option enabled and its SchoolId equal to the demo school.
        Assert.True(new DemoAccessOptions { Enabled = true, SchoolId = schoolId, UserName = "demo", Password = "demo" }.Accepts(schoolId));
    }

    [Fact]
    public async Task PhotoCatalog_KeepsTheNewestChange_AndFeedsChangesBySequence()
    {
        using var central = new CentralDatabase("platform_photos");
        var catalog = new PhotoAssetCatalog(central.Services.GetRequiredService<IDataAccess>());
        var t0 = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);

        // The first save of a file is applied.
        Assert.Equal(PhotoWriteOutcome.Applied, (await catalog.RecordSavedAsync(1, "StudentPhotos", "a.jpg", "AA", 10, t0, "u1")).Outcome);
        // The same hash in a different case, even with a later time, counts as Unchanged, so
        // hashes are compared ignoring case.
        Assert.Equal(PhotoWriteOutcome.Unchanged, (await catalog.RecordSavedAsync(1, "StudentPhotos", "a.jpg", "aa", 10, t0.AddHours(1), "u1")).Outcome);
        // A different hash with an older timestamp than the stored change is skipped as stale.
        Assert.Equal(PhotoWriteOutcome.SkippedStale, (await catalog.RecordSavedAsync(1, "StudentPhotos", "a.jpg", "BB", 12, t0.AddHours(-1), "u2")).Outcome);
        // The deletion is newer than the save, so it is applied.
        Assert.Equal(PhotoWriteOutcome.Applied, (await catalog.RecordDeletedAsync(1, "StudentPhotos", "a.jpg", t0.AddHours(2), "u2")).Outcome);
        await catalog.RecordSavedAsync(1, "EmployeePhotos", "b.jpg", "CC", 5, t0, "u1");

        // With a page size of 1 starting after sequence 0, the first entry has Seq 2 and HasMore
        // is true. No entry with Seq 1 comes back, so each file appears only once, at its newest
        // change.
        var page = await catalog.ChangesSinceAsync(1, 0, 1);
        Assert.True(page.HasMore);
        Assert.Equal(2, Assert.Single(page.Entries).Seq);
        // Reading after sequence 2 yields only b.jpg.
        Assert.Equal("b.jpg", Assert.Single((await catalog.ChangesSinceAsync(1, 2, 10)).Entries).FileName);
        Assert.True((await catalog.FindAsync(1, "StudentPhotos", "a.jpg"))!.IsDeleted);
    }
}
