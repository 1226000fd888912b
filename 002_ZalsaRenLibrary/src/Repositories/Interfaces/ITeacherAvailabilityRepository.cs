/*
 * Teacher availability by day of week and time slot: read per teacher or school-wide, upsert one
 * entry, delete by id, or ask whether a teacher is free.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ITeacherAvailabilityRepository
{
    Task<IEnumerable<TeacherAvailability>> GetForTeacherAsync(long schoolId, long teacherId);
    Task<IEnumerable<TeacherAvailability>> GetForSchoolAsync(long schoolId);
    Task<long> UpsertAsync(long schoolId, TeacherAvailability entity);
    Task<bool> DeleteAsync(long schoolId, long id);
    Task<bool> IsAvailableAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId);
}
