/*
 * Reads the report types shared by all schools, as a full list, by Id or by code. Nothing here
 * writes or logs changes.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories;

/// Reads only; no SyncTracker (types are not per-school and are never written
/// from here).
public class ReportTypeRepository : IReportTypeRepository
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";

    public ReportTypeRepository(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    public async Task<IReadOnlyList<ReportType>> GetAllAsync()
    {
        const string sql = "SELECT Id, Code, Name, Description, Size, DataSourceName, IsSystem FROM reporttypes ORDER BY Name;";
        // The query takes no parameters, so an empty anonymous object is passed as the parameter
        // argument.
        return await _dataAccess.LoadDataAsync<ReportType, object>(sql, new { }, ConnName);
    }

    public async Task<ReportType?> GetByIdAsync(long id)
    {
        const string sql = "SELECT Id, Code, Name, Description, Size, DataSourceName, IsSystem FROM reporttypes WHERE Id = @Id;";
        var rows = await _dataAccess.LoadDataAsync<ReportType, object>(sql, new { Id = id }, ConnName);
        // Returns null when no type has that Id.
        return rows.FirstOrDefault();
    }

    public async Task<ReportType?> GetByCodeAsync(string code)
    {
        // The code goes into the query unchanged, with no trimming here. Returns null when no type
        // has it.
        const string sql = "SELECT Id, Code, Name, Description, Size, DataSourceName, IsSystem FROM reporttypes WHERE Code = @Code;";
        var rows = await _dataAccess.LoadDataAsync<ReportType, object>(sql, new { Code = code }, ConnName);
        return rows.FirstOrDefault();
    }
}
