/*
 * Hands out new, unopened SQLite connections built from one fixed connection string, running the
 * shared SQLite initialisation before each one.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// SQLite database connection factory.
/// </summary>
public class SqliteConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(string connectionString)
    {
        // A null string fails here at construction instead of later, when a connection is first
        // created.
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    public IDbConnection CreateConnection()
    {
        // Ensure SQLitePCL.batteries_v2 is initialized before creating connection
        DatabaseHelper.EnsureBatteriesInitialized();
        // The connection is returned closed; the caller opens and disposes it.
        return new SqliteConnection(_connectionString);
    }
}
