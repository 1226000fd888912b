/*
 * A per-school catalogue of services with list, single lookup, insert, update and delete. Every
 * call takes the school id first, and the single lookup may return null.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface IServiceRepository
{
    Task<List<Service>> GetServicesBySchoolAsync(long schoolId);
    Task<Service?>      GetServiceByIdAsync(long schoolId, long serviceId);
    Task<long>          InsertServiceAsync(long schoolId, Service service);
    Task<bool>          UpdateServiceAsync(long schoolId, Service service);
    Task<bool>          DeleteServiceAsync(long schoolId, long serviceId);
}
