/*
 * The conflict-detection contract, plus the kinds and severities its results carry.
 * ValidateEntryAsync checks one candidate entry. ValidateTimetableAsync checks a whole timetable,
 * either loading its own data or reusing a snapshot the caller has already loaded.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories;
using ZalsaRen.Library.Services.Preferences;
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// The availability/conflict half of what the old shared presenter carried in one
/// class — it computed a busy/suggestion-list/conflict map in parallel with the timetable view's own
/// one, two computations that were easy to drift apart, so this service centralizes availability
/// semantics (v2.md §19.4) and one other class renders the grid (<c>TimetableView</c>) and consumes
/// the results here.
/// </summary>
public interface IConflictDetectionService
{
    Task<IReadOnlyList<Conflict>> ValidateEntryAsync(long schoolId, TimetableEntry candidate,
        CancellationToken ct = default);

    Task<IReadOnlyList<Conflict>> ValidateTimetableAsync(long schoolId, long timetableId,
        CancellationToken ct = default);

    /// <summary>
    /// Takes a snapshot from ISchedulingSnapshotLoader, so a caller validating several timetables
    /// loads the reference data only once.
    /// </summary>
    Task<IReadOnlyList<Conflict>> ValidateTimetableAsync(long schoolId, long timetableId,
        SchedulingSnapshot snapshot, CancellationToken ct = default);
}

/// <summary>
/// The members have no explicit values, so their integers follow declaration order, and text
/// catalogued per kind depends on the names staying as they are.
/// </summary>
public enum ConflictKind
{
    TeacherDoubleBooked,
    /// <summary>Overlapping normal entries whose groups share at least one class (v2.md §18.5 rule 4).</summary>
    GroupDoubleBooked,
    /// <summary>Entries on teaching groups that would put one student in two rooms at once — the old
    /// form's "A student in two rooms at once" (v2.md §18.5).</summary>
    UnderlyingClassDoubleBooked,
    /// <summary>A specialist room (<see cref="TimetableEntry.RoomResourceId"/>) booked for two entries at once.</summary>
    RoomDoubleBooked,
    /// <summary>
    /// Covers a teacher booked in a slot they are not available for.
    /// </summary>
    TeacherUnavailable,
    InvalidSlot,
    /// <summary>A personal entry missing its group, or a normal entry with no classes
    /// at all — saving it would create either an unrenderable entry or one that conflicts with
    /// nothing (v2.md §18.5 rule 9).</summary>
    InvalidGroup,
    /// <summary>A group with no links to this timetable's class (an explicit foreign-key
    /// preflight failure the old form blocked as its own category, v2.md §18.5 rule 10).</summary>
    GroupNotOnThisClassTimetable,
    /// <summary>A §18.5 #20 pedagogical rule (v2.md) reported by a soft constraint rule.</summary>
    SoftRule,
}

/// <summary>
/// Only two levels, with Warning declared before Error, so comparing the numbers ranks Error
/// higher.
/// </summary>
public enum ConflictSeverity { Warning, Error }
