/*
 * Places each block request into the shared scheduling snapshot, which works as a scratch copy:
 * every trial position is added as lessons and then taken out again, so the snapshot shows only
 * the blocks placed so far. Solve runs Construct first. Construct keeps taking the pending block
 * with the fewest legal positions and puts it at its cheapest spot, or clears a spot with TryEvict
 * and sends the displaced blocks back to pending. Improve then visits the placed blocks in
 * shuffled passes and keeps a move only when that block's local cost drops. Commit, Withdraw and
 * Restore are the only methods that write to the snapshot, and Report throttles progress across
 * both phases.
 */
namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// Gives the blocks a position.
/// </summary>
/// <remarks>
/// Construction places the blocks that are hardest to place. Anything
/// left over gets a chance by making room for it. Improvement then
/// moves blocks one at a time and keeps every move that makes the
/// schedule better.
/// </remarks>
public sealed class TimetableSolver
{
    /// <summary>
    /// The snapshot is changed in place during a solve, and the lessons of the placed blocks are
    /// still in it when Solve returns.
    /// </summary>
    private readonly SchedulingSnapshot _snapshot;
    private readonly ScheduleQuality.Context _context;
    private readonly IReadOnlyList<int> _workdays;
    private readonly Random _random;

    /// <summary>
    /// The shortest gap allowed between two progress reports, unless a report is forced.
    /// </summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Caps the number of successful room-making moves over a whole construction, so blocks that
    /// keep displacing each other cannot cycle forever.
    /// </summary>
    private const int MaxEvictions = 2000;

    // What the placing phase reports of the whole bar. The improving
    // phase carries on from here to the end.
    private const double PlacingShare = 0.6;

    /// <summary>
    /// Set on each Solve call, which also resets _nextReportAt to zero so the first report of a run
    /// always goes out.
    /// </summary>
    private IProgress<GenerationProgress>? _progress;
    private TimeSpan _nextReportAt;

