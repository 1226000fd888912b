/*
 * Runs Dapper queries and commands against named MySQL connection strings from configuration. Each
 * call goes either onto the ambient transaction registered under that name, or onto a fresh
 * connection opened for that call alone. Every connection opened here passes through OpenAsync, so
 * each session has PIPES_AS_CONCAT before any caller SQL runs. BeginTransaction registers the
 * opener that the ambient transaction uses. The load, save and open methods look that transaction
 * up by name on every call.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace ZalsaRen.Library.Infrastructure.MySQL;

public class MySqlDataAccess : IDataAccess
{

    private readonly IConfiguration _config;

    public MySqlDataAccess(IConfiguration config)
    {
        _config = config;
    }

    public string GetConnectionString(string name)
    {
        // Reads from the ConnectionStrings section. A missing name throws instead of returning
        // null, so callers fail before anything is opened.
        return _config.GetConnectionString(name) ?? throw new InvalidOperationException($"Connection string '{name}' not found.");
    }

    public bool HasConnectionString(string name)
    {
        return _config.GetConnectionString(name) is not null;
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose.
    /// </summary>
    private static async Task<MySqlConnection> OpenAsync(string connectionString)
    {
        var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();

        // Allow '||' as string concatenation.
        // The setting is session-scoped, so it is applied once per opened connection.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SET SESSION sql_mode = CONCAT(@@sql_mode, ',PIPES_AS_CONCAT');";
        await cmd.ExecuteNonQueryAsync();

        return connection;
    }

    public async Task<List<T>> LoadDataAsync<T, U>(
        string sqlStatement,
        U parameters,
        string connectionStringName,
        bool isStoredProcedure = false)
    {
        // Resolved before the ambient check, so an unknown name throws even inside a transaction.
        string connectionString = GetConnectionString(connectionStringName);
        var commandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;

        // Inside a transaction scope every statement must run on the SAME connection and
        // transaction, otherwise its writes are invisible to the rest of the unit of work.
        if (AmbientTransaction.For(connectionStringName) is { } ambient)
        {
            // The enlisted connection is not disposed here, because it belongs to the ambient
            // transaction.
            var (connection, transaction) = await ambient.EnlistAsync();
            var rows = await connection.QueryAsync<T>(sqlStatement, parameters, transaction, commandType: commandType);
            return rows.ToList();
        }

        // Disposed when the method returns. ToList copies the rows into a list before that
        // happens.
        using var standalone = await OpenAsync(connectionString);
        {
            var rows = await standalone.QueryAsync<T>(sqlStatement, parameters, commandType: commandType);
            return rows.ToList();
        }
    }

    public async Task<int> SaveDataAsync<T>(
        string sqlStatement,
        T parameters,
        string connectionStringName,
        bool isStoredProcedure = false)
    {
        string connectionString = GetConnectionString(connectionStringName);
        var commandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;

        if (AmbientTransaction.For(connectionStringName) is { } ambient)
        {
            // Passing the ambient transaction makes the write part of the shared unit of work.
            var (connection, transaction) = await ambient.EnlistAsync();
            return await connection.ExecuteAsync(sqlStatement, parameters, transaction, commandType: commandType);
        }

        using var standalone = await OpenAsync(connectionString);
        {
            return await standalone.ExecuteAsync(sqlStatement, parameters, commandType: commandType);
        }
    }

    /// <summary>
    /// Begins an atomic unit of work on a connection pool.
    ///
    /// Every statement issued through this service while the returned instance is alive
    /// runs on one shared connection and transaction.
    /// </summary>
    public IDataTransaction BeginTransaction(string connectionStringName = "Default")
    {
        return AmbientTransaction.Begin(
            connectionStringName,
            async ct =>
            {
                // Routed through OpenAsync, so the shared transaction connection gets the same
                // session settings as standalone ones.
                return await OpenAsync(GetConnectionString(connectionStringName));
            });
    }

    /// <summary>
    /// Returns a connection that participates in the current ambient transaction when
    /// <paramref name="connectionStringName"/> is its pool, and a standalone one otherwise.
    /// </summary>
    public async Task<IDbConnection> OpenConnectionAsync(string connectionStringName)
    {
        if (AmbientTransaction.For(connectionStringName) is { } ambient)
        {
            var (connection, transaction) = await ambient.EnlistAsync();
            // Wrapped so the caller receives an IDbConnection tied to the ambient connection and
            // transaction.
            return new EnlistedConnection(connection, transaction);
        }

        // A standalone connection is returned already open, and the caller owns it.
        return await OpenAsync(GetConnectionString(connectionStringName));
    }

    /// <summary>
    /// Checks that the named connection string is present and that the MySQL server it points to
    /// accepts a connection.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionStringName)
    {
        try
        {
            // Checked first, so a missing name returns false directly instead of throwing from
            // GetConnectionString.
            if (!HasConnectionString(connectionStringName))
                return false;

            using var connection = await OpenAsync(GetConnectionString(connectionStringName));
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT 1;";
            // Opening has already run the session SET. SELECT 1 confirms that a plain query also
            // succeeds.
            await cmd.ExecuteScalarAsync();
            return true;
        }
        catch
        {
            // Any failure means the endpoint is unusable for this application: an unreachable host,
            // a wrong port, incorrect credentials or a missing database all land here.
            return false;
        }
    }
}
