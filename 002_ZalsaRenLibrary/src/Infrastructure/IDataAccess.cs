/*
 * Declares the data-access contract: typed reads and writes against a named connection string, as
 * plain SQL by default or as stored procedures when isStoredProcedure is true, plus transactions,
 * raw connections and connection checks.
 */
using System.Data;

namespace ZalsaRen.Library.Infrastructure;

public interface IDataAccess
{
    string GetConnectionString(string name);
    Task<List<T>> LoadDataAsync<T, U>(string sqlStatement, U parameters, string connectionStringName = "Default", bool isStoredProcedure = false);
    Task<int> SaveDataAsync<T>(string sqlStatement, T parameters, string connectionStringName = "Default", bool isStoredProcedure = false);
    IDataTransaction BeginTransaction(string connectionStringName = "Default");
    Task<IDbConnection> OpenConnectionAsync(string connectionStringName);
    bool HasConnectionString(string name);
    Task<bool> TestConnectionAsync(string connectionStringName);
}
