/*
 * Time slots per school, optionally filtered by the timetable type they apply to, with separate
 * per-day enable flags.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ITimeSlotRepository
{
    Task<IEnumerable<TimeSlot>> GetAllAsync(long schoolId, long? appliesToTypeId = null);
    Task<TimeSlot?> GetByIdAsync(long schoolId, long id);
    Task<long> InsertAsync(long schoolId, TimeSlot entity);
    Task<bool> UpdateAsync(long schoolId, TimeSlot entity);
    Task<bool> DeleteAsync(long schoolId, long id);

    // Per-day enable-flags.
    Task<IEnumerable<TimeSlotDay>> GetDaysForSlotAsync(long schoolId, long timeSlotId);
    Task<IEnumerable<TimeSlotDay>> GetDaysForSchoolAsync(long schoolId); // bulk for school-wide load
    /// <summary>
    /// Takes the enabled days for one slot as a single collection rather than one day at a time.
    /// </summary>
    Task SetDaysAsync(long schoolId, long timeSlotId, IEnumerable<int> enabledDays);
}
