/*
 * Declares a factory that hands out new database connections.
 */
using System.Data;

namespace ZalsaRen.Library.Infrastructure;

public interface IDbConnectionFactory
{
    IDbConnection CreateConnection();
}
