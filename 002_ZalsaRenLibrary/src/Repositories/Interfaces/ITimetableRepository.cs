/*
 * Timetables per school, filtered by optional year, session and type, or found by the classes they
 * cover. Publishing and locking each have their own setter, apart from the general update.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ITimetableRepository
{
    Task<IEnumerable<Timetable>> GetAllAsync(long schoolId, long? academicYearId = null, long? sessionId = null, long? typeId = null);

    /// <summary>
    /// Timetables of the given type and academic year that cover the given
    /// underlying classes, optionally limited to a session.
    /// </summary>
    Task<IEnumerable<Timetable>> GetByClassIdsAsync(long schoolId, IEnumerable<long> classIds, long timetableTypeId, long academicYearId, long? sessionId = null);
    Task<Timetable?> GetByIdAsync(long schoolId, long id);
    Task<long> InsertAsync(long schoolId, Timetable entity);
    Task<bool> UpdateAsync(long schoolId, Timetable entity);
    Task<bool> DeleteAsync(long schoolId, long id);
    Task<bool> SetPublishedAsync(long schoolId, long id, bool isPublished);
    Task<bool> SetLockedAsync(long schoolId, long id, bool isLocked);
}
