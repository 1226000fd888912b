/*
 * Forwards reads and deletes straight to the repository. SetAsync first rejects non-positive
 * teacher or slot ids and a day outside 1..7, then builds a row and passes it to the repository's
 * upsert.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Timetable;

public sealed class TeacherAvailabilityService : ITeacherAvailabilityService
{
    private readonly ITeacherAvailabilityRepository _repo;

    public TeacherAvailabilityService(ITeacherAvailabilityRepository repo)
    {
        // A null repository fails at construction, so the methods can use _repo without checks.
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
    }

    public Task<IEnumerable<TeacherAvailability>> GetForTeacherAsync(long schoolId, long teacherId)
        => _repo.GetForTeacherAsync(schoolId, teacherId);

    public Task<bool> IsAvailableAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId)
        => _repo.IsAvailableAsync(schoolId, teacherId, dayOfWeek, timeSlotId);

    public Task<long> SetAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId,
        bool isAvailable, string? reason = null)
    {
        // The checks run before any row is built, so the repository never sees a bad value; for
        // example, teacherId 0 throws ArgumentException naming teacherId.
        if (teacherId <= 0)        throw new ArgumentException("TeacherId required.", nameof(teacherId));
        if (timeSlotId <= 0)       throw new ArgumentException("TimeSlotId required.", nameof(timeSlotId));
        // Accepts 1..7 inclusive, so 0 or 8 throws.
        if (dayOfWeek < 1 || 7 < dayOfWeek) throw new ArgumentException("DayOfWeek must be 1..7.", nameof(dayOfWeek));

        var row = new TeacherAvailability
        {
            TeacherId   = teacherId,
            DayOfWeek   = dayOfWeek,
            TimeSlotId  = timeSlotId,
            IsAvailable = isAvailable,
            Reason      = reason,
        };
        // schoolId travels beside the row rather than on it.
        return _repo.UpsertAsync(schoolId, row);
    }

    /// <summary>
    /// Deletes by availability row id, with no input checks.
    /// </summary>
    public Task<bool> ClearAsync(long schoolId, long availabilityId)
        => _repo.DeleteAsync(schoolId, availabilityId);
}
