/*
 * Stores fee definitions (code, name and an AccountId) for a school, and every statement is scoped
 * by SchoolId. Writes run through IDataAccess on the "Default" connection and are then reported to
 * ISyncTracker. Any failure while logging is swallowed, so the method still returns normally after
 * the row is saved.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Fee data access using Dapper.
/// </summary>
public class FeeRepository : IFeeRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public FeeRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<Fee>> GetFeesBySchoolAsync(long schoolId)
    {
        // Fees come back alphabetically by name.
        const string sql = "SELECT Id, SchoolId, AccountId, FeeCode, FeeName FROM fees WHERE SchoolId = @SchoolId ORDER BY FeeName;";
        return await _dataAccess.LoadDataAsync<Fee, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    public async Task<Fee?> GetFeeByIdAsync(long schoolId, long feeId)
    {
        const string sql = "SELECT Id, SchoolId, AccountId, FeeCode, FeeName FROM fees WHERE Id = @Id AND SchoolId = @SchoolId;";
        var results = await _dataAccess.LoadDataAsync<Fee, object>(sql, new { Id = feeId, SchoolId = schoolId }, ConnName);
        // Null is returned when no fee has that Id in this school, including when the Id belongs
        // to another school.
        return results.FirstOrDefault();
    }

    public async Task<long> InsertFeeAsync(long schoolId, Fee fee)
    {
        fee.SchoolId = schoolId;
        // The Id is generated per table and school and set on the passed fee before the insert, so
        // the caller and the sync log both see it.
        fee.Id = await _idGenerator.NextIdAsync("fees", schoolId);

        const string sql = "INSERT INTO fees (Id, SchoolId, AccountId, FeeCode, FeeName) VALUES (@Id, @SchoolId, @AccountId, @FeeCode, @FeeName);";
        await _dataAccess.SaveDataAsync(sql, fee, ConnName);
        try { await _syncTracker.LogChangeAsync("fees", "INSERT", schoolId, fee.Id, fee); } catch { }
        return fee.Id;
    }

    public async Task<bool> UpdateFeeAsync(long schoolId, Fee fee)
    {
        // AccountId is left as stored, and only code and name change. The schoolId argument is
        // set on the fee, so the WHERE and the change log use the same school.
        fee.SchoolId = schoolId;
        const string sql = "UPDATE fees SET FeeCode = @FeeCode, FeeName = @FeeName WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, fee, ConnName);
        try { await _syncTracker.LogChangeAsync("fees", "UPDATE", schoolId, fee.Id, fee); } catch { }
        // True comes back whenever the statement does not throw, even if no row matched.
        return true;
    }

    public async Task<bool> DeleteFeeAsync(long schoolId, long feeId)
    {
        const string sql = "DELETE FROM fees WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = feeId, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("fees", "DELETE", schoolId, feeId, null); } catch { }
        return true;
    }
}
