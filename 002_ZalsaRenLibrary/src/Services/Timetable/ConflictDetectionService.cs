/*
 * Checks timetable entries for clashes in two ways: a single candidate entry is judged against a
 * freshly loaded scheduling snapshot by the shared rule pack and then by every registered
 * soft-constraint rule, while a whole timetable is judged entry by entry against one snapshot with
 * the rule pack alone. Soft rules receive a context carrying the school, the candidate's timetable
 * id, all stored entries of that timetable and the service provider, so a rule can resolve further
 * services itself. Conflicts from all sources are gathered into one list in the order they were
 * found.
 *
 * The conflict-detection contract, plus the kinds and severities its results carry.
 * ValidateEntryAsync checks one candidate entry. ValidateTimetableAsync checks a whole timetable,
 * either loading its own data or reusing a snapshot the caller has already loaded.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Repositories;
using ZalsaRen.Library.Services.Preferences;
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// The availability/conflict half of what the old shared presenter carried in one
/// class — it computed a busy/suggestion-list/conflict map in parallel with the timetable view's own
/// one, two computations that were easy to drift apart, so this service centralizes availability
/// semantics and one other class renders the grid (<c>TimetableView</c>) and consumes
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
    /// <summary>Overlapping normal entries whose groups share at least one class.</summary>
    GroupDoubleBooked,
    /// <summary>Entries on teaching groups that would put one student in two rooms at once — the old
    /// form's "A student in two rooms at once".</summary>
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
    /// nothing.</summary>
    InvalidGroup,
    /// <summary>A group with no links to this timetable's class (an explicit foreign-key
    /// preflight failure the old form blocked as its own category).</summary>
    GroupNotOnThisClassTimetable,
    /// <summary>A pedagogical rule reported by a soft constraint rule.</summary>
    SoftRule,
    /// <summary>The entry, or its timetable, is locked against edits.</summary>
    LockedEntry,
}

/// <summary>
/// Only two levels, with Warning declared before Error, so comparing the numbers ranks Error
/// higher.
/// </summary>
public enum ConflictSeverity { Warning, Error }


public sealed class ConflictDetectionService : IConflictDetectionService
{
    private readonly ITimetableEntryRepository _entries;
    private readonly ISchedulingSnapshotLoader _snapshots;
    private readonly ITimetableRepository _timetableRepo;
    private readonly ITimetableTypeRepository _timetableTypes;
    /// <summary>
    /// Soft rules run in the order the sequence yields them, and their conflicts are appended after
    /// the rule-pack conflicts.
    /// </summary>
    private readonly IEnumerable<ISoftConstraintRule> _softRules;
    private readonly IServiceProvider _services;

    public ConflictDetectionService(
        ITimetableEntryRepository entries,
        ISchedulingSnapshotLoader snapshots,
        ITimetableRepository timetableRepo,
        ITimetableTypeRepository timetableTypes,
        IEnumerable<ISoftConstraintRule> softRules,
        IServiceProvider services)
    {
        _entries       = entries       ?? throw new ArgumentNullException(nameof(entries));
        _snapshots     = snapshots     ?? throw new ArgumentNullException(nameof(snapshots));
        _timetableRepo = timetableRepo ?? throw new ArgumentNullException(nameof(timetableRepo));
        _timetableTypes = timetableTypes ?? throw new ArgumentNullException(nameof(timetableTypes));
        // A null rule sequence becomes empty, so ApplySoftRulesAsync returns early without loading
        // any entries.
        _softRules     = softRules     ?? Array.Empty<ISoftConstraintRule>();
        _services      = services      ?? throw new ArgumentNullException(nameof(services));
    }

    public async Task<IReadOnlyList<Conflict>> ValidateEntryAsync(
        long schoolId, TimetableEntry candidate, CancellationToken ct = default)
    {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));

        // The snapshot is loaded on every call, so each single-entry check sees the state at that
        // moment.
        var snapshot = await _snapshots.LoadAsync(schoolId, ct);
        var conflicts = EvaluateAgainst(candidate, snapshot);

        // Soft-rule conflicts
        await ApplySoftRulesAsync(schoolId, candidate, conflicts, ct);
        return conflicts;
    }

    public async Task<IReadOnlyList<Conflict>> ValidateTimetableAsync(
        long schoolId, long timetableId, CancellationToken ct = default)
        => await ValidateTimetableAsync(schoolId, timetableId, snapshot: null, ct);

    /// <summary>
    /// A caller that passes a snapshot can check several timetables against the same loaded state;
    /// this path runs only the rule pack, never the soft rules.
    /// </summary>
    public async Task<IReadOnlyList<Conflict>> ValidateTimetableAsync(
        long schoolId, long timetableId, SchedulingSnapshot snapshot, CancellationToken ct = default)
    {
        // Entries are read before the snapshot is resolved, and cancellation is checked between
        // entries, not during one entry's evaluation.
        var entries = (await _entries.GetByTimetableAsync(schoolId, timetableId)).ToList();
        // Bulk path: one snapshot, every entry checked against it.
        snapshot ??= await _snapshots.LoadAsync(schoolId, ct);
        var results = new List<Conflict>();
        foreach (var e in entries)
        {
            ct.ThrowIfCancellationRequested();
            results.AddRange(EvaluateAgainst(e, snapshot));
        }
        return results;
    }

    // ---------------------------------------------------------------
    // Evaluation: one entry against the committed set captured by the
    // snapshot, plus the rule pack.
    // ---------------------------------------------------------------

    private List<Conflict> EvaluateAgainst(TimetableEntry candidate, SchedulingSnapshot snapshot)
        => ScheduleRules
            .Evaluate(PlacementCandidate.From(candidate), snapshot)
            .ToList();

    /// <summary>
    /// Every soft rule sees the same entry list, read once for the candidate's timetable, and adds
    /// its conflicts to the caller's list in place.
    /// </summary>
    private async Task ApplySoftRulesAsync(
        long schoolId, TimetableEntry candidate, List<Conflict> conflicts, CancellationToken ct)
    {
        if (!_softRules.Any()) return;

        // Cancellation escapes, but any other failure, whether while loading entries or inside a
        // rule, is swallowed; conflicts appended by earlier rules stay, and the rule-pack result
        // is still returned.
        try
        {
            var entries = (await _entries.GetByTimetableAsync(schoolId, candidate.TimetableId)).ToList();
            var context = new SoftConstraintContext(schoolId, candidate.TimetableId, entries, _services);

            foreach (var rule in _softRules)
            {
                ct.ThrowIfCancellationRequested();
                var ruleConflicts = await rule.EvaluateAsync(candidate, context, ct);
                // The pattern skips both null and empty results from a rule.
                if (ruleConflicts is { Count: > 0 })
                    conflicts.AddRange(ruleConflicts);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { /* best-effort */ }
    }

    // ---------------------------------------------------------------
    // Soft-constraint context
    // ---------------------------------------------------------------

    private sealed class SoftConstraintContext : ISoftConstraintContext
    {
        public SoftConstraintContext(
            long schoolId, long timetableId,
            IReadOnlyList<TimetableEntry> entries,
            IServiceProvider services)
        {
            SchoolId   = schoolId;
            TimetableId = timetableId;
            AllEntries = entries;
            Services   = services;
        }

        public long SchoolId { get; }
        public long TimetableId { get; }
        public IReadOnlyList<TimetableEntry> AllEntries { get; }
        public IServiceProvider Services { get; }
    }
}
