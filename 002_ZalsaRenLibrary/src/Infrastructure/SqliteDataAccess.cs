/*
 * Runs Dapper queries and commands against SQLite connection strings that are looked up by name in
 * configuration. Each call first asks AmbientTransaction whether a shared transaction is active
 * for that name. If one is, the work runs on that transaction's connection. Otherwise a private
 * connection is opened, has foreign keys switched on, and is disposed when the call ends.
 * BeginTransaction starts such a shared transaction and supplies a factory that opens its
 * connection the same way. TestConnectionAsync stands apart and never joins a transaction.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Provides database access operations using Dapper and SQLite
/// </summary>
public class SqliteDataAccess : IDataAccess
{
    private readonly IConfiguration _config;

    public SqliteDataAccess(IConfiguration config)
    {
        _config = config;

        // Ensure SQLitePCL.batteries_v2.init() is called before any database access
        DatabaseHelper.EnsureBatteriesInitialized();
    }

    // Helper method to get connection string
    public string GetConnectionString(string name)
    {
        // The lookup reads the ConnectionStrings section of configuration; an unknown name throws
        // instead of yielding null, so callers fail before any connection is opened.
        return _config.GetConnectionString(name) ?? throw new InvalidOperationException($"Connection string '{name}' not found.");
    }

    /// <summary>
    /// Loads data from the database using the specified SQL statement and connection string.
    /// </summary>
    public async Task<List<T>> LoadDataAsync<T, U>(string sqlStatement, U parameters, string connectionStringName, bool isStoredProcedure = false)
    {
        try
        {
            var connectionString = GetConnectionString(connectionStringName);
            var commandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;

            // Join the ambient shared-write transaction
            // when one is active for this connection string. The shared
            // connection was opened with foreign keys ON, so we skip the
            // per-call EnableForeignKeys() round-trip.
            var ambient = AmbientTransaction.For(connectionStringName);
            // Both the shared connection and its transaction go to Dapper, so the query sees
            // uncommitted writes made earlier in the same transaction; this method does not
            // dispose either of them.
            if (ambient is not null)
            {
                var (conn, tx) = await ambient.EnlistAsync();
                return (await conn.QueryAsync<T>(sqlStatement, parameters, tx, commandType: commandType)).ToList();
            }

            // With no active transaction, each call gets its own connection, disposed on return,
            // so each statement commits on its own.
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();

            // Enable foreign keys for CASCADE delete support
            EnableForeignKeys(connection);

            // ToList reads every row before the connection is disposed at the end of the using
            // scope.
            return (await connection.QueryAsync<T>(sqlStatement, parameters, commandType: commandType)).ToList();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// To save data to the database using the specified SQL statement and connection string.
    /// </summary>
    public async Task<int> SaveDataAsync<T>(string sqlStatement, T parameters, string connectionStringName, bool isStoredProcedure = false)
    {
        try
        {
            var connectionString = GetConnectionString(connectionStringName);
            var commandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;

            // Join the ambient shared-write transaction
            // when one is active for this connection string. The shared
            // connection was opened with foreign keys ON, so we skip the
            // per-call EnableForeignKeys() round-trip.
            var ambient = AmbientTransaction.For(connectionStringName);
            if (ambient is not null)
            {
                var (conn, tx) = await ambient.EnlistAsync();
                // ExecuteAsync returns the affected-row count reported by the command, for example
                // 3 for an UPDATE that touches three rows.
                return await conn.ExecuteAsync(sqlStatement, parameters, tx, commandType: commandType);
            }

            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();

            // Enable foreign keys for CASCADE delete and proper constraint enforcement
            EnableForeignKeys(connection);

            return await connection.ExecuteAsync(sqlStatement, parameters, commandType: commandType);
        }
        catch (Exception)
        {
            throw;
        }
    }

    public bool HasConnectionString(string name)
    {
        return _config.GetConnectionString(name) != null;
    }

    /// <summary>
    /// The lambda is handed to AmbientTransaction.Begin rather than run here; ct is the token it is
    /// given for opening, and "Default" is used when no name is passed.
    /// </summary>
    public IDataTransaction BeginTransaction(string connectionStringName = "Default") =>
        AmbientTransaction.Begin(connectionStringName, async ct =>
        {
            var connectionString = GetConnectionString(connectionStringName);
            var conn = new SqliteConnection(connectionString);
            await conn.OpenAsync(ct);
            // Foreign keys are switched on as soon as the shared connection opens, so every
            // statement later enlisted on it is checked.
            EnableForeignKeys(conn);
            return conn;
        });

    public async Task<System.Data.IDbConnection> OpenConnectionAsync(string connectionStringName)
    {
        var ambient = AmbientTransaction.For(connectionStringName);
        if (ambient is not null)
        {
            var (conn, tx) = await ambient.EnlistAsync();
            // Inside a transaction the caller gets the shared connection and its transaction
            // wrapped in EnlistedConnection, not the bare SqliteConnection.
            return new EnlistedConnection(conn, tx);
        }
        var connectionString = GetConnectionString(connectionStringName);
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync();
        EnableForeignKeys(connection);
        // Outside a transaction the caller receives an opened connection and is responsible for
        // disposing it.
        return connection;
    }

    public async Task<bool> TestConnectionAsync(string connectionStringName)
    {
        try
        {
            // A missing name returns false up front, because GetConnectionString would throw for
            // it.
            if (!HasConnectionString(connectionStringName))
            {
                return false;
            }

            var connectionString = GetConnectionString(connectionStringName);
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();
            await using var cmd = connection.CreateCommand();
            // A trivial query proves the database can actually be read, not only that the
            // connection opened; foreign keys are not enabled because nothing is written.
            cmd.CommandText = "SELECT 1;";
            await cmd.ExecuteScalarAsync();
            return true;
        }
        catch
        {
            // Any failure while opening or querying becomes false, so the caller never sees the
            // exception details.
            return false;
        }
    }

    /// <summary>
    /// Enables foreign key constraint enforcement for SQLite
    /// Required for CASCADE delete operations to work properly
    /// </summary>
    private static void EnableForeignKeys(SqliteConnection connection)
    {
        using (var cmd = connection.CreateCommand())
        {
            // In SQLite this setting lasts only for the connection it runs on, so every connection
            // this class opens for data work runs it.
            cmd.CommandText = "PRAGMA foreign_keys = ON;";
            cmd.ExecuteNonQuery();
        }
    }
}
