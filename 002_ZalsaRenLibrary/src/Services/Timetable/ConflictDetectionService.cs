/*
 * Checks timetable entries for clashes in two ways: a single candidate entry is judged against a
 * freshly loaded scheduling snapshot by the shared rule pack and then by every registered
 * soft-constraint rule, while a whole timetable is judged entry by entry against one snapshot with
 * the rule pack alone. Soft rules receive a context carrying the school, the candidate's timetable
 * id, all stored entries of that timetable and the service provider, so a rule can resolve further
 * services itself. Conflicts from all sources are gathered into one list in the order they were
 * found.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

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
