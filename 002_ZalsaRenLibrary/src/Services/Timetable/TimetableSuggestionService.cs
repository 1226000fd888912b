/*
 * Suggests alternatives for a lesson that cannot be placed: other free periods, qualified teachers
 * who are free, and free rooms. Slot and teacher suggestions build a probe PlacementCandidate and
 * keep it only when ScheduleRules.Evaluate returns no entries against a snapshot from the loader.
 * Room suggestions instead remove the rooms that the snapshot's lessons already hold at that day
 * and slot. Each method checks cancellation before every candidate and stops once maxResults have
 * been collected. The slot overload without a snapshot passes null to the full overload, which
 * then loads one itself.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// Suggests alternatives for a period that cannot be placed. Every candidate is
/// run through <see cref="ScheduleRules.Evaluate"/> against one shared
/// <see cref="SchedulingSnapshot"/>, so a suggested slot can never contradict the
/// verdict the grid later gives it.
/// </summary>
public sealed class TimetableSuggestionService : ITimetableSuggestionService
{
    private readonly ITimeSlotRepository _slots;
    private readonly ISchedulingSnapshotLoader _snapshots;
    private readonly IRoomRepository _rooms;
    private readonly ISubjectTeacherRepository _subjectTeachers;

    public TimetableSuggestionService(
        ITimeSlotRepository slots,
        ISchedulingSnapshotLoader snapshots,
        IRoomRepository rooms,
        ISubjectTeacherRepository subjectTeachers)
    {
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _rooms = rooms ?? throw new ArgumentNullException(nameof(rooms));
        _subjectTeachers = subjectTeachers ?? throw new ArgumentNullException(nameof(subjectTeachers));
    }

    /// <summary>
    /// Passing a null snapshot makes the overload below load a fresh one from the loader.
    /// </summary>
    public Task<IReadOnlyList<SlotSuggestion>> SuggestSlotsAsync(
        long schoolId,
        long timetableId,
        long teachingGroupId,
        long? teacherId,
        long? roomId,
        int desiredDayOfWeek,
        long desiredTimeSlotId,
        int maxResults = 5,
        CancellationToken ct = default)
        => SuggestSlotsAsync(schoolId, timetableId, teachingGroupId, teacherId, roomId,
            desiredDayOfWeek, desiredTimeSlotId, snapshot: null, maxResults, ct);

    /// <summary>
    /// A caller that already holds a snapshot can pass it in, so these suggestions are scored
    /// against the same data as its own checks.
    /// </summary>
    public async Task<IReadOnlyList<SlotSuggestion>> SuggestSlotsAsync(
        long schoolId,
        long timetableId,
        long teachingGroupId,
        long? teacherId,
        long? roomId,
        int desiredDayOfWeek,
        long desiredTimeSlotId,
        SchedulingSnapshot? snapshot,
        int maxResults = 5,
        CancellationToken ct = default)
    {
        var results = new List<SlotSuggestion>();
        var slots = (await _slots.GetAllAsync(schoolId, null))
            .ToList();

        // A school with no time slots returns an empty list before any snapshot is loaded.
        if (slots.Count == 0)
            return results;

        // Rank candidates by proximity to where the user asked for: the
        // desired day first, at the nearest periods, then the neighbouring days.
        var desiredSlot = slots.FirstOrDefault(s => s.Id == desiredTimeSlotId);
        // If the desired slot id is not among the school's slots, the desired period falls back to
        // 0, so the period distance becomes each slot's own SlotOrder.
        var desiredPeriod = desiredSlot?.SlotOrder ?? 0;

        var candidates = new List<(int Day, TimeSlot Slot, int DayDelta, int PeriodDelta)>();
        // All seven days are tried and break slots are never offered; only the exact desired (day,
        // slot) pair is skipped.
        for (var day = 1; day <= 7; day++)
        {
            foreach (var slot in slots.Where(s => !s.IsBreak))
            {
                if (day == desiredDayOfWeek && slot.Id == desiredTimeSlotId) continue;
                candidates.Add((day, slot, Math.Abs(day - desiredDayOfWeek), Math.Abs(slot.SlotOrder - desiredPeriod)));
            }
        }

        // One snapshot, every candidate scored against it: a thousand-candidate
        // sweep is a few dictionary lookups each, not a thousand round trips.
        snapshot ??= await _snapshots.LoadAsync(schoolId, ct);

        // OrderBy is stable, so ties keep the order in which candidates were added. For example,
        // with day 3 desired, day 2 and day 4 both have distance 1, and day 2 comes first because
        // days were added in ascending order.
        foreach (var c in candidates.OrderBy(c => c.DayDelta).ThenBy(c => c.PeriodDelta))
        {
            ct.ThrowIfCancellationRequested();
            // A maxResults of zero or less stops before the first candidate and gives an empty
            // list, though the snapshot has already been loaded.
            if (results.Count >= maxResults) break;

            var verdict = ScheduleRules.Evaluate(new PlacementCandidate(
                Id: 0,   // a free-period probe: nothing to exclude
                TimetableId: timetableId,
                TeachingGroupId: teachingGroupId,
                DayOfWeek: c.Day,
                TimeSlotId: c.Slot.Id,
                TeacherId: teacherId,
                RoomId: roomId), snapshot);

            // Any entry in the verdict rejects the candidate; only a verdict with no entries
            // becomes a suggestion.
            if (verdict.Count == 0)
            {
                results.Add(new SlotSuggestion(
                    DayOfWeek: c.Day,
                    TimeSlotId: c.Slot.Id,
                    Reason: $"Day {c.Day}, {c.Slot.Name} ({c.Slot.StartTime}-{c.Slot.EndTime})"));
            }
        }

        return results;
    }

    public async Task<IReadOnlyList<TeacherSuggestion>> SuggestTeachersAsync(
        long schoolId,
        long academicYearId,
        long subjectId,
        long teachingGroupId,
        int dayOfWeek,
        long timeSlotId,
        int maxResults = 5,
        CancellationToken ct = default)
    {
        // The snapshot is loaded first because the group's class ids come from it.
        var snapshot = await _snapshots.LoadAsync(schoolId, ct);
        var classIds = snapshot.ClassesOf(teachingGroupId);

        // Returns empty when the group has no classes or the subject id is not positive, without
        // querying the repository.
        if (classIds.Count == 0 || subjectId <= 0)
            return Array.Empty<TeacherSuggestion>();

        var qualified = await _subjectTeachers.GetQualifiedForClassesAsync(
            schoolId, academicYearId, subjectId, classIds);

        // When a teacher has several rows, the first row returned is kept, and its TeacherName is
        // the one shown.
        var teachers = qualified
            .GroupBy(q => q.EmployeeId)
            .Select(g => g.First())
            .ToList();

        var results = new List<TeacherSuggestion>();
        // One snapshot, merged rows: a teacher is counted once however many of
        // the group's classes they are qualified for.
        foreach (var teacher in teachers)
        {
            ct.ThrowIfCancellationRequested();
            if (results.Count >= maxResults) break;

            var verdict = ScheduleRules.Evaluate(new PlacementCandidate(
                Id: 0,
                TimetableId: 0,
                TeachingGroupId: teachingGroupId,
                DayOfWeek: dayOfWeek,
                TimeSlotId: timeSlotId,
                TeacherId: teacher.EmployeeId,
                RoomId: null), snapshot);

            if (verdict.Count == 0)
            {
                // A blank teacher name is replaced by a placeholder, so the suggestion still has a
                // label.
                results.Add(new TeacherSuggestion(
                    TeacherId: teacher.EmployeeId,
                    TeacherName: string.IsNullOrWhiteSpace(teacher.TeacherName) ? "(unknown teacher)" : teacher.TeacherName,
                    Reason: "Qualified for this subject and free at this period."));
            }
        }

        return results;
    }

    public async Task<IReadOnlyList<RoomSuggestion>> SuggestRoomsAsync(
        long schoolId,
        int dayOfWeek,
        long timeSlotId,
        int requiredCapacity = 0,
        string? requiredRoomType = null,
        int maxResults = 5,
        CancellationToken ct = default)
    {
        // A capacity of 0 means no minimum, and a blank room type means any type; otherwise the
        // type must match, ignoring case. Rooms are sorted by ascending capacity, so the smallest
        // adequate rooms come first: with 25 required and rooms of 20, 30 and 40, the order is 30
        // then 40.
        var rooms = (await _rooms.GetAllAsync(schoolId))
            .Where(r => r.IsActive)
            .Where(r => requiredCapacity == 0 || r.Capacity >= requiredCapacity)
            .Where(r => string.IsNullOrWhiteSpace(requiredRoomType) || string.Equals(r.RoomType, requiredRoomType, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Capacity)
            .ToList();

        // Rooms already taken at this (day, slot), from the same dataset as
        // every other rule.
        var snapshot = await _snapshots.LoadAsync(schoolId, ct);
        // Lessons with no room hold none, so they never mark a room as busy.
        var busyRooms = snapshot.At(dayOfWeek, timeSlotId)
            .Where(l => l.RoomId.HasValue)
            .Select(l => l.RoomId!.Value)
            .ToHashSet();

        var results = new List<RoomSuggestion>();
        foreach (var room in rooms)
        {
            ct.ThrowIfCancellationRequested();
            if (results.Count >= maxResults) break;
            // Busy rooms are skipped without counting toward maxResults.
            if (busyRooms.Contains(room.Id)) continue;

            results.Add(new RoomSuggestion(
                RoomId: room.Id,
                RoomName: room.Name,
                Capacity: room.Capacity,
                RoomType: room.RoomType,
                Reason: "Free at this period."));
        }

        return results;
    }
}
