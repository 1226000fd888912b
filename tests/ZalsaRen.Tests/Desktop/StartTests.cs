/*
 * Desktop jobs: the start (the shipped settings, the local database, the route to
 * setup or sign-in, the licence check), the legacy logo move, the sign-in window's sign-in, school
 * choice and sign-up, and the session, navigation catalogue and home shortcuts a sign-in opens and a
 * logout closes.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.Licensing;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Photos;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.Setup;
using ZalsaRen.Windows.ViewModels;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

/// <summary>
/// Drives the desktop's start and sign-in path against a real local database. The first test
/// deletes the database and rebuilds it the way startup does, in a fixed order: read the password,
/// initialise SQLite, create the database, then rebuild the configuration with a connection string
/// and build the services. A router over those services sends an empty database to setup and a
/// database with a school to sign-in. Later tests move a legacy logo, drive the login view model
/// through a failed sign-in, a school choice and a sign-up, and open a session whose permissions
/// shape the navigation catalogue until logout clears it.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task Start_OpensTheDatabaseWithTheShippedPassword_AndRoutesAFreshInstallToSetup()
    {
        // No school is seeded, so the router has nothing to sign in to.
        using var db = new LocalSchool(school: false);
        // Pooled connections are released so the database file can be deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(DatabaseHelper.DatabasePath);

        // App.OnStartup: the password from appsettings.json, the database, then the settings again with its connection string.
        var password = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: false).Build()["Database:Password"]!;
        // The SQLite provider must be initialised before any connection is opened.
        DatabaseHelper.EnsureBatteriesInitialized();
        DatabaseHelper.InitializeDatabase(password);
        // The configuration is rebuilt with the connection string added, because the data access
        // registration reads it from there.
        var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: false)
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Default"] = DatabaseHelper.BuildConnectionString(password) }).Build();
        using var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddLogging().AddSqliteDataAccess(configuration)
            .AddLicensingAndProvisioning().BuildServiceProvider();
        var router = ActivatorUtilities.CreateInstance<StartupRouter>(services);

        // An empty, freshly created database routes to school setup.
        Assert.Equal(StartupRouter.Decision.SchoolSetup, await router.DecideAsync());
        // The setup window's activation needs the maker's public key, which this build does not carry.
        Assert.Throws<InvalidOperationException>(() => LicensePublicKeyProvider.LoadPublicKeyXml());
        // Once school 1 is inserted with the same password, the same router instance now decides
        // Login, so each DecideAsync looks at the database again.
        using (var connection = new SqliteConnection(DatabaseHelper.BuildConnectionString(password)))
            connection.Execute("INSERT INTO schools (Id, SchoolCode, SchoolName, IsActive) VALUES (1, 'TST01', 'Test School', 1)");
        Assert.Equal(StartupRouter.Decision.Login, await router.DecideAsync());
    }

    [Fact]
    public async Task LegacyLogo_IsMovedIntoThePhotoFolder_AndRecordedOnTheSchool()
    {
        using var db = new LocalSchool();
        // The legacy file sits under the default app folder in school_images, and its name ties it
        // to school 1.
        var legacy = Directory.CreateDirectory(Path.Combine(LogoMigration.DefaultAppFolder, "school_images")).FullName;
        var file = Path.Combine(legacy, "school_1_logo.png");
        File.WriteAllBytes(file, Images.Png(800, 400, SKColors.Transparent));
        var logos = db.Create<LogoService>();

        var result = await ActivatorUtilities.CreateInstance<LogoMigration>(db.Services, (ILogoService)logos).RunAsync();

        // The first value counts one migrated logo; the two flags are both expected false.
        Assert.Equal(new LogoMigration.Result(1, false, false), result);
        Assert.False(File.Exists(file));
        // The school row records only the file name, not a path.
        Assert.Equal("school_1_logo.png", db.Scalar<string>("SELECT LogoUrl FROM schools WHERE Id = 1"));
        using var stored = SKBitmap.Decode(await logos.GetBytesAsync(1));
        // The 800×400 image is stored at 512×256: scaled by 0.64 to 512 wide, with the 2:1 ratio
        // kept.
        Assert.Equal((512, 256), (stored.Width, stored.Height));
    }

    [Fact]
    public async Task LoginWindow_SignsIn_AsksWhichSchool_AndSignsUp()
    {
        using var db = new LocalSchool();
        // Any sign-in the fixture holds is cleared, so the window starts signed out.
        db.Get<IAuthenticationService>().Logout();
        // User 1 also gets a non-default membership in a second school, which gives the admin two
        // schools to choose from.
        db.Execute("""
            INSERT INTO schools (Id, SchoolCode, SchoolName, IsActive) VALUES (2, 'TWO', 'Another School', 1);
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool) VALUES (2, 1, 2, 3, 1, 0);
            """);
        // Two dependencies are given as null!, so every path run below must avoid them.
        var login = new LoginWindowViewModel(db.Get<IAuthenticationService>(), db.Get<ISchoolRepository>(), null!, db.Get<IUserRepository>(), null!);
        var signedIn = false;
        login.LoginSucceeded += () => signedIn = true;
        await login.LoadSchoolsAsync();
        // Only Test School is listed, even though a second school now exists.
        Assert.Equal("Test School", Assert.Single(login.Schools).SchoolName);
        Assert.Equal("admin", Assert.Single(login.LocalAccounts).UserName);

        (login.UserName, login.Password) = ("nobody", "secret");
        await DesktopApp.Run(login, "SubmitAsync");
        Assert.StartsWith("No account named 'nobody' has been activated on this computer.", login.ErrorMessage);

        (login.UserName, login.Password) = (LocalSchool.AdminUserName, LocalSchool.AdminPassword);
        await DesktopApp.Run(login, "SubmitAsync");
        // The admin belongs to two schools, so sign-in stops at the school choice instead of
        // finishing.
        Assert.True(login.IsSchoolChoiceMode);
        Assert.Equal(new long[] { 1, 2 }, login.MySchools.Select(s => s.SchoolId));
        login.SelectedMySchool = login.MySchools[1];
        await DesktopApp.Run(login, "ConfirmSchoolAsync");
        // Choosing school 2 fails on its licence, and LoginSucceeded is not raised.
        Assert.StartsWith("Your licence for Another School has not been applied on this computer", login.ErrorMessage);
        Assert.False(signedIn);
        login.SelectedMySchool = login.MySchools[0];
        await DesktopApp.Run(login, "ConfirmSchoolAsync");
        Assert.True(signedIn && login.Result.IsSuccess && !login.IsSchoolChoiceMode);

        // The toggle switches the window to sign-up.
        login.ToggleModeCommand.Execute(null);
        (login.UserName, login.Password, login.ConfirmPassword, login.FirstName) = ("new.pupil", "secret1", "secret2", "Nina");
        await DesktopApp.Run(login, "SubmitAsync");
        Assert.Equal("Passwords do not match.", login.ErrorMessage);
        login.ConfirmPassword = "secret1";
        await DesktopApp.Run(login, "SubmitAsync");
        Assert.Equal("Account created successfully! Please login.", login.SuccessMessage);
        // A successful sign-up returns the window to login mode.
        Assert.True(login.IsLoginMode);
        // The new account is joined to school 1 with the role New User.
        Assert.Equal("New User", db.Scalar<string>("""
            SELECT r.RoleName FROM users u JOIN userschools us ON us.UserId = u.Id JOIN userschoolroles usr ON usr.UserSchoolId = us.Id
            JOIN roles r ON r.Id = usr.RoleId WHERE u.UserName = 'new.pupil' AND us.SchoolId = 1
            """));
    }

    [Fact]
    public async Task Session_OpensTheModulesItsPermissionsReach_AndLogoutClosesThem()
    {
        using var db = new LocalSchool();
        // A second user, clerk, is given one role at school 1.
        db.Execute("""
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, IsActive) VALUES (2, 'clerk', 'x', 'y', 'Carl', 1);
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool, WriterOrdinal) VALUES (2, 2, 1, 3, 1, 1, 2);
            INSERT INTO userschoolroles (Id, UserSchoolId, RoleId) VALUES (2, 2, 6);
            """);
        var session = db.Create<UserSessionService>();
        var catalog = new NavigationCatalog(db.Get<INavigationRepository>(), session, new DesktopApp.Untranslated());
        // The handler is attached before the session is initialised, so the catalogue's reload
        // event is not missed. It is removed afterwards, so the next open waits for its own
        // reload.
        async Task OpenAsync(long userId, string userName)
        {
            var reloaded = new TaskCompletionSource();
            EventHandler done = (_, _) => reloaded.TrySetResult();
            catalog.CatalogChanged += done;
            var permissions = await db.Get<IRoleRepository>().GetUserPermissionsForSchoolAsync(userId, 1);
            session.InitializeFromPermissions(new ZalsaRen.Library.Models.User { Id = userId, UserName = userName }, 1, "Test School", permissions);
            await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            catalog.CatalogChanged -= done;
        }

        await OpenAsync(1, "admin");
        // The admin sees all six modules in this order.
        Assert.Equal(new[] { "Registration", "Finance", "FinanceReport", "Academics", "AcademicReport", "Management" }, catalog.VisibleModules.Select(m => m.PageName));
        Assert.Equal(new[] { "RegistrationStudents", "RegistrationClasses", "RegistrationSubjects", "RegistrationEmployees", "RegistrationExams" },
            catalog.GetSubmodulesFor("Registration").Select(s => s.PageName));
        Assert.DoesNotContain(catalog.GetSubmodulesFor("Academics"), s => s.PageName == "AcademicsOther");
        string[] shortcuts = ["Registration", "Finance", "Academics", "AcademicReport", "Management"]; // the home page's
        Assert.All(shortcuts, module => Assert.True(session.HasAnyPermissionInModule(module)));

        await OpenAsync(2, "clerk"); // Data Entry Clerk: students, classes' view, fee collection, marks
        // The uppercase module name is accepted as well as the mixed-case names the shortcuts use.
        Assert.True(session.HasAnyPermissionInModule("REGISTRATION"));
        // The clerk reaches only the first three home shortcuts.
        Assert.Equal(new[] { true, true, true, false, false }, shortcuts.Select(session.HasAnyPermissionInModule));
        Assert.Equal(new[] { "RegistrationStudents", "RegistrationClasses", "RegistrationSubjects" }, catalog.GetSubmodulesFor("Registration").Select(s => s.PageName));
        Assert.Equal("ManagementStudents", Assert.Single(catalog.GetSubmodulesFor("Management")).PageName);

        // The listener is attached before logout, so the change raised by Clear is caught.
        var closed = new TaskCompletionSource();
        catalog.CatalogChanged += (_, _) => closed.TrySetResult();
        db.Get<IAuthenticationService>().Logout();
        session.Clear();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(catalog.VisibleModules);
        // After logout and Clear, the school context is no longer initialised.
        Assert.False(db.Get<ISchoolContext>().IsInitialized);
    }
}
