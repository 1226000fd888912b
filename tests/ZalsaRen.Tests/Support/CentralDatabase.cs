/*
 * Test support: a central (MySQL/MariaDB) database of its own for a test class, created by the
 * library's initializer, with the services a server host registers (AddMySqlDataAccess). The server
 * comes from ZALSAREN_TEST_MYSQL (default: the local MariaDB that .ci/run starts); the database is
 * dropped on Dispose.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using ZalsaRen.Library.Infrastructure.MySQL;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Tests.Support;

public sealed class CentralDatabase : IDisposable
{
    public static string Server => Environment.GetEnvironmentVariable("ZALSAREN_TEST_MYSQL")
        ?? "Server=127.0.0.1;Port=3306;User ID=zalsaren;Password=zalsaren";

    public string ConnectionString { get; }
    public IConfiguration Configuration { get; }
    public ServiceProvider Services { get; }

    public CentralDatabase(string name)
    {
        ConnectionString = new MySqlConnectionStringBuilder(Server) { Database = "zrtest_" + name }.ConnectionString;
        Drop();
        MySqlDatabaseInitializer.InitializeAsync(ConnectionString).GetAwaiter().GetResult();
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = ConnectionString,
            ["School:UtcOffsetHours"] = "1",
        }).Build();
        Services = new ServiceCollection().AddLogging().AddMySqlDataAccess(Configuration).BuildServiceProvider();
    }

    /// <summary>A central database holding one school, TST01 (id 1), as the devices' school.</summary>
    public static CentralDatabase WithSchool(string name)
    {
        var central = new CentralDatabase(name);
        using var scope = central.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ISchoolRepository>().InsertSchoolAsync(
            new School { SchoolCode = "TST01", SchoolName = "Test School", Level = "Secondary", IsActive = true }).GetAwaiter().GetResult();
        return central;
    }

    /// <summary>A device's settings for Direct sync to this database.</summary>
    public Dictionary<string, string?> Direct(string maxRetries = "3") => new()
    {
        ["SyncSettings:Mode"] = "Direct", ["ConnectionStrings:Remote"] = ConnectionString, ["SyncSettings:MaxRetries"] = maxRetries,
    };

    /// <summary>Straight SQL on the central database, to arrange data or read a result.</summary>
    public T Scalar<T>(string sql, object? args = null)
    {
        using var connection = new MySqlConnection(ConnectionString);
        return connection.ExecuteScalar<T>(sql, args)!;
    }

    public int Execute(string sql, object? args = null)
    {
        using var connection = new MySqlConnection(ConnectionString);
        return connection.Execute(sql, args);
    }

    private void Drop()
    {
        var builder = new MySqlConnectionStringBuilder(ConnectionString);
        var database = builder.Database;
        builder.Database = "";
        using var connection = new MySqlConnection(builder.ConnectionString);
        connection.Execute($"DROP DATABASE IF EXISTS `{database}`");
    }

    public void Dispose()
    {
        Services.Dispose();
        MySqlConnection.ClearAllPools();
        Drop();
    }
}
