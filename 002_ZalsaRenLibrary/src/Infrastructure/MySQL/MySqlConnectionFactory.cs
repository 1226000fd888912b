/*
 * Hands out MySQL connections built from one fixed connection string, for code that works against
 * IDbConnection.
 */
using System.Data;
using MySqlConnector;

namespace ZalsaRen.Library.Infrastructure.MySQL;

public class MySqlConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    public MySqlConnectionFactory(string connectionString)
    {
        _connectionString = connectionString;
    }

    public IDbConnection CreateConnection()
    {
        // The connection comes back unopened, and the caller opens and disposes it.
        return new MySqlConnection(_connectionString);
    }
}
