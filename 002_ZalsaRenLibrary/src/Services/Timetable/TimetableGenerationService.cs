/*
 * Runs a timetable generation for one school in three stages. LoadSetupAsync gathers workdays, the
 * scheduling snapshot and each teaching group's ordered teachers into a Setup, or returns a
 * blocker message. SolveAsync clears movable lessons of the selected timetables from that
 * snapshot, turns each lesson into consecutive-period blocks and lets TimetableSolver place them
 * within a time budget. ApplyAsync is called separately with the resulting plan: it deletes
 * generator-owned entries and saves each planned entry through the timetable service, collecting
 * the ones refused for conflicts. Feasibility is a read-only capacity check shared by
 * CheckFeasibilityAsync and SolveAsync.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// Builds a timetable: a greedy constructive pass, a tabu search over it, and a validated write through
/// <see cref="ITimetableService.SaveEntryAsync"/>.
/// </summary>
public sealed class TimetableGenerationService : ITimetableGenerationService
{
    /// <summary>
    /// Repositories and services are only read through LoadSetupAsync, except that ApplyAsync also
    /// deletes and saves entries through _timetables.
    /// </summary>
    private readonly ITimetableService _timetables;
    private readonly ITimetableEntryRepository _entries;
    private readonly ITimeSlotRepository _slots;
    private readonly ISchoolScheduleSettingsRepository _settings;
    private readonly ITeachingGroupRepository _groups;
    private readonly ISchedulingSnapshotLoader _snapshots;

    public TimetableGenerationService(ITimetableService timetables,
                                      ITimetableEntryRepository entries,
                                      ITimeSlotRepository slots,
                                      ISchoolScheduleSettingsRepository settings,
                                      ITeachingGroupRepository groups,
                                      ISchedulingSnapshotLoader snapshots)
    {
        _timetables = timetables ?? throw new ArgumentNullException(nameof(timetables));
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _groups = groups ?? throw new ArgumentNullException(nameof(groups));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
    }

    /// <inheritdoc />
    public async Task<FeasibilityReport> CheckFeasibilityAsync(
        long schoolId, GenerationRequest request, CancellationToken ct = default)
    {
        var setup = await LoadSetupAsync(schoolId, ct);
        // The setup is loaded fresh on every call, so the report reflects whatever the snapshot
        // holds now, and nothing is removed from it first.
        return Feasibility(setup, request);
    }

    /// <remarks>
    /// Nothing here touches the database.
    /// </remarks>
    private static FeasibilityReport Feasibility(Setup setup, GenerationRequest request)
    {
        // A blocker stops the check, so Snapshot is never read while it may still be unset.
        if (setup.Blocker is not null)
        {
            return new FeasibilityReport(
            [
                new CapacityIssue("School setup", setup.Blocker, 0, 0)
            ]);
        }

        var snapshot = setup.Snapshot;
        var issues = new List<CapacityIssue>();

        // What the week holds for a group and for a person: the periods the school actually runs, on its
        // workdays.
        var weekTotal = setup.Workdays.Sum(d => snapshot.TeachableSlots.Count(s => snapshot.SlotRunsOnDay(s.Id, d)));

        // A class is taken once at a time. Work it already has, indivisible and pinned to a day and a slot,
        // is not work left to place and a week that cannot hold it is not a fault to be solved.
        foreach (var group in request.Lessons.GroupBy(l => l.TimetableId))
        {
            // Negative hours are clamped to zero so they cannot hide another lesson's demand.
            // Example: with 5 workdays and 6 slots running every day, weekTotal is 30; a timetable
            // needing 28 with 4 pinned lessons has 26 free and is reported with the "held by
            // lessons placed by hand" wording.
            var needed = group.Sum(l => Math.Max(0, l.HoursPerWeek));
            var pinned = snapshot.AllLessons.Count(l => l.TimetableId == group.Key && !l.IsMovable);
            var free = weekTotal - pinned;
            if (needed <= free)
            {
                continue;
            }

            issues.Add(new CapacityIssue(
                snapshot.TimetableName(group.Key),
                pinned > 0
                    ? $"needs {needed} periods a week and has {free} free, " +
                      $"because {pinned} are held by lessons placed by hand"
                    : $"needs {needed} periods a week and the week holds {free}",
                needed,
                free));
        }

        // Every teacher, including the ones already teaching this week.
        var required = new Dictionary<long, int>();
        foreach (var lesson in request.Lessons)
        {
            // A lesson with no explicit teacher counts against a teacher only when its group has
            // exactly one; lessons whose group has none or several are left out of this tally.
            var teacherId = lesson.TeacherId ?? SoleTeacherOf(lesson.TeachingGroupId, setup);
            if (teacherId is not { } id)
            {
                continue;
            }

            required[id] = required.GetValueOrDefault(id) + Math.Max(0, lesson.HoursPerWeek);
        }

        foreach (var (teacherId, hours) in required)
        {
            // Only slots that run that day and in which the teacher is available count. Example:
            // 30 such slots and 4 pinned lessons leave 26, so a teacher required for 28 periods is
            // reported.
            var free = setup.Workdays.Sum(d => snapshot.TeachableSlots.Count(
                s => snapshot.SlotRunsOnDay(s.Id, d) &&
                     snapshot.IsTeacherAvailable(teacherId, d, s.Id)));

            // Work they already hold, for a class, at a fixed time or for another subject, is in that
            // week and cannot be moved by the generator, so it is subtracted rather than waited on.
            var pinned = setup.Workdays.Sum(d =>
                snapshot.TeacherDay(teacherId, d).Count(l => !l.IsMovable));
            var actual = free - pinned;

            if (hours <= actual)
            {
                continue;
            }

            issues.Add(new CapacityIssue(
                setup.TeacherNames.GetValueOrDefault(teacherId, "A teacher"),
                $"is required for {hours} periods a week and is free for {actual}",
                hours,
                actual));
        }

        return new FeasibilityReport(issues);
    }

    /// <inheritdoc />
    public async Task<GenerationResult> SolveAsync(
        long schoolId,
        GenerationRequest request,
        IProgress<GenerationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The stopwatch covers loading, clearing, block building and the search, and every
        // returned result carries its elapsed time.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var diagnostics = new List<string>();

        progress?.Report(new GenerationProgress(
            GenerationPhase.Preparing, 0, 0, 0, "Reading the school…"));

        var setup = await LoadSetupAsync(schoolId, ct);
        if (setup.Blocker is not null)
        {
            return new GenerationResult
            {
                Success = false,
                Diagnostics = [setup.Blocker],
                Elapsed = clock.Elapsed
            };
        }

        var snapshot = setup.Snapshot;
        var selected = request.TimetableIds.ToHashSet();

        // A regeneration rebuilds the whole selection: every lesson in those timetables that is not
        // pinned to a fixed time goes, and the fresh plan replaces it. Pinned lessons are kept.
        var removed = 0;
        // ToList takes a copy first, because Remove changes the collection being enumerated.
        foreach (var existing in snapshot.AllLessons.ToList())
        {
            if (selected.Contains(existing.TimetableId) && existing.IsMovable)
            {
                // This only changes the loaded snapshot so the solver sees those slots as free;
                // the stored generator-owned rows are deleted later in ApplyAsync.
                snapshot.Remove(existing.Id);
                removed++;
            }
        }

        if (removed > 0)
        {
            diagnostics.Add($"{removed} lesson(s) from the last run were cleared and will be rebuilt.");
        }

        // The check runs after clearing and its issues go into Diagnostics only; they do not stop
        // the search or set Success to false.
        var feasibility = Feasibility(setup, request);
        foreach (var issue in feasibility.Issues)
        {
            diagnostics.Add($"{issue.Subject} {issue.Detail}.");
        }

        var blocks = new List<BlockRequest>();
        var blockOwner = new Dictionary<int, LessonRequirement>();
        var teacherless = new HashSet<string>();

        // Lessons with zero or negative hours produce no blocks at all.
        foreach (var lesson in request.Lessons.Where(l => l.HoursPerWeek > 0))
        {
            ct.ThrowIfCancellationRequested();

            // The timetable's own teacher takes precedence over the class's teachers, because an entry
            // on somebody else's individual timetable has to be taught by that somebody else, whoever
            // else the class has.
            var teachers = lesson.TeacherId is { } explicitTeacher
                ? (IReadOnlyList<long>)[explicitTeacher]
                : TeachersOf(lesson.TeachingGroupId, setup);
            // A group with no teacher still gets blocks, with an empty teacher list; the set
            // records each group name once for the warning below.
            if (teachers.Count == 0)
            {
                teacherless.Add(string.IsNullOrWhiteSpace(lesson.GroupName)
                    ? "(unnamed group)"
                    : lesson.GroupName);
            }

            foreach (var size in LessonBlocks.Plan(lesson.HoursPerWeek, lesson.BlockPattern))
            {
                // The index is taken before Add, so it always equals the block's position in
                // blocks and is the key used later to map unplaced blocks back to their lesson.
                var index = blocks.Count;
                blockOwner[index] = lesson;
                blocks.Add(new BlockRequest(
                    index,
                    lesson.TimetableId,
                    lesson.TeachingGroupId,
                    lesson.SubjectId,
                    lesson.GroupName,
                    lesson.SubjectName,
                    size,
                    teachers,
                    lesson.Color));
            }
        }

        // Names are sorted so the warnings appear in a stable order from run to run.
        foreach (var name in teacherless.OrderBy(n => n))
        {
            diagnostics.Add(
                $"Warning: teaching group '{name}' has no teacher assigned. Its lessons will be " +
                $"placed without a teacher and nobody's availability can be honoured. " +
                $"Open Teaching Groups and assign a teacher.");
        }

        // With no blocks the solver is never constructed, and the result reports success with
        // "Nothing to schedule." only when no other diagnostic was gathered.
        if (blocks.Count == 0)
        {
            return new GenerationResult
            {
                Success = true,
                Diagnostics = diagnostics.Count > 0 ? diagnostics : ["Nothing to schedule."],
                Elapsed = clock.Elapsed,
                Feasibility = feasibility
            };
        }

        var context = new ScheduleQuality.Context(
            request.Weights, request.DiscouragedPeriods, setup.Workdays);
        var solver = new TimetableSolver(snapshot, context, setup.Workdays, request.Seed);

        var budget = BudgetFor(request);

        // The search runs on a thread-pool thread so the caller's thread is not held for the whole
        // budget; the token goes both to Task.Run and to the solver.
        var outcome = await Task.Run(
            () => solver.Solve(blocks, budget, progress, ct), ct);

        var plan = new List<PlannedEntry>();
        foreach (var placement in outcome.Placements)
        {
            // A block becomes one entry per period on the same day. Example: a block of size 2 at
            // StartPosition 3 yields entries for TeachableSlots[3] and TeachableSlots[4], so
            // StartPosition + Size − 1 must be a valid index into that list.
            for (var i = 0; i < placement.Block.Size; i++)
            {
                var slot = snapshot.TeachableSlots[placement.StartPosition + i];
                plan.Add(new PlannedEntry
                {
                    TimetableId = placement.Block.TimetableId,
                    TeachingGroupId = placement.Block.TeachingGroupId,
                    SubjectId = placement.Block.SubjectId,
                    TeacherId = placement.TeacherId,
                    DayOfWeek = placement.DayOfWeek,
                    TimeSlotId = slot.Id,
                    Color = placement.Block.Color,
                    GroupName = placement.Block.GroupName,
                    SubjectName = placement.Block.SubjectName,
                    TimeSlotName = slot.Name,
                    TimetableName = snapshot.TimetableName(placement.Block.TimetableId)
                });
            }
        }

        // Several unplaced blocks of one lesson map to the same owner object, and Distinct lists
        // that lesson once, while the loop below still writes one diagnostic per block.
        var unplaced = outcome.Unplaced
            .Select(b => blockOwner[b.Index])
            .Distinct()
            .ToList();

        foreach (var block in outcome.Unplaced)
        {
            diagnostics.Add(
                $"Could not place {block.Size} consecutive period(s) of {block.GroupName} / " +
                $"{block.SubjectName} on {snapshot.TimetableName(block.TimetableId)}.");
        }

        // Success means every block was placed; a plan with partial placements is still returned
        // alongside the unplaced lessons.
        return new GenerationResult
        {
            Success = outcome.Unplaced.Count == 0,
            Plan = plan,
            Unplaced = unplaced,
            Diagnostics = diagnostics,
            Elapsed = clock.Elapsed,
            Quality = outcome.Quality,
            Feasibility = feasibility,
            Improvements = outcome.Improvements
        };
    }

    /// <inheritdoc />
    public async Task<ApplyResult> ApplyAsync(
        long schoolId,
        IReadOnlyList<long> timetableIds,
        IEnumerable<PlannedEntry> plan,
        CancellationToken ct = default)
    {
        // Existing generator-owned entries are deleted before any new one is saved, so the new
        // lessons are not refused for clashing with the previous run's. A cancellation after this
        // loop leaves those deletions in place with only part of the plan saved.
        var cleared = 0;
        foreach (var id in timetableIds)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var entry in await _entries.GetByTimetableAsync(schoolId, id))
            {
                // Entries not owned by the generator, such as lessons placed by hand, are kept in
                // place.
                if (entry.IsGeneratorOwned)
                {
                    await _timetables.DeleteEntryAsync(schoolId, entry.Id);
                    cleared++;
                }
            }
        }

        var saved = 0;
        var rejected = new List<RejectedPlacement>();
        // Only the timetables named for this call may receive entries, and these are the same ones
        // whose generated entries were just cleared.
        var owned = timetableIds.ToHashSet();

        foreach (var placement in plan)
        {
            ct.ThrowIfCancellationRequested();

            // Stops a recorded row from writing into a timetable this run was never asked for.
            if (!owned.Contains(placement.TimetableId))
            {
                rejected.Add(new RejectedPlacement(
                    placement,
                    ["This lesson names a timetable that is not part of this run."]));
                continue;
            }

            var entry = new TimetableEntry
            {
                TimetableId = placement.TimetableId,
                TeachingGroupId = placement.TeachingGroupId,
                TeacherId = placement.TeacherId,
                RoomId = null,
                DayOfWeek = placement.DayOfWeek,
                TimeSlotId = placement.TimeSlotId,
                EntryType = "Lesson",
                Origin = "Generated",
                Color = placement.Color
            };

            // Conflicts are not ignored, so the timetable service decides whether each entry fits
            // alongside everything already saved, including entries saved earlier in this loop.
            var result = await _timetables.SaveEntryAsync(schoolId, entry, force: false, ct);
            if (result.Success)
            {
                saved++;
                continue;
            }

            // Only Error-severity messages are kept, without duplicates; a failed save with no
            // error-level conflict is recorded with an empty message list.
            rejected.Add(new RejectedPlacement(
                placement,
                result.Conflicts
                    .Where(c => c.Severity == ConflictSeverity.Error)
                    .Select(c => c.Message)
                    .Distinct()
                    .ToList()));
        }

        return new ApplyResult(saved, cleared, rejected);
    }

    private async Task<Setup> LoadSetupAsync(long schoolId, CancellationToken ct)
    {
        // Workdays are checked before the snapshot is loaded, so a school without workdays never
        // reaches the snapshot loader.
        var settings = await _settings.GetOrCreateAsync(schoolId);
        var workdays = ExpandWorkdays(settings.WorkdaysMask);
        if (workdays.Count == 0)
        {
            return new Setup
            {
                Blocker = "No workdays configured. Open the Periods window and select at least one workday."
            };
        }

        var snapshot = await _snapshots.LoadAsync(schoolId, ct);
        if (snapshot.TeachableSlots.Count == 0)
        {
            return new Setup
            {
                Blocker = "No teachable periods configured. Open the Periods window and add at least one period."
            };
        }

        var assignments = await _groups.GetAllTeachersAsync(schoolId);
        var setup = new Setup { Snapshot = snapshot, Workdays = workdays };

        // Each group's teachers are ordered main teacher first, then by SortOrder, then by Id, so
        // equal entries keep a fixed order; TeachersOf and SoleTeacherOf read this list.
        foreach (var group in assignments.GroupBy(t => t.TeachingGroupId))
        {
            setup.GroupTeachers[group.Key] = group
                .OrderByDescending(t => t.IsMainTeacher)
                .ThenBy(t => t.SortOrder)
                .ThenBy(t => t.Id)
                .Select(t => t.TeacherId)
                .ToList();
        }

        // Blank names are skipped, and when one teacher appears in several assignments the last
        // non-blank name wins; teachers without a name fall back to "A teacher" in the feasibility
        // report.
        foreach (var assignment in assignments)
        {
            if (!string.IsNullOrWhiteSpace(assignment.TeacherName))
            {
                setup.TeacherNames[assignment.TeacherId] = assignment.TeacherName;
            }
        }

        return setup;
    }

    /// <summary>
    /// Every teacher a group can be taught by, in the order the school listed them, the main teacher first.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Naming all of them means one of them being away does not leave the whole group's lessons unplaceable.
    /// </para>
    /// <para>
    /// Whether any one of them is actually free at a given slot is decided where availability lives:
    /// <see cref="SchedulingSnapshot.IsTeacherAvailable"/>.
    /// </para>
    /// </remarks>
    private static IReadOnlyList<long> TeachersOf(long groupId, Setup setup)
        => setup.GroupTeachers.TryGetValue(groupId, out var teachers) ? teachers : [];

    /// <summary>
    /// The one teacher a group has, for deciding whether that teacher fits anywhere at all.
    /// </summary>
    /// <remarks>
    /// A group with two teachers can always be split between them, so there is no single teacher whose
    /// week could run out; only a group with exactly one has a teacher the shortfall check can hold to it.
    /// </remarks>
    private static long? SoleTeacherOf(long groupId, Setup setup)
    {
        var teachers = TeachersOf(groupId, setup);
        return teachers.Count == 1 ? teachers[0] : null;
    }

    /// <summary>
    /// How long the search may run for a given effort setting.
    /// </summary>
    /// <remarks>
    /// <see cref="GenerationEffort.Quick"/> is deliberately short: between one and five seconds.
    /// <see cref="GenerationEffort.Thorough"/> takes the requested budget as it is; any other setting
    /// runs for at least five seconds.
    /// </remarks>
    private static TimeSpan BudgetFor(GenerationRequest request) => request.Effort switch
    {
        GenerationEffort.Quick => TimeSpan.FromSeconds(Math.Min(5, Math.Max(1, request.TimeBudget.TotalSeconds))),
        GenerationEffort.Thorough => request.TimeBudget,
        _ => TimeSpan.FromSeconds(Math.Max(5, request.TimeBudget.TotalSeconds))
    };

    /// <summary>
    /// Bit d−1 of the mask selects day d, for d from 1 to 7. Example: mask 31 gives days 1 to 5,
    /// mask 0 gives an empty list, which LoadSetupAsync turns into a blocker, and bits above the
    /// seventh are ignored.
    /// </summary>
    private static IReadOnlyList<int> ExpandWorkdays(int mask)
    {
        var days = new List<int>();
        for (var d = 1; d <= 7; d++)
        {
            if ((mask & (1 << (d - 1))) != 0)
            {
                days.Add(d);
            }
        }
        return days;
    }

    /// <summary>
    /// Either Blocker is set and the rest stays at its defaults, or Blocker is null and Snapshot,
    /// Workdays and the teacher maps are filled; every reader checks Blocker before using Snapshot.
    /// </summary>
    private sealed class Setup
    {
        public SchedulingSnapshot? Snapshot { get; init; }
        public IReadOnlyList<int> Workdays { get; init; } = [];
        public Dictionary<long, IReadOnlyList<long>> GroupTeachers { get; } = new();
        public Dictionary<long, string> TeacherNames { get; init; } = new();

        public string? Blocker { get; init; }
    }
}
