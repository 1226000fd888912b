/*
 * Stores the price and compulsory flag of a service for one class in one academic year, as
 * serviceregistration rows that enrolments then point to. Reads are scoped by school, class and
 * year, and insert, update and hard delete each log a sync change afterwards, ignoring any logging
 * failure.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class ServiceRegistrationRepository : IServiceRegistrationRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public ServiceRegistrationRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<ServiceRegistration>> GetByClassAsync(
        long schoolId,
        long classId, 
        long academicYearId)
    {
        // The LEFT JOIN to services is used only for ordering: compulsory rows come first, then
        // rows sort by service name, with Id as the final tie-break. A registration whose service
        // row is missing is still returned.
        const string sql = @"SELECT sr.Id, sr.SchoolId, sr.AcademicYearId, sr.ClassId, sr.ServiceId,
                           sr.ServiceAmount, sr.IsCompulsory
                    FROM serviceregistration sr
                    LEFT JOIN services s ON s.Id = sr.ServiceId
                    WHERE sr.SchoolId = @SchoolId AND sr.ClassId = @ClassId
                      AND sr.AcademicYearId = @AcademicYearId
                    ORDER BY sr.IsCompulsory DESC, s.ServiceName, sr.Id;";
        
        return await _dataAccess.LoadDataAsync<ServiceRegistration, object>(
            sql, 
            new { SchoolId = schoolId, ClassId = classId, AcademicYearId = academicYearId }, 
            ConnName);
    }

    public async Task<long> InsertServiceRegistrationAsync(long schoolId, ServiceRegistration reg)
    {
        reg.SchoolId = schoolId;
        // Id and SchoolId are written onto the caller's object, which is also the payload logged
        // for sync.
        reg.Id = await _idGenerator.NextIdAsync("serviceregistration", schoolId);
        
        const string sql = @"INSERT INTO serviceregistration (Id, SchoolId, AcademicYearId, ClassId, ServiceId, ServiceAmount, IsCompulsory)
                    VALUES (@Id, @SchoolId, @AcademicYearId, @ClassId, @ServiceId, @ServiceAmount, @IsCompulsory);";
        
        await _dataAccess.SaveDataAsync(sql, reg, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("serviceregistration", "INSERT", schoolId, reg.Id, reg);
        }
        catch { }
        
        return reg.Id;
    }

    public async Task<bool> UpdateServiceRegistrationAsync(long schoolId, ServiceRegistration reg)
    {
        // Only the amount and compulsory flag can change; year, class and service stay as
        // inserted.
        reg.SchoolId = schoolId;
        const string sql = @"UPDATE serviceregistration SET ServiceAmount = @ServiceAmount, IsCompulsory = @IsCompulsory
                    WHERE Id = @Id AND SchoolId = @SchoolId;";
        
        await _dataAccess.SaveDataAsync(sql, reg, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("serviceregistration", "UPDATE", schoolId, reg.Id, reg);
        }
        catch { }
        
        // True is returned whatever the number of rows the UPDATE matched.
        return true;
    }

    public async Task<bool> DeleteServiceRegistrationAsync(long schoolId, long id)
    {
        // Hard delete: the row is removed, not flagged.
        const string sql = @"DELETE FROM serviceregistration WHERE Id = @Id AND SchoolId = @SchoolId;";
        
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        
        try
        {
            // The DELETE log carries only the Id, with a null payload.
            await _syncTracker.LogChangeAsync("serviceregistration", "DELETE", schoolId, id, null);
        }
        catch { }
        
        return true;
    }
}