    public TimetableSolver(
        SchedulingSnapshot snapshot,
        ScheduleQuality.Context context,
        IReadOnlyList<int> workdays,
        int? seed = null)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _workdays = workdays ?? throw new ArgumentNullException(nameof(workdays));
        // Without a seed a fixed default is used, so two runs over the same input shuffle the same
        // way and give the same result.
        _random = new Random(seed ?? 20260910);
    }

    /// <summary>
    /// Runs the construction, then improves until the time runs out
    /// or nothing better can be found.
    /// </summary>
    public SolveOutcome Solve(IReadOnlyList<BlockRequest> blocks, TimeSpan budget,
        IProgress<GenerationProgress>? progress = null, CancellationToken ct = default)
    {
        // Both phases share this stopwatch, so time spent constructing is taken out of the
        // improvement budget.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        _progress = progress;
        _nextReportAt = TimeSpan.Zero;
        // Placed blocks are keyed by BlockRequest.Index. An evicted block is removed from here and
        // added again when it is placed again.
        var placed = new Dictionary<int, PlacedBlock>();
        var unplaced = new List<BlockRequest>();

        // Construction must run first, because Improve only revisits keys already in placed and
        // never retries unplaced blocks.
        Construct(blocks, placed, unplaced, clock, budget, ct);
        var improvements = Improve(placed, clock, budget, ct);

        // Forced so that the reporting interval can never swallow the final report.
        Report(new GenerationProgress(GenerationPhase.Finished,
            blocks.Count, blocks.Count, 1,
            $"Placed {placed.Count} of {blocks.Count} blocks."), clock, force: true);

        // Placements are read after improvement, so they show each block's last accepted position.
        return new SolveOutcome(
            placed.Values.Select(p => p.AsPlacement()).ToList(),
            unplaced,
            ScheduleQuality.Score(_snapshot, _context),
            blocks.Count,
            improvements,
            clock.Elapsed);
    }

    #region Construction

    private void Construct(IReadOnlyList<BlockRequest> blocks, Dictionary<int, PlacedBlock> placed,
        List<BlockRequest> unplaced, System.Diagnostics.Stopwatch clock, TimeSpan budget,
        CancellationToken ct)
    {
        // Copied so the caller's list is left unchanged; evicted blocks are appended to this copy.
        var pending = new List<BlockRequest>(blocks);
        var evictions = 0;

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Construction may run for up to twice the budget. After that, every block still
            // pending goes to unplaced without being tried.
            if (clock.Elapsed > budget + budget)
            {
                unplaced.AddRange(pending);
                break;
            }

            // The block with the fewest places to go goes first. A
            // block that will inevitably need room should get to it
            // before the easy ones take the room away.
            pending.Sort((a, b) =>
            {
                // The block with fewer legal (day, start) pairs sorts first, and on a tie the
                // larger block goes first. The list is sorted again on every loop because each
                // placement or eviction changes how many options the other blocks have.
                var byOptions = CountOptions(a).CompareTo(CountOptions(b));
                return byOptions != 0 ? byOptions : b.Size.CompareTo(a.Size);
            });
            var block = pending[0];
            pending.RemoveAt(0);

            // Example: with 100 blocks, of which 30 are placed or given up, the bar shows 30 / 100
            // × 0.6 = 0.18.
            var done = placed.Count + unplaced.Count;
            Report(new GenerationProgress(GenerationPhase.Placing,
                done, blocks.Count,
                blocks.Count == 0 ? 0 : (double)done / blocks.Count * PlacingShare,
                $"Placing {block.GroupName} · {block.SubjectName}"), clock);

            // A block that has any free legal position goes to its cheapest one without displacing
            // anything.
            var spot = BestPosition(block);
            if (spot is not null)
            {
                placed[block.Index] = Commit(block, spot.Value.Day, spot.Value.Start, spot.Value.Teach);
                continue;
            }

            // Tried only when no free legal position exists. The block takes the chosen spot, and
            // the displaced blocks rejoin pending to be sorted and placed again.
            if (evictions < MaxEvictions && TryEvict(block, placed, out var displaced, out var where))
            {
                evictions++;
                foreach (var moved in displaced)
                    pending.Add(moved);
                placed[block.Index] = Commit(block, where.Day, where.Start, where.Teach);
                continue;
            }

            // Neither a free position nor room-making worked, or the eviction cap is used up.
            unplaced.Add(block);
        }
    }

    /// <summary>The position that gives this block the best local cost.</summary>
    private (int Day, int Start, long? Teach)? BestPosition(BlockRequest block)
    {
        (int Day, int Start, long? Teach)? best = null;
        // Starting at MaxValue lets the first legal position win with any finite cost.
        var bestCost = double.MaxValue;

        foreach (var day in _workdays)
        {
            foreach (var start in StartPositions(block.Size))
            {
                foreach (var teacher in TeacherOrder(block))
                {
                    if (!IsLegal(block, day, start, teacher))
                        continue;

                    // The probe is added only so LocalCost sees the block in position. It is
                    // withdrawn at once, so the snapshot is the same on return as on entry.
                    var probe = Commit(block, day, start, teacher);
                    var cost = LocalCost(probe);
                    Withdraw(probe);

                    // Strict less-than keeps the earliest of equal-cost options in workday, start
                    // and teacher order, so the least-loaded teacher wins a tie.
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = (day, start, teacher);
                    }
                }
            }
        }

        return best;
    }

    /// <summary>In how many positions could this block be placed at all.</summary>
    private int CountOptions(BlockRequest block)
    {
        // Counts (day, start) pairs, not teacher choices: the break stops at the first legal
        // teacher, so a position counts once however many teachers could take it.
        var count = 0;
        foreach (var day in _workdays)
            foreach (var start in StartPositions(block.Size))
                foreach (var teacher in TeacherOrder(block))
                    if (IsLegal(block, day, start, teacher))
                    {
                        count++;
                        break;
                    }
        return count;
    }

    /// <summary>Every start position a block of this size fits at.</summary>
    private IEnumerable<int> StartPositions(int size)
    {
        // A block must fit in consecutive teachable slots. Example: 8 slots and a block of size 2
        // give starts 0 to 6, while a block longer than the slot list gets no starts.
        var last = _snapshot.TeachableSlots.Count - size;
        for (var start = 0; start <= last; start++)
            yield return start;
    }

    /// <summary>
    /// Teachers to try for a block, the one with the smallest current
    /// load first. A block with no candidate list is timetabled without
    /// one.
    /// </summary>
    private IEnumerable<long?> TeacherOrder(BlockRequest block)
    {
        // A single null entry makes every search loop run once with no teacher.
        if (block.TeacherCandidates.Count == 0)
            return new long?[] { null };

        // Candidates with equal load keep their list order. ToList fixes the order once, before
        // the callers start adding and removing probes.
        return block.TeacherCandidates
            .Select((id, order) => (id, order))
            .OrderBy(t => LoadOf(t.id))
            .ThenBy(t => t.order)
            .Select(t => (long?)t.id)
            .ToList();
    }

    /// <summary>
    /// Only lessons on workdays count: this sums the TeacherDay counts over _workdays.
    /// </summary>
    private int LoadOf(long teacherId)
    {
        var load = 0;
        foreach (var day in _workdays)
            load += _snapshot.TeacherDay(teacherId, day).Count;
        return load;
    }

    /// <summary>
    /// Every slot the block would cover must pass ScheduleRules.IsPlaceable, and one failing slot
    /// rejects the whole position.
    /// </summary>
    private bool IsLegal(BlockRequest block, int day, int start, long? teacherId)
    {
        for (var i = 0; i < block.Size; i++)
        {
            var slot = _snapshot.TeachableSlots[start + i];
            // Each covered slot is checked as its own candidate with id 0.
            var candidate = new PlacementCandidate(0, block.TimetableId, block.TeachingGroupId, day, slot.Id, teacherId, null);
            if (!ScheduleRules.IsPlaceable(candidate, _snapshot))
                return false;
        }
        return true;
    }

    #endregion

    #region Room-making

    /// <summary>
    /// Makes room for a block by taking out everything that is in its
    /// way, choosing the position that displaces the fewest blocks.
    /// The displaced blocks are handed back to be placed again.
    /// </summary>
    private bool TryEvict(BlockRequest block, Dictionary<int, PlacedBlock> placed,
        out List<BlockRequest> evicted, out (int Day, int Start, long? Teach) spot)
    {
        // Both out values are set before the search, so they are defined even when the method
        // returns false.
        evicted = new List<BlockRequest>();
        spot = default;

        List<PlacedBlock>? bestVictims = null;
        var bestScore = double.MaxValue;
        (int Day, int Start, long? Teach) bestSpot = default;

        foreach (var day in _workdays)
        {
            foreach (var start in StartPositions(block.Size))
            {
                // Free positions (an empty list) are skipped because BestPosition has already
                // covered them. Positions blocked by an immovable lesson or one this solver did
                // not place (null) cannot be cleared.
                var victims = VictimsAt(block, day, start, placed);
                if (victims is null || victims.Count == 0)
                    continue;

                // The victims are taken out for now, so IsLegal and LocalCost see the position as
                // cleared.
                foreach (var victim in victims)
                    Withdraw(victim);

                foreach (var teacher in TeacherOrder(block))
                {
                    if (!IsLegal(block, day, start, teacher))
                        continue;

                    var probe = Commit(block, day, start, teacher);
                    var cost = LocalCost(probe);
                    Withdraw(probe);

                    // One displaced block is a change; any number of
                    // fewer changes beats it.
                    var score = victims.Count * 1_000_000.0 + cost;
                    // Example: two victims at cost 5 score 2,000,005, which beats three victims at
                    // cost 0, scoring 3,000,000.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestVictims = victims;
                        bestSpot = (day, start, teacher);
                    }
                    // Only the first legal teacher in TeacherOrder, the least-loaded one, is
                    // scored at each position.
                    break;
                }

                // Put back under their original lesson ids, so the entries in placed stay valid
                // for Holds lookups.
                foreach (var victim in victims)
                    Restore(victim);
            }
        }

        // No cleared position had a legal teacher, and the snapshot is as it was on entry.
        if (bestVictims is null)
            return false;

        // Only now are the chosen victims really removed from both the snapshot and placed. The
        // caller then commits the block itself at spot.
        foreach (var victim in bestVictims)
        {
            Withdraw(victim);
            placed.Remove(victim.Block.Index);
            evicted.Add(victim.Block);
        }

        spot = bestSpot;
        return true;
    }

    /// <summary>
    /// The blocks standing in the way of a block at one position.
    /// Null when something in the way is not one of ours to move.
    /// </summary>
    private List<PlacedBlock>? VictimsAt(BlockRequest block, int day, int start,
        Dictionary<int, PlacedBlock> placed)
    {
        // An empty result means the position is already free.
        var victims = new List<PlacedBlock>();

        for (var i = 0; i < block.Size; i++)
        {
            var slot = _snapshot.TeachableSlots[start + i];
            foreach (var occupant in _snapshot.At(day, slot.Id))
            {
                // An immovable occupant rules out the whole position.
                if (!occupant.IsMovable)
                    return null;

                // Searches every placed block for each occupant. A lesson that no placed block
                // holds is not one this solver may move.
                var other = placed.Values.FirstOrDefault(p => p.Holds(occupant.Id));
                if (other is null)
                    return null;

                // A block that covers several of the slots is listed only once.
                if (other.Block.Index == block.Index || victims.Contains(other))
                    continue;

                victims.Add(other);
            }
        }

        return victims;
    }

    #endregion

    #region Improvement

    /// <summary>
    /// Moves blocks one at a time and keeps the move when the schedule
    /// is worth more afterwards, until the time runs out or a whole
    /// pass makes nothing better.
    /// </summary>
    private int Improve(Dictionary<int, PlacedBlock> placed, System.Diagnostics.Stopwatch clock,
        TimeSpan budget, CancellationToken ct)
    {
        // With nothing placed there is nothing to move.
        if (placed.Count == 0)
            return 0;

        var improvements = 0;
        // The keys are fixed here, since Improve only replaces entries and never adds or removes
        // blocks.
        var indexes = placed.Keys.ToList();

        while (clock.Elapsed < budget)
        {
            ct.ThrowIfCancellationRequested();
            // A new order on every pass stops the same block from always moving first.
            Shuffle(indexes);
            var improvedThisPass = 0;

            foreach (var index in indexes)
            {
                if (clock.Elapsed >= budget)
                    break;

                // Improving carries on from where placing stopped.
                var fraction = budget <= TimeSpan.Zero
                    ? 1.0
                    : clock.Elapsed / budget;
                // Example: with a 10-second budget and 5 seconds gone, the bar shows 0.6 + 0.5 ×
                // 0.4 = 0.8. A zero budget shows a full bar.
                Report(new GenerationProgress(GenerationPhase.Improving,
                    improvements, placed.Count,
                    PlacingShare + Math.Clamp(fraction, 0, 1) * (1 - PlacingShare),
                    improvements == 1
                        ? "Improving the timetable · 1 change so far"
                        : $"Improving the timetable · {improvements} changes so far"), clock);

                var current = placed[index];
                // Measured while the block is still in place, so before and after both cost a
                // placed block.
                var before = LocalCost(current);

                // Taken out first so the block's own lessons do not block the search. The search
                // may pick the very same position.
                Withdraw(current);
                var better = BestPosition(current.Block);
                // No legal position exists even with the block withdrawn, so it goes back where it
                // was under new lesson ids.
                if (better is null)
                {
                    placed[index] = Commit(current.Block, current.Day, current.Start, current.TeacherId);
                    continue;
                }

                // Committed for real here, and withdrawn again below if it is not better.
                var moved = Commit(current.Block, better.Value.Day, better.Value.Start, better.Value.Teach);
                var after = LocalCost(moved);

                // The small margin keeps moves that change the cost only by rounding from counting
                // as improvements and keeping the passes going.
                if (after < before - 0.0001)
                {
                    placed[index] = moved;
                    improvements++;
                    improvedThisPass++;
                }
                else
                {
                    // The trial lessons are removed and the block is committed again at its old
                    // place with fresh ids, so placed always holds ids that are in the snapshot.
                    Withdraw(moved);
                    placed[index] = Commit(current.Block, current.Day, current.Start, current.TeacherId);
                }
            }

            // A whole pass with no accepted move ends the phase before the budget runs out.
            if (improvedThisPass == 0)
                break;
        }

        return improvements;
    }

    #endregion

    #region Working copy

    /// <summary>
    /// Adds one lesson per covered slot and returns their ids for Withdraw and Restore. Every call
    /// issues new ids, even for a position the block held before.
    /// </summary>
    private PlacedBlock Commit(BlockRequest block, int day, int start, long? teacherId)
    {
        var ids = new List<long>(block.Size);
        for (var i = 0; i < block.Size; i++)
        {
            var slot = _snapshot.TeachableSlots[start + i];
            // Ids count down from -1 and are never reused by this instance, even across Solve
            // calls, so no two working lessons share an id.
            var id = _nextPlannedId--;
            var lesson = new ScheduledLesson(
                id,
                block.TimetableId,
                block.TeachingGroupId,
                day,
                slot.Id,
                teacherId,
                null,
                true);
            _snapshot.Add(lesson);
            ids.Add(id);
        }

        return new PlacedBlock(block, day, start, teacherId, ids);
    }

    /// <summary>
    /// Removes exactly the lessons recorded here. Ids issued by an earlier Commit of the same block
    /// are left alone.
    /// </summary>
    private void Withdraw(PlacedBlock placedBlock)
    {
        foreach (var id in placedBlock.LessonIds)
            _snapshot.Remove(id);
    }

    /// <summary>
    /// Adds the lessons back under their recorded ids in slot order, so a PlacedBlock is valid
    /// again after a temporary Withdraw.
    /// </summary>
    private void Restore(PlacedBlock placedBlock)
    {
        for (var i = 0; i < placedBlock.Block.Size; i++)
        {
            var slot = _snapshot.TeachableSlots[placedBlock.Start + i];
            _snapshot.Add(new ScheduledLesson(
                placedBlock.LessonIds[i],
                placedBlock.Block.TimetableId,
                placedBlock.Block.TeachingGroupId,
                placedBlock.Day,
                slot.Id,
                placedBlock.TeacherId,
                null,
                true));
        }
    }
    /// <summary>
    /// Shared by Commit across all Solve calls on this instance.
    /// </summary>
    private long _nextPlannedId = -1;

    #endregion

    #region Scoring

    /// <summary>
    /// Links a block to the lesson ids it holds in the snapshot. Commit creates a new instance
    /// every time, and an instance never changes afterwards.
    /// </summary>
    private sealed class PlacedBlock
    {
        public PlacedBlock(BlockRequest block, int day, int start, long? teacherId, List<long> lessonIds)
        {
            Block = block;
            Day = day;
            Start = start;
            TeacherId = teacherId;
            LessonIds = lessonIds;
        }

        public BlockRequest Block { get; }
        public int Day { get; }
        public int Start { get; }
        public long? TeacherId { get; }
        public List<long> LessonIds { get; }

        /// <summary>
        /// Used by VictimsAt to trace a lesson found in the snapshot back to its block.
        /// </summary>
        public bool Holds(long lessonId) => LessonIds.Contains(lessonId);
        public BlockPlacement AsPlacement() => new(Block, Day, Start, TeacherId);
    }

    /// <summary>
    /// What a block's own position costs, taken alone.
    /// </summary>
    /// <remarks>
    /// Scoring the whole schedule would make every move in a hundred-block
    /// list look the same size and throw away the difference that moving
    /// one block makes. A move is only ever judged by what it changes.
    /// </remarks>
    private double LocalCost(PlacedBlock placedBlock)
    {
        var cost = 0.0;

        // A block with nobody to take it has no teacher cost.
        if (placedBlock.TeacherId is { } teacherId && teacherId > 0)
        {
            // Read with this block in place, so the teacher-day cost includes the block's effect
            // on that day. A teacher id of zero or less is treated like no teacher.
            var (longSpell, weakness) = ScheduleQuality.TeacherDayCost(
                _snapshot, teacherId, placedBlock.Day, _context.Weights);
            cost += longSpell + weakness;

            // Adds the weight once per covered slot where the teacher is unavailable. Example: a
            // 3-slot block with one unavailable slot adds TeacherUnavailable once.
            for (var i = 0; i < placedBlock.Block.Size; i++)
            {
                var slot = _snapshot.TeachableSlots[placedBlock.Start + i];
                if (!_snapshot.IsTeacherAvailable(teacherId, placedBlock.Day, slot.Id))
                    cost += _context.Weights.TeacherUnavailable;
            }
        }

        // Example: a 2-slot block whose two (day, slot) pairs are both discouraged adds
        // DiscouragedPeriod twice.
        for (var i = 0; i < placedBlock.Block.Size; i++)
        {
            var slot = _snapshot.TeachableSlots[placedBlock.Start + i];
            if (_context.DiscouragedPeriods.Contains((placedBlock.Day, slot.Id)))
                cost += _context.Weights.DiscouragedPeriod;
        }

        // These two terms are worked out over the block's whole timetable rather than its own
        // slots.
        cost += ScheduleQuality.TimetableImbalanceCost(
            _snapshot, placedBlock.Block.TimetableId, _context);

        cost += ScheduleQuality.TimetableRepeatDayCost(
            _snapshot, placedBlock.Block.TimetableId, _context);

        return cost;
    }
    #endregion

    #region Progress and randomness

    /// <summary>
    /// Reports progress, slowly enough that the bar is readable rather
    /// than flickering once per block on a small school.
    /// </summary>
    private void Report(GenerationProgress update, System.Diagnostics.Stopwatch clock, bool force = false)
    {
        // With no progress sink nothing is reported, and the throttle time stays unchanged.
        if (_progress is null)
            return;

        if (!force && clock.Elapsed < _nextReportAt)
            return;

        // Example: a report at 100 ms holds back unforced reports until 180 ms.
        _nextReportAt = clock.Elapsed + ReportEvery;
        _progress.Report(update);
    }

    /// <summary>
    /// A Fisher–Yates shuffle driven by the seeded random, so the pass order repeats for the same
    /// seed.
    /// </summary>
    private void Shuffle(List<int> items)
    {
        for (var i = items.Count - 1; i > 0; i--)
        {
            // j runs from 0 to i inclusive, so every remaining element has an equal chance of
            // landing at position i.
            var j = _random.Next(i + 1);
            (items[i], items[j]) = (items[j], items[i]);
        }
    }
    #endregion
}
