/*
 * Declares the teacher-availability operations, each scoped by schoolId: read a teacher's rows,
 * check one day-and-slot cell, upsert a single cell, and delete a row by its id.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>The times a teacher has marked themselves available or unavailable.
/// Thin orchestrator over <see cref="ITeacherAvailabilityRepository"/> — adds
/// defensive validation (DayOfWeek range, teacherId/slotId non-null) so the UI doesn't
/// fumble. Business logic lives elsewhere, not here.</summary>
public interface ITeacherAvailabilityService
{
    /// <summary>
    /// Read-only lookup of the stored availability rows for one teacher within one school.
    /// </summary>
    Task<IEnumerable<TeacherAvailability>> GetForTeacherAsync(long schoolId, long teacherId);

    /// <summary>True if the matrix says OK to put the teacher in this slot.</summary>
    Task<bool> IsAvailableAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId);

    /// <summary>Upsert one (teacher, day, slot) cell — typically from a single grid
    /// click in the admin studio. Returns the id of the record written, which ClearAsync later
    /// takes to remove it.</summary>
    Task<long> SetAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId,
                        bool isAvailable, string? reason = null);

    /// <summary>Remove a row entirely.</summary>
    Task<bool> ClearAsync(long schoolId, long availabilityId);
}
