/*
 * Test support: a new local school database (the encrypted SQLite file DatabaseHelper keeps under the
 * local application data folder), in a temporary folder of its own, with the container the desktop
 * builds from it. The school, its current year and an administrator are written straight into the
 * file (the licence check stays in force, so tests begin behind it) and the administrator signs in.
 * DatabaseHelper and the photo folders follow the process-wide environment, so tests run one at a time.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.Licensing;
using ZalsaRen.Library.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaRen.Tests.Support;

public sealed class LocalSchool : IDisposable
{
    public const string DatabasePassword = "local-db-pass";
    public const string AdminUserName = "admin";
    public const string AdminPassword = "Admin#2026";
    public const long SchoolId = 1, YearId = 3, AdminId = 1;

    public string Folder { get; }
    public string ConnectionString { get; }
    public ServiceProvider Services { get; }

    /// <param name="school">false leaves the file as a new installation has it (no school, no user).</param>
    /// <param name="settings">configuration keys added to or replacing the defaults.</param>
    /// <param name="ordinal">the administrator's writer slot, which is also this device's (sync tests use several).</param>
    public LocalSchool(bool school = true, IDictionary<string, string?>? settings = null, int ordinal = 1)
    {
        Folder = Directory.CreateTempSubdirectory("zalsaren-").FullName;
        Environment.SetEnvironmentVariable("HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        DatabaseHelper.InitializeDatabase(DatabasePassword);
        ConnectionString = DatabaseHelper.BuildConnectionString(DatabasePassword);

        var values = new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = ConnectionString,
            ["Database:Password"] = DatabasePassword,
            ["School:UtcOffsetHours"] = "1",
            ["SyncSettings:DeviceId"] = "test-device-" + ordinal,
            ["DocumentVerification:BaseUrl"] = "https://verify.zalsaren.test",
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        Services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddLogging().AddSqliteDataAccess(configuration)
            .AddLicensingAndProvisioning().BuildServiceProvider();
        if (!school) return;

        var (hash, salt) = PasswordHasher.Hash(AdminPassword);
        Execute("""
            INSERT INTO schools (Id, SchoolCode, SchoolName, IsActive, Level) VALUES (1, 'TST01', 'Test School', 1, 'Secondary');
            UPDATE academicyears SET IsCurrent = 1, IsRegistered = 1 WHERE Id = 3;
            INSERT INTO schoolregistration (Id, SchoolId, AcademicYearId, IsRegistered, IsActive) VALUES (1, 1, 3, 1, 1);
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName, IsActive)
                VALUES (1, 'admin', @hash, @salt, 'Ada', 'Admin', 1);
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool, WriterOrdinal) VALUES (1, 1, 1, 3, 1, 1, @ordinal);
            INSERT INTO userschoolroles (Id, UserSchoolId, RoleId) VALUES (1, 1, 2);
            """, new { hash, salt, ordinal });
        var signIn = Get<IAuthenticationService>().LoginAsync(AdminUserName, AdminPassword).GetAwaiter().GetResult();
        if (!signIn.IsSuccess) throw new InvalidOperationException("Test sign-in failed: " + signIn.ErrorMessage);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Straight SQL on the school's file, to arrange data or read a result.</summary>
    public int Execute(string sql, object? args = null)
    {
        using var connection = new SqliteConnection(ConnectionString);
        return connection.Execute(sql, args);
    }

    public T Scalar<T>(string sql, object? args = null)
    {
        using var connection = new SqliteConnection(ConnectionString);
        return connection.ExecuteScalar<T>(sql, args)!;
    }

    public List<T> Query<T>(string sql, object? args = null)
    {
        using var connection = new SqliteConnection(ConnectionString);
        return connection.Query<T>(sql, args).ToList();
    }

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
