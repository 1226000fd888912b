/*
 * Timetable types per school. EnsureSystemTypesAsync takes only the school id and acts on that
 * school's built-in types.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ITimetableTypeRepository
{
    Task<IEnumerable<TimetableType>> GetAllAsync(long schoolId);
    Task<TimetableType?> GetByIdAsync(long schoolId, long id);
    Task<long> InsertAsync(long schoolId, TimetableType entity);
    Task<bool> UpdateAsync(long schoolId, TimetableType entity);
    Task<bool> DeleteAsync(long schoolId, long id);
    Task EnsureSystemTypesAsync(long schoolId);
}
