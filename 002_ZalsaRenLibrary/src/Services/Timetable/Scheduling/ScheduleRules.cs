using System.Linq;

namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// Pure rule evaluation over explicit inputs.
/// </summary>
public static partial class ScheduleRules
{
    /// <summary>True when the other lesson is the same combined lesson taught to a different timetable.</summary>
    private static bool IsSameJointLesson(ScheduledLesson other, PlacementCandidate candidate, bool candidateIsCombined)
        => candidateIsCombined
           && other.TeachingGroupId == candidate.TeachingGroupId
           && other.TimetableId != candidate.TimetableId;

    /// <summary>
    /// Every hard rule the placement breaks against the lessons the snapshot holds, in rule order:
    /// the day and slot, the group, the timetable's class, the teacher's availability, then clashes
    /// with other lessons at the same day and slot. The candidate's own row (its Id) never clashes
    /// with itself, lessons on timetables of another kind never clash, and neither do the rows of
    /// one combined lesson taught to several timetables.
    /// </summary>
    public static IReadOnlyList<Conflict> Evaluate(PlacementCandidate candidate, SchedulingSnapshot snapshot)
    {
        var conflicts = new List<Conflict>();
        void Add(ConflictKind kind, string message, long? offending = null, long? classId = null) =>
            conflicts.Add(new Conflict(kind, ConflictSeverity.Error, message, offending, candidate.TeacherId,
                candidate.RoomId, candidate.TeachingGroupId, classId, candidate.DayOfWeek, candidate.TimeSlotId, candidate.Id));

        var timetable = snapshot.Timetable(candidate.TimetableId);
        var slot = snapshot.Slot(candidate.TimeSlotId);
        if (candidate.DayOfWeek is < 1 or > 7 || slot is null)
            Add(ConflictKind.InvalidSlot, "That period does not exist.");
        else if (!snapshot.SlotRunsOnDay(slot.Id, candidate.DayOfWeek))
            Add(ConflictKind.InvalidSlot, $"{slot.Name} does not run on day {candidate.DayOfWeek}.");
        else if (slot.AppliesToTypeId is { } slotType && timetable is not null && slotType != timetable.TimetableTypeId)
            Add(ConflictKind.InvalidSlot, $"{slot.Name} is not a period of this kind of timetable.");

        var group = snapshot.Group(candidate.TeachingGroupId);
        var classes = snapshot.ClassesOf(candidate.TeachingGroupId);
        if (group is null || classes.Count == 0)
            Add(ConflictKind.InvalidGroup, "The teaching group has no classes.");
        else if (timetable?.ClassId is { } ownClass && !classes.Contains(ownClass))
            Add(ConflictKind.GroupNotOnThisClassTimetable,
                $"{snapshot.DescribeClasses(classes)} is not taught on the timetable of {snapshot.ClassName(ownClass)}.", classId: ownClass);

        var teacherId = candidate.TeacherId is > 0 ? candidate.TeacherId : null;
        if (teacherId is { } unavailable && !snapshot.IsTeacherAvailable(unavailable, candidate.DayOfWeek, candidate.TimeSlotId))
            Add(ConflictKind.TeacherUnavailable, "The teacher is not available at this period.");

        bool combined = group?.IsCombinedClasses ?? false;
        foreach (var other in snapshot.At(candidate.DayOfWeek, candidate.TimeSlotId))
        {
            if (other.Id == candidate.Id) continue;
            if (IsSameJointLesson(other, candidate, combined)) continue;
            var otherTimetable = snapshot.Timetable(other.TimetableId);
            if (timetable is not null && otherTimetable is not null && otherTimetable.TimetableTypeId != timetable.TimetableTypeId)
                continue;

            string where = snapshot.TimetableName(other.TimetableId);
            if (teacherId is { } teacher && other.TeacherId == teacher)
                Add(ConflictKind.TeacherDoubleBooked, $"The teacher already teaches at this period on {where}.", other.Id);
            if (other.TeachingGroupId == candidate.TeachingGroupId)
                Add(ConflictKind.GroupDoubleBooked, $"The group already has a lesson at this period on {where}.", other.Id);
            else if (snapshot.ClassesOf(other.TeachingGroupId).FirstOrDefault(classes.Contains) is var shared && shared > 0)
                Add(ConflictKind.UnderlyingClassDoubleBooked,
                    $"{snapshot.ClassName(shared)} already has a lesson at this period on {where}.", other.Id, shared);
            if (candidate.RoomId is { } room && other.RoomId == room)
                Add(ConflictKind.RoomDoubleBooked, $"The room is already in use at this period on {where}.", other.Id);
        }
        return conflicts;
    }

    /// <summary>True when the placement would succeed with no errors (warnings allowed).</summary>
    public static bool IsPlaceable(PlacementCandidate candidate, SchedulingSnapshot snapshot)
        => !Evaluate(candidate, snapshot).Any(c => c.Severity == ConflictSeverity.Error);
}
