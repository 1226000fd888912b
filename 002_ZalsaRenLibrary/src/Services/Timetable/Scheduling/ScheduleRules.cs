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

    /// <summary>True when the placement would succeed with no errors (warnings allowed).</summary>
    public static bool IsPlaceable(PlacementCandidate candidate, SchedulingSnapshot snapshot)
        => !Evaluate(candidate, snapshot).Any(c => c.Severity == ConflictSeverity.Error);
}
