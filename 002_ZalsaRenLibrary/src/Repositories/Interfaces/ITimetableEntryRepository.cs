/*
 * Entries of a timetable: raw rows, a detail grid for display, lookup by id or by joint key,
 * writes, and conflict probes. The probes share one shape: a dimension, a day and slot, an
 * optional entry to exclude and an optional timetable type.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ITimetableEntryRepository
{
    Task<IEnumerable<TimetableEntry>> GetByTimetableAsync(long schoolId, long timetableId);
    Task<IEnumerable<TimetableEntry>> GetBySchoolAsync(long schoolId);
    Task<IEnumerable<TimetableEntryDetailDto>> GetGridAsync(long schoolId, long timetableId);
    Task<TimetableEntry?> GetByIdAsync(long schoolId, long id);

    /// <summary>Every entry sharing the given joint key, optionally excluding
    /// one entry.</summary>
    Task<IEnumerable<TimetableEntry>> GetByJointKeyAsync(long schoolId, long jointKey, long? excludeId = null);

    Task<long> InsertAsync(long schoolId, TimetableEntry entity);
    Task<bool> UpdateAsync(long schoolId, TimetableEntry entity);
    Task<bool> DeleteAsync(long schoolId, long id);
    /// <summary>
    /// Clears every entry of one timetable at once and returns an int.
    /// </summary>
    Task<int> DeleteByTimetableAsync(long schoolId, long timetableId);

    // Conflict-detection helpers — "is this slot already taken for..."
    // Each returns any row using the same dimension(s); the caller decides
    // if that's actually a conflict.
    Task<IEnumerable<TimetableEntry>> GetTeacherEntriesAsync(long schoolId, long teacherId, int dayOfWeek, long timeSlotId, long? excludeId = null, long? timetableTypeId = null);
    /// <summary>
    /// As with the teacher probe, excludeId lets an entry being edited leave itself out of the
    /// results, and timetableTypeId narrows the check to one type.
    /// </summary>
    Task<IEnumerable<TimetableEntry>> GetRoomEntriesAsync(long schoolId, long roomId, int dayOfWeek, long timeSlotId, long? excludeId = null, long? timetableTypeId = null);
    /// <summary>
    /// Checks a teaching group as a whole; overlaps through its member classes need
    /// GetEntriesByUnderlyingClassesAsync.
    /// </summary>
    Task<IEnumerable<TimetableEntry>> GetGroupEntriesAsync(long schoolId, long teachingGroupId, int dayOfWeek, long timeSlotId, long? excludeId = null, long? timetableTypeId = null);

    /// <summary>Entries for any of the given underlying classes on the same
    /// day / slot / timetable type, for conflict detection.</summary>
    Task<IEnumerable<TimetableEntry>> GetEntriesByUnderlyingClassesAsync(
        long schoolId, IEnumerable<long> classIds, int dayOfWeek, long timeSlotId,
        long? excludeId = null, long? timetableTypeId = null);
}
