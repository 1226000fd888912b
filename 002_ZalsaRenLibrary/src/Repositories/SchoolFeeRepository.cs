/*
 * Stores which catalog fee each class pays in an academic year, with the billed amount and a
 * compulsory flag, as schoolfees rows scoped to a school. Two reads list a year's rows either for
 * the whole school or for one class. Insert, update and delete each write through the data access
 * and then log the change for sync, ignoring any logging error.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Persists the per-class fees for an academic year — which catalog fees each class pays, the
/// billed amount, and whether it is compulsory for the class. All access is scoped to a <c>schoolId</c>.
/// </summary>
public class SchoolFeeRepository : ISchoolFeeRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public SchoolFeeRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<SchoolFee>> GetAllBySchoolAsync(long schoolId, long academicYearId)
    {
        // Ordering by ClassId first keeps each class's fees together, with FeeId as the tiebreak.
        string sql = @"SELECT Id, SchoolId, AcademicYearId, ClassId, FeeId, FeeAmount, IsCompulsory
                    FROM schoolfees
                    WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
                    ORDER BY ClassId, FeeId;";

        var results = await _dataAccess.LoadDataAsync<SchoolFee, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName, isStoredProcedure: false);
        return results;
    }

    /// <summary>
    /// Returns one class's fees for the year. The catalog join affects only sort order, so a fee
    /// row whose catalog entry is missing is still returned, and sf.Id makes the final order
    /// deterministic.
    /// </summary>
    public async Task<List<SchoolFee>> GetByClassAsync(long schoolId, long classId, long academicYearId)
    {
        // Join the catalog to order compulsory rows first, then by fee name.
        string sql = @"SELECT sf.Id, sf.SchoolId, sf.AcademicYearId, sf.ClassId, sf.FeeId,
                           sf.FeeAmount, sf.IsCompulsory
                    FROM schoolfees sf
                    LEFT JOIN fees f ON f.Id = sf.FeeId
                    WHERE sf.SchoolId = @SchoolId AND sf.ClassId = @ClassId
                      AND sf.AcademicYearId = @AcademicYearId
                    ORDER BY sf.IsCompulsory DESC, f.FeeName, sf.Id;";

        var results = await _dataAccess.LoadDataAsync<SchoolFee, object>(sql,
            new { SchoolId = schoolId, ClassId = classId, AcademicYearId = academicYearId }, ConnName, isStoredProcedure: false);
        return results;
    }

    public async Task<long> InsertSchoolFeeAsync(long schoolId, SchoolFee fee)
    {
        if (fee == null) throw new ArgumentNullException(nameof(fee));
        fee.SchoolId = schoolId;
        // Always takes a fresh id from the generator and overwrites any Id already set on the fee.
        fee.Id = await _idGenerator.NextIdAsync("schoolfees", schoolId);

        string sql = @"INSERT INTO schoolfees (Id, SchoolId, AcademicYearId, ClassId, FeeId, FeeAmount, IsCompulsory) VALUES (@Id, @SchoolId, @AcademicYearId, @ClassId, @FeeId, @FeeAmount, @IsCompulsory);";
        await _dataAccess.SaveDataAsync(sql, fee, ConnName, isStoredProcedure: false);
        // A failed sync log is swallowed after the row is saved.
        try { await _syncTracker.LogChangeAsync("schoolfees", "INSERT", schoolId, fee.Id, fee); } catch { }
        return fee.Id;
    }

    public async Task<bool> UpdateSchoolFeeAsync(long schoolId, SchoolFee fee)
    {
        if (fee == null) throw new ArgumentNullException(nameof(fee));
        fee.SchoolId = schoolId;

        // Only FeeAmount and IsCompulsory change here. AcademicYearId, ClassId and FeeId stay as
        // they were inserted, whatever the passed object holds.
        string sql = @"UPDATE schoolfees SET FeeAmount = @FeeAmount, IsCompulsory = @IsCompulsory WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, fee, ConnName, isStoredProcedure: false);
        try { await _syncTracker.LogChangeAsync("schoolfees", "UPDATE", schoolId, fee.Id, fee); } catch { }
        // Returns true even when no row of this school had the Id.
        return true;
    }

    public async Task<bool> DeleteSchoolFeeAsync(long schoolId, long id)
    {
        string sql = "DELETE FROM schoolfees WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName, isStoredProcedure: false);
        // Deletes are logged with a null payload; only the id identifies the removed row.
        try { await _syncTracker.LogChangeAsync("schoolfees", "DELETE", schoolId, id, null); } catch { }
        return true;
    }
}
