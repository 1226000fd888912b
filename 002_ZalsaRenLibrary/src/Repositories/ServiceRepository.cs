/*
 * Keeps the school's catalogue of billable services in the services table, each scoped by SchoolId
 * with an optional account link and an active flag. Listing returns active services only, while
 * lookup by Id does not filter on the flag, and every write is followed by a sync log call whose
 * failure is swallowed.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class ServiceRepository : IServiceRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public ServiceRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<List<Service>> GetServicesBySchoolAsync(long schoolId)
    {
        // Only rows with IsActive = 1 are listed, sorted by ServiceName.
        const string sql = @"SELECT Id, SchoolId, AccountId, ServiceName, Description, IsActive FROM services WHERE SchoolId = @SchoolId AND IsActive = 1 ORDER BY ServiceName;";
        return await _dataAccess.LoadDataAsync<Service, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    public async Task<Service> GetServiceByIdAsync(long schoolId, long serviceId)
    {
        // No IsActive filter here, so an inactive service is still found by Id; FirstOrDefault
        // gives null when no row matches the Id within the school.
        const string sql = @"SELECT Id, SchoolId, AccountId, ServiceName, Description, IsActive FROM services WHERE Id = @Id AND SchoolId = @SchoolId;";
        var result = await _dataAccess.LoadDataAsync<Service, object>(sql, new { Id = serviceId, SchoolId = schoolId }, ConnName);
        return result.FirstOrDefault();
    }

    public async Task<long> InsertServiceAsync(long schoolId, Service service)
    {
        service.SchoolId = schoolId;
        // SchoolId and a generated Id are set on the caller's object; IsActive and AccountId are
        // written as the caller gave them.
        service.Id = await _idGenerator.NextIdAsync("services", schoolId);
        
        const string sql = @"INSERT INTO services (Id, SchoolId, AccountId, ServiceName, Description, IsActive) VALUES (@Id, @SchoolId, @AccountId, @ServiceName, @Description, @IsActive);";
        await _dataAccess.SaveDataAsync(sql, service, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("services", "INSERT", schoolId, service.Id, service);
        }
        catch { }
        
        return service.Id;
    }

    public async Task<bool> UpdateServiceAsync(long schoolId, Service service)
    {
        // Only name and description change; AccountId and IsActive keep their stored values, and
        // true is returned whatever the UPDATE matched.
        service.SchoolId = schoolId;
        const string sql = @"UPDATE services SET ServiceName = @ServiceName, Description = @Description WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, service, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("services", "UPDATE", schoolId, service.Id, service);
        }
        catch { }
        
        return true;
    }

    public async Task<bool> DeleteServiceAsync(long schoolId, long serviceId)
    {
        // Hard delete, scoped by SchoolId so an Id from another school removes nothing.
        const string sql = @"DELETE FROM services WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = serviceId, SchoolId = schoolId }, ConnName);
        
        try
        {
            await _syncTracker.LogChangeAsync("services", "DELETE", schoolId, serviceId, null);
        }
        catch { }
        
        return true;
    }
}
