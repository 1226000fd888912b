/*
 * Suggests slots, teachers and rooms for booking on one timetable, each list capped by maxResults,
 * which is five unless the caller gives another number. The slot search comes in two forms: one
 * loads its own data, and one takes a SchedulingSnapshot, so a caller asking about many groups
 * loads the reference data only once.
 */
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// The "which slot can I choose?" half of booking, against the same persisted data
/// <see cref="IConflictDetectionService"/> reads, scoped to one timetable at a time.
/// </summary>
public interface ITimetableSuggestionService
{
    /// <summary>The slots a teaching group could take on a timetable, judged against its persisted
    /// entries through <see cref="IConflictDetectionService"/>.</summary>
    Task<IReadOnlyList<SlotSuggestion>> SuggestSlotsAsync(
        long schoolId, long timetableId, long teachingGroupId, long? teacherId, long? roomId,
        int desiredDayOfWeek, long desiredTimeSlotId, int maxResults = 5, CancellationToken ct = default);

    /// <summary>The same question against a caller-supplied snapshot — the scheduler's own pass
    /// asks the same per group this shape asks, and loading reference data it
    /// already holds for every group is what the batched caller is over.</summary>
    Task<IReadOnlyList<SlotSuggestion>> SuggestSlotsAsync(
        long schoolId, long timetableId, long teachingGroupId, long? teacherId, long? roomId,
        int desiredDayOfWeek, long desiredTimeSlotId, SchedulingSnapshot snapshot,
        int maxResults = 5, CancellationToken ct = default);

    /// <summary>The teachers qualified for the subject who could take the group at the given day and slot.</summary>
    Task<IReadOnlyList<TeacherSuggestion>> SuggestTeachersAsync(
        long schoolId, long academicYearId, long subjectId,
        long teachingGroupId, int dayOfWeek, long timeSlotId, int maxResults = 5,
        CancellationToken ct = default);
    /// <summary>
    /// Names no timetable or group, only a day, a slot and optional room needs, whose defaults are
    /// a capacity of 0 and no room type.
    /// </summary>
    Task<IReadOnlyList<RoomSuggestion>> SuggestRoomsAsync(
        long schoolId, int dayOfWeek, long timeSlotId, int requiredCapacity = 0,
        string? requiredRoomType = null, int maxResults = 5, CancellationToken ct = default);
}
