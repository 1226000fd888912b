/*
 * The part of a central server host that the library leaves to it: reads the central database's
 * connection string, creates the database, registers the MySQL data layer and runs one platform job
 * through the registered services: a platform administrator is created and signs in, and a school
 * is created, activated for the current academic year and approved for sync, then its lifecycle
 * state is read back.
 * Usage: CentralHost <connection string> <admin password>, or ZALSAREN_CENTRAL_DB and
 * ZALSAREN_ADMIN_PASSWORD in the environment.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure.MySQL;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Repositories.Platform;
using ZalsaRen.Library.Services.Platform;

var connectionString = args.ElementAtOrDefault(0) ?? Environment.GetEnvironmentVariable("ZALSAREN_CENTRAL_DB")
    ?? throw new ArgumentException("Pass the central database's connection string, or set ZALSAREN_CENTRAL_DB.");
var adminPassword = args.ElementAtOrDefault(1) ?? Environment.GetEnvironmentVariable("ZALSAREN_ADMIN_PASSWORD")
    ?? throw new ArgumentException("Pass the platform administrator's password, or set ZALSAREN_ADMIN_PASSWORD.");
const string adminName = "support";
const string schoolCode = "CENTRAL01";

await MySqlDatabaseInitializer.InitializeAsync(connectionString, Console.WriteLine);

var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Default"] = connectionString })
    .Build();
using var provider = new ServiceCollection().AddMySqlDataAccess(configuration).BuildServiceProvider();
using var scope = provider.CreateScope();
var services = scope.ServiceProvider;

// The platform administrator: created once, then signed in.
var auth = services.GetRequiredService<IPlatformAdminAuthenticationService>();
var created = await auth.CreateAsync(adminName, "Platform Support", null, adminPassword);
Console.WriteLine(created.Success ? $"Created platform administrator {adminName}." : created.Message);
var signIn = await auth.SignInAsync(adminName, adminPassword);
if (!signIn.Success || signIn.Admin is null)
{
    Console.WriteLine($"Sign-in refused: {signIn.Message}");
    return 1;
}
Console.WriteLine($"Signed in as {signIn.Admin.UserName} (id {signIn.Admin.Id}).");

// The school: created once, activated for the current academic year (the one covering today when
// none is current yet) and approved for sync.
var schools = services.GetRequiredService<ISchoolRepository>();
var school = await schools.GetSchoolByCodeAsync(schoolCode);
var schoolId = school?.Id ?? await schools.InsertSchoolAsync(new School
{
    SchoolCode = schoolCode, SchoolName = "Central Example School", Level = "Secondary", IsActive = false
});

var platformSchools = services.GetRequiredService<IPlatformSchoolRepository>();
var years = services.GetRequiredService<IAcademicYearRepository>();
var current = await platformSchools.GetCurrentAcademicYearAsync();
var yearId = current?.Id
    ?? (await years.GetAllAsync()).First(y => y.YearStart <= DateTime.Today && DateTime.Today <= y.YearEnd).Id;

var provisioning = services.GetRequiredService<IPlatformProvisioningService>();
var activated = await provisioning.ActivateAsync(schoolId, yearId, signIn.Admin.Id, "127.0.0.1");
Console.WriteLine($"{activated.MessageKey} {string.Join(", ", activated.MessageArgs)}");
if (current is null)
    await years.SetCurrentAsync(yearId);
var approved = await provisioning.SetSyncApprovalAsync(schoolId, true, signIn.Admin.Id, "127.0.0.1");
Console.WriteLine(approved.MessageKey);

var row = await platformSchools.GetAsync(schoolId);
Console.WriteLine($"School {schoolId} ({row!.SchoolName}): {SchoolLifecycle.Classify(row)}");
return 0;
