using System.Collections.Generic;

namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// Placed-lesson descriptor the scheduler operates on. Carries only what the
/// constraints actually look at — IDs, slot/day, and the movability flag —
/// keeping each constraint decoupled from <see cref="ZalsaRen.Library.Models.TimetableEntry"/>'s
/// broader fields.
/// </summary>
/// <param name="Id">The <c>tbltimetables.Id</c> — used to exclude the lesson from its own "conflict" check.</param>
/// <param name="IsMovable">
/// When true the solver is free to move this lesson; when false it's considered locked.
/// </param>
public sealed record ScheduledLesson(
    long Id,
    long TimetableId,
    long TeachingGroupId,
    int DayOfWeek,
    long TimeSlotId,
    long? TeacherId,
    long? RoomId,
    bool IsMovable = false);

/// <summary>Slot facts the scheduler needs (ordering + whether the slot is a break).</summary>
/// <param name="AppliesToTypeId">Optional structure restriction; null means the slot applies to every structure type.</param>
public sealed record SlotFacts(
    long Id,
    int Order,
    bool IsBreak,
    long? AppliesToTypeId,
    string Name);

/// <summary>
/// Group facts the scheduler needs: identity, whether the group represents combined classes,
/// and the list of class IDs whose pupils occupy the timetable from this group's
/// placement.
/// </summary>
public sealed record GroupFacts(
    long Id,
    bool IsCombinedClasses,
    IReadOnlyList<long> ClassIds);

/// <summary>Timetable facts: identity plus the (TimetableType, Class) compatibility fields.</summary>
public sealed record TimetableFacts(
    long Id,
    long TimetableTypeId,
    long? ClassId,
    string Name);

/// <summary>
/// A candidate placement for constraint evaluation —
/// identifies a (TimeSlot, TeacherId, RoomId) tuple together with which day
/// to evaluate it on. <c>Id</c> carries the moved lesson's row ID so the
/// constraint can exclude that lesson from its own conflict check.
/// </summary>
public sealed record PlacementCandidate(
    long Id,
    long TimetableId,
    long TeachingGroupId,
    int DayOfWeek,
    long TimeSlotId,
    long? TeacherId,
    long? RoomId)
{
    /// <summary>
    /// Lifts a <see cref="ZalsaRen.Library.Models.TimetableEntry"/> into a
    /// candidate at the entry's current placement (so the entry counts its
    /// own row out of any conflict check).
    /// </summary>
    public static PlacementCandidate From(ZalsaRen.Library.Models.TimetableEntry e)
        => new(e.Id, e.TimetableId, e.TeachingGroupId, e.DayOfWeek, e.TimeSlotId, e.TeacherId, e.RoomId);
}
