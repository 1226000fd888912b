/*
 * Finds lessons whose timetable belongs to a class outside the lesson's teaching group, and moves
 * the movable ones to a timetable of the group's class. FindAsync loads a scheduling snapshot,
 * every entry and every timetable, then takes all misplaced lessons out of the snapshot. For each
 * lesson it picks a target and checks it with ScheduleRules. Each accepted placement, and each
 * blocked lesson where it stays, is added back to the snapshot so that later checks see it.
 * PreviewAsync returns that list unchanged.
 * RepairAsync rebuilds the list and rewrites only the TimetableId of each movable entry inside a
 * single transaction.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

/// <see cref="ITimetableRepairService"/>
public sealed class TimetableRepairService : ITimetableRepairService
{
    /// <summary>
    /// _data only opens the transaction. _entries reads and writes lessons, _timetables supplies
    /// candidate homes, and _snapshots supplies the in-memory view that the rules check against.
    /// </summary>
    private readonly IDataAccess                _data;
    private readonly ITimetableEntryRepository  _entries;
    private readonly ITimetableRepository       _timetables;
    private readonly ISchedulingSnapshotLoader  _snapshots;

    public TimetableRepairService(
        IDataAccess data,
        ITimetableEntryRepository entries,
        ITimetableRepository timetables,
        ISchedulingSnapshotLoader snapshots)
    {
        _data        = data        ?? throw new ArgumentNullException(nameof(data));
        _entries     = entries     ?? throw new ArgumentNullException(nameof(entries));
        _timetables  = timetables  ?? throw new ArgumentNullException(nameof(timetables));
        _snapshots   = snapshots   ?? throw new ArgumentNullException(nameof(snapshots));
    }

    /// <summary>
    /// Looks at every lesson in the school and picks out the ones that are
    /// sitting in a timetable that belongs to a class the lesson is not taught to.
    /// 
    /// For each one it also works out where it <i>should</i> be, and whether
    /// moving it is even safe.  A lesson taught to a whole-class group has
    /// exactly one sensible home; a lesson taught to a combined-classes
    /// group has several classes it could belong to and no way to tell which
    /// — so it is left alone and reported as such.
    /// 
    /// All of this reads the entries <i>as they are</i>, before any repair.
    /// </summary>
    public async Task<RepairPreview> PreviewAsync(long schoolId, CancellationToken ct = default)
    {
        // The preview holds both movable and blocked lessons, because FindAsync returns both
        // kinds.
        return new RepairPreview(await FindAsync(schoolId, ct));
    }

    /// <summary>
    /// Repairs every lesson that <see cref="MisplacedLesson.CanMove">can be</see>,
    /// and leaves the rest alone.
    /// 
    /// Only the timetable that holds the lesson changes.  The lesson, its
    /// class, its subject, its teacher, its room, its time, its group and its
    /// option are untouched.
    /// 
    /// Idempotent: once a lesson is in the right place it no longer
    /// appears, so running it twice is the same as running it once.
    /// </summary>
    public async Task<RepairResult> RepairAsync(long schoolId, CancellationToken ct = default)
    {
        // The list is worked out again rather than taken from an earlier preview, so the repair
        // acts on the data as it is now.
        IReadOnlyList<MisplacedLesson> found = await FindAsync(schoolId, ct);

        var fixable = found.Where(m => m.CanMove).ToList();
        // With nothing movable, it returns before opening a transaction, and every lesson found is
        // reported back as left alone.
        if (fixable.Count == 0)
            return new RepairResult(0, found);

        // Every update below runs while this transaction is open, and it is committed once after
        // the loop. A cancellation or exception inside the loop skips the commit.
        await using var tx = _data.BeginTransaction("Default");

        int moved = 0;
        foreach (MisplacedLesson lesson in fixable)
        {
            ct.ThrowIfCancellationRequested();

            TimetableEntry? entry = await _entries.GetByIdAsync(schoolId, lesson.EntryId);
            // An entry that has disappeared since the scan is skipped and not counted, so moved
            // can be lower than fixable.Count.
            if (entry is null)
                continue;

            // Only TimetableId changes. The rest of the entry is written back exactly as it was
            // read.
            entry.TimetableId = lesson.TargetTimetableId!.Value;
            await _entries.UpdateAsync(schoolId, entry);
            moved++;
        }

        await tx.CommitAsync(ct);

        // Only blocked lessons are returned. For example, if 5 are found, 3 are movable and 1 of
        // those has been deleted, the result is moved = 2 and 2 blocked lessons.
        return new RepairResult(moved, found.Where(m => !m.CanMove).ToList());
    }

    /// <summary>
    /// Works out, for every lesson, which timetable it should be in and whether
    /// there is any way to apply that.
    /// 
    /// Read-only.
    /// </summary>
    private async Task<IReadOnlyList<MisplacedLesson>> FindAsync(long schoolId, CancellationToken ct)
    {
        SchedulingSnapshot snapshot = await _snapshots.LoadAsync(schoolId, ct);

        var entries = (await _entries.GetBySchoolAsync(schoolId)).ToList();
        var timetables = (await _timetables.GetAllAsync(schoolId)).ToList();
        // A lesson counts only when its timetable has a class, its group maps to at least one
        // class, and that class is not among them. A timetable for class 7 holding a group of
        // class 8 qualifies. A lesson whose group has no classes, or whose timetable has no class,
        // is ignored.
        var lessons = entries
                      .Where(e => snapshot.Timetable(e.TimetableId)?.ClassId is { } classId &&
                                  snapshot.ClassesOf(e.TeachingGroupId) is { Count: > 0 } classes &&
                                  !classes.Contains(classId))
                      .ToList();

        // Clear the lessons out first, so the safety check on one of them sees
        // the departments as the engine would see them once the others had been
        // moved too.
        foreach (TimetableEntry entry in lessons)
            snapshot.Remove(entry.Id);

        var result = new List<MisplacedLesson>();

        foreach (TimetableEntry entry in lessons)
        {
            ct.ThrowIfCancellationRequested();

            TimetableFacts current        = snapshot.Timetable(entry.TimetableId);
            IReadOnlyList<long> groupClasses = snapshot.ClassesOf(entry.TeachingGroupId);
            GroupFacts? group                = snapshot.Group(entry.TeachingGroupId);

            string description = snapshot.DescribeClasses(groupClasses);

            // The target and the blocker start empty. Each branch below builds its own copy with a
            // with-expression, so this base record itself is never changed.
            var lesson = new MisplacedLesson(
                entry.Id,
                description,
                current.Name,
                snapshot.DescribeClasses(groupClasses),
                null,
                null,
                entry.DayOfWeek,
                entry.TimeSlotId,
                null);

            // Several classes — nothing here to say which one it belongs to.
            if (group is { IsCombinedClasses: true })
            {
                // A combined-classes group is blocked before any timetable is looked at, so it
                // never receives a target.
                result.Add(lesson with
                {
                    Blocker = "Taught to several classes — move or remove it by hand."
                });
                snapshot.Add(new ScheduledLesson(entry.Id, entry.TimetableId, entry.TeachingGroupId, entry.DayOfWeek, entry.TimeSlotId, entry.TeacherId, entry.RoomId, IsMovable: true));
                continue;
            }

            // If the source timetable is missing from the list, the year and session condition
            // below is dropped. Any timetable of the same kind for a class in the group then
            // qualifies.
            Models.Timetable? sourceTimetable = timetables.FirstOrDefault(t => t.Id == entry.TimetableId);

            // A timetable of the same kind for one of the group's classes, in the
            // same year and session as the one that holds the lesson now.
            Models.Timetable? homeTimetable = timetables.FirstOrDefault(t =>
                t.ClassId is { } c && groupClasses.Contains(c) &&
                t.TimetableTypeId == current.TimetableTypeId &&
                (sourceTimetable is null ||
                 (t.AcademicYearId == sourceTimetable.AcademicYearId &&
                  t.SessionId == sourceTimetable.SessionId)));

            // When several timetables qualify, the first in the repository's order is used.
            if (homeTimetable is null)
            {
                result.Add(lesson with
                {
                    Blocker = "That class has no timetable of this kind to move it to."
                });
                snapshot.Add(new ScheduledLesson(entry.Id, entry.TimetableId, entry.TeachingGroupId, entry.DayOfWeek, entry.TimeSlotId, entry.TeacherId, entry.RoomId, IsMovable: true));
                continue;
            }

            // The check runs against a snapshot that has every misplaced lesson removed and
            // earlier accepted moves added back. Only a conflict of Error severity blocks the
            // move; warnings are ignored.
            Conflict? destinationCheck = ScheduleRules.Evaluate(
                new PlacementCandidate(
                    Id:             entry.Id,
                    TimetableId:    homeTimetable.Id,
                    TeachingGroupId:  entry.TeachingGroupId,
                    DayOfWeek:      entry.DayOfWeek,
                    TimeSlotId:     entry.TimeSlotId,
                    TeacherId:      entry.TeacherId,
                    RoomId:         entry.RoomId),
                snapshot)
                .FirstOrDefault(c => c.Severity == ConflictSeverity.Error);

            // The target is recorded even when a conflict blocks the move, so the preview still
            // shows where the lesson would go and why it cannot.
            result.Add(lesson with
            {
                TargetTimetableId = homeTimetable.Id,
                TargetTimetable   = homeTimetable.Name,
                Blocker           = destinationCheck?.Message
            });

            // This lesson is now spoken for too, in its new or its old timetable, so the next one's
            // check sees it.
            snapshot.Add(new ScheduledLesson(
                    entry.Id,
                    destinationCheck is null ? homeTimetable.Id : entry.TimetableId,
                    entry.TeachingGroupId,
                    entry.DayOfWeek,
                    entry.TimeSlotId,
                    entry.TeacherId,
                    entry.RoomId,
                    IsMovable: true));
        }

        // Results follow the order of the filtered entries, one per misplaced lesson.
        return result;
    }
}
