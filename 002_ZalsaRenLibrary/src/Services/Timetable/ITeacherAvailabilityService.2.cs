/*
 * Reads and writes availability marks for teachers, one per day of week and time slot.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>The times a teacher has marked themselves available or unavailable.</summary>
public interface ITeacherAvailabilityService
{
    Task<IEnumerable<TeacherAvailability>> GetForTeacherAsync(long schoolId, long teacherId);

    Task<bool> IsAvailableAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId);

    /// <summary>
    /// Returns the id of the record written, which ClearAsync later takes to remove it.
    /// </summary>
    Task<long> SetAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId, bool isAvailable,
        string? reason = null);

    Task<bool> ClearAsync(long schoolId, long availabilityId);
}
