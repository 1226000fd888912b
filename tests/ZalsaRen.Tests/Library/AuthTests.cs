/*
 * Library jobs: sign-in and accounts, a school's self-registration, licensing
 * (activation refused without the maker's key), the clock heartbeat, the first-run super-admin links
 * and staff credentials.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.Licensing;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Licensing;
using ZalsaRen.Library.Services.Provisioning;
using Xunit;
using ZalsaRen.Tests.Support;
using ZalsaRen.Windows.Services.Setup;

namespace ZalsaRen.Tests.Library;

/// <summary>
/// Each test opens its own LocalSchool and disposes it at the end, so rows and triggers one test
/// makes do not reach another; Get resolves the library's registered services against that
/// database.
/// </summary>
public class AuthTests
{
    [Fact]
    public async Task SignIn_SignUp_AndSchoolSwitch()
    {
        using var db = new LocalSchool();
        var auth = db.Get<IAuthenticationService>();
        Assert.Equal("Invalid username or password.", (await auth.LoginAsync("admin", "wrong")).ErrorMessage);
        var session = await auth.LoginAsync(LocalSchool.AdminUserName, LocalSchool.AdminPassword);
        Assert.Equal("School Administrator", Assert.Single(session.Roles).RoleName);
        Assert.Contains(session.Permissions, p => p.PermissionCode == "MANAGE_STUDENTS");
        // School 2 is not among the signed-in user's schools, so the switch comes back with an
        // error message rather than an exception.
        Assert.Equal("You are not assigned to that school.", (await auth.SwitchSchoolAsync(2)).ErrorMessage);

        var request = new SignUpRequest { UserName = "newbie", Password = "secret1", FirstName = "New", SchoolId = 1 };
        // A failed role insert leaves no user behind, so the same name can sign up again.
        db.Execute("CREATE TRIGGER refuse_role BEFORE INSERT ON userschoolroles BEGIN SELECT RAISE(ABORT, 'disk full'); END");
        // The trigger aborts every insert into userschoolroles, so sign-up fails after the user
        // row would have gone in; the same name then signing up at the next call shows that the
        // user insert was undone with it.
        await Assert.ThrowsAnyAsync<Exception>(() => auth.SignUpAsync(request));
        db.Execute("DROP TRIGGER refuse_role");
        var signUp = await auth.SignUpAsync(request);
        Assert.Equal("New User", Assert.Single(signUp.Roles).RoleName);
        // A self-signed-up user gets only the "New User" role, with no permissions.
        Assert.Empty(signUp.Permissions);
        // A taken name is answered with an error message, not an exception.
        Assert.Equal("Username 'newbie' is already taken.", (await auth.SignUpAsync(request)).ErrorMessage);
        // The flag is cleared straight in the table, so the refusal that follows shows that login
        // reads IsActive.
        db.Execute("UPDATE users SET IsActive = 0 WHERE UserName = 'newbie'");
        Assert.Equal("This account has been deactivated.", (await auth.LoginAsync("newbie", "secret1")).ErrorMessage);
    }

    [Fact] // a server host's entry: no caller in the tree
    public async Task RegisterSchool_LeavesItInactive_AndItsAdminPendingActivation()
    {
        using var db = new LocalSchool();
        // RegisterSchoolAsync is called on the concrete class, hence the cast.
        var auth = (AuthenticationService)db.Get<IAuthenticationService>();
        var result = await auth.RegisterSchoolAsync(new SchoolSignUpRequest
        {
            SchoolName = "Green Valley College", Address = "Town", UserName = "gvc.admin", Password = "secret1", FirstName = "Grace",
        });

        Assert.True(result.IsPendingActivation);
        var school = db.Query<(string SchoolCode, long IsActive)>("SELECT SchoolCode, IsActive FROM schools WHERE Id = @Id", new { Id = result.PendingSchoolId }).Single();
        // Here the school's code comes out as "GVC" from "Green Valley College", and IsActive 0
        // keeps it inactive until activation.
        Assert.Equal(("GVC", 0L), school);
        Assert.True((await auth.LoginAsync("gvc.admin", "secret1")).IsPendingActivation);
    }

    [Fact]
    public void Licensing_IsRegistered_ButActivationIsRefusedWithoutTheMakersKey()
    {
        using var db = new LocalSchool(school: false);
        Assert.NotNull(db.Get<ISuperAdminAuthenticationService>());
        Assert.NotNull(db.Get<IDatabaseInitializationService>());
        var services = new ServiceCollection().AddSingleton(db.Get<IConfiguration>()).AddLogging()
            .AddSqliteDataAccess(db.Get<IConfiguration>()).AddLicensingAndProvisioning()
            .AddSingleton<IDigitalSignatureService>(_ => RsaDigitalSignatureService.FromPublicKeyXml(LicensePublicKeyProvider.LoadPublicKeyXml()))
            .BuildServiceProvider(); // as the desktop registers the key
        // With only the public key registered, resolving the registration service itself throws,
        // so the refusal comes before any activation is tried.
        var refused = Assert.Throws<InvalidOperationException>(() => services.GetRequiredService<ISchoolRegistrationService>());
        Assert.Contains("activation is refused", refused.Message);
    }

    [Fact]
    public async Task ClockHeartbeat_IsReadBack_AClockBehindItIsBackdated_AndATamperedOneIsIgnored()
    {
        using var db = new LocalSchool(school: false);
        var clock = db.Get<ISystemTimeValidationService>();
        // Before any heartbeat is recorded, the check reports false.
        Assert.False(await clock.IsBackdatedAsync());
        await clock.RecordHeartbeatAsync();
        // The recorded time is the current UTC time, so it falls within the last minute.
        Assert.InRange((await ((SystemTimeValidationService)clock).GetLastSeenUtcAsync())!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.False(await clock.IsBackdatedAsync());

        // A heartbeat signed three days ahead: the clock now reads behind it.
        var file = Path.Combine(Path.GetDirectoryName(ZalsaRen.Library.Infrastructure.DatabaseHelper.DatabasePath)!, "last-seen-utc.dat");
        // ComputeHmac is private and static, so it is reached by reflection to sign a heartbeat
        // the service accepts as its own.
        var sign = typeof(SystemTimeValidationService).GetMethod("ComputeHmac", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var ahead = DateTime.UtcNow.AddDays(3).ToString("o");
        // The file holds the round-trip time, a bar, then its HMAC; a time three days ahead makes
        // the current clock read behind the last heartbeat.
        File.WriteAllText(file, ahead + "|" + sign.Invoke(null, [ahead]));
        Assert.True(await clock.IsBackdatedAsync());

        // The time moves a year ahead but keeps the old HMAC, so the signature no longer matches;
        // the file is ignored and no backdating is reported.
        File.WriteAllText(file, DateTime.UtcNow.AddYears(1).ToString("o") + "|" + File.ReadAllText(file).Split('|')[1]);
        Assert.False(await clock.IsBackdatedAsync());
    }

    [Fact]
    public async Task SuperAdmin_IsLinkedToTheSchool_AndGetsAStaffRecord()
    {
        using var db = new LocalSchool();
        var superAdmin = db.Get<ISuperAdminAuthenticationService>();
        // Before the link, the seeded account fails super-admin verification even with the right
        // password.
        Assert.False((await superAdmin.VerifyAsync("admin", LocalSchool.AdminPassword)).Success);
        var provisioning = db.Get<IUserProvisioningService>();

        // Linking it to school 1 and year 3 lets the same credentials pass.
        Assert.True(await provisioning.LinkSeededSuperAdminAsync(1, 3));
        Assert.True((await superAdmin.VerifyAsync("admin", LocalSchool.AdminPassword)).Success);
        Assert.True(await provisioning.CreateStaffEmployeeRecordAsync(1, 1, 3));
        Assert.Equal(1, db.Scalar<long>("SELECT COUNT(*) FROM employees WHERE UserSchoolId = 1"));
        var schools = db.Get<ISchoolInitializationService>();
        Assert.True(await schools.AnySchoolExistsAsync());
        Assert.Equal("Test School", (await schools.GetSchoolByIdAsync(1))!.SchoolName);
    }

    [Fact]
    public async Task StaffCredentials_AreUniqueNames_RandomPasswords_AndAWelcomeText()
    {
        using var db = new LocalSchool();
        var users = db.Get<ZalsaRen.Library.Repositories.Interfaces.IUserRepository>();
        // The check asks the users table; "admin" is taken, so the first free name is "admin2".
        Assert.Equal("admin2", await StaffUserName.ForAsync(null, "Admin", null, n => users.UserNameExistsAsync(n)));
        // Without a usable e-mail the name is first.last, lowercased with spaces dropped: "Jean"
        // and "Du Pont" give "jean.dupont".
        Assert.Equal("jean.dupont", StaffUserName.For("Jean", "Du Pont", "not-an-email", _ => false));
        // A usable e-mail becomes the name, trimmed and lowercased.
        Assert.Equal("j.d@school.cm", StaffUserName.For("Jean", "Dupont", " J.D@School.cm ", _ => false));

        var password = TemporaryPassword.Generate(4);
        // Generate(4) yields six characters here, mixing letters and digits.
        Assert.Equal(6, password.Length);
        Assert.True(password.Any(char.IsLetter) && password.Any(char.IsDigit));
        var text = StaffWelcomeMessage.Compose(new("Welcome", "User", "Password", "Sign in at", "Change it", "Join"), "jean.dupont", password, "https://app");
        // Line endings are normalised so the expected text, with its blank lines between parts,
        // matches on any platform.
        Assert.Equal($"Welcome\n\nUser: jean.dupont\nPassword: {password}\n\nSign in at\nhttps://app\n\nChange it", text.ReplaceLineEndings("\n"));
    }
}
