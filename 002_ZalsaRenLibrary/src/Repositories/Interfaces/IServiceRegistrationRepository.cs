/*
 * Service registrations per class and year: the read needs school, class and year, while writes
 * need only the school plus the registration or its id.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface IServiceRegistrationRepository
{
    Task<List<ServiceRegistration>> GetByClassAsync(long schoolId, long classId, long academicYearId);
    Task<long>  InsertServiceRegistrationAsync(long schoolId, ServiceRegistration reg);
    Task<bool>  UpdateServiceRegistrationAsync(long schoolId, ServiceRegistration reg);
    Task<bool>  DeleteServiceRegistrationAsync(long schoolId, long id);
}
