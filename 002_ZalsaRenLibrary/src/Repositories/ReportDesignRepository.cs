/*
 * Reads the report designs attached to each report type. Designs carry no SchoolId, so every
 * school sees the same list, and nothing here writes or logs changes.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories;

/// Reads only — no SyncTracker, no writes. Designs are not per-school, so every
/// school shares the same design list.
public class ReportDesignRepository : IReportDesignRepository
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";

    public ReportDesignRepository(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    public async Task<IReadOnlyList<ReportDesign>> GetByTypeAsync(long reportTypeId)
    {
        // IsDefault DESC puts default designs first, then the rest sorted by name.
        const string sql = "SELECT Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem FROM reportdesigns WHERE ReportTypeId = @ReportTypeId ORDER BY IsDefault DESC, Name;";
        // Returns an empty list for a type that has no designs or does not exist.
        return await _dataAccess.LoadDataAsync<ReportDesign, object>(sql, new { ReportTypeId = reportTypeId }, ConnName);
    }

    public async Task<ReportDesign?> GetByIdAsync(long designId)
    {
        const string sql = "SELECT Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem FROM reportdesigns WHERE Id = @Id;";
        var rows = await _dataAccess.LoadDataAsync<ReportDesign, object>(sql, new { Id = designId }, ConnName);
        // Returns null when no design has that Id.
        return rows.FirstOrDefault();
    }

    public async Task<ReportDesign?> GetDefaultForTypeAsync(long reportTypeId)
    {
        // If a type has several designs marked default, the lowest Id wins. With none marked, the
        // result is null rather than some other design.
        const string sql = "SELECT Id, ReportTypeId, Code, Name, Description, FrxFile, IsDefault, IsSystem FROM reportdesigns WHERE ReportTypeId = @ReportTypeId AND IsDefault = 1 ORDER BY Id LIMIT 1;";
        var rows = await _dataAccess.LoadDataAsync<ReportDesign, object>(sql, new { ReportTypeId = reportTypeId }, ConnName);
        return rows.FirstOrDefault();
    }
}
