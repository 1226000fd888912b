/*
 * Computes a weighted penalty breakdown for a whole candidate timetable and exposes the
 * per-teacher-day and per-timetable costs that make up that breakdown. Score makes one pass over
 * every lesson. That pass charges unavailability and discouraged periods per lesson and collects
 * the distinct teacher-days and timetables involved. Score then re-costs each of those through
 * TeacherDayCost, TimetableImbalanceCost and TimetableRepeatDayCost. Those helpers map lessons to
 * their index in the snapshot's TeachableSlots, so gaps, runs and blocks are measured in
 * teachable-slot positions.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalsaRen.Library.Services.Timetable.Scheduling;

/// <summary>
/// Scores a candidate schedule. Higher is worse; zero is perfect.
///
/// Each term is an aggregate over the grid, summed over whole groups. A single teacher-day
/// can be re-costed on its own, so a candidate move need only re-cost what it touches.
///
/// Spread is expressed as the squared deviation from the mean, which rewards uniform
/// spreading and penalises bunching faster than an absolute-deviation form.
/// </summary>
public static class ScheduleQuality
{
    /// <summary>
    /// Per-term weights. A tuning surface over observable goals.
    /// </summary>
    public sealed record Weights
    {
        /// <summary>A teacher with two or more lessons in a day is charged per gap slot between first and last.</summary>
        public double TeacherGap { get; init; } = 10.0;

        /// <summary>Squared deviation of lessons per weekday from the weekly mean, so 3/0/0/0/0 costs far more than 1/1/1/0/0.</summary>
        public double ClassDayImbalance { get; init; } = 4.0;

        /// <summary>Charged once per lesson placed where its teacher is unavailable.</summary>
        public double TeacherUnavailable { get; init; } = 60.0;

        /// <summary>Charged once per lesson placed in a discouraged period.</summary>
        public double DiscouragedPeriod { get; init; } = 25.0;

        /// <summary>
        /// Charged once per extra block of the same teaching group on a day.
        /// </summary>
        public double SameSubjectRepeatDay { get; init; } = 30.0;

        /// <summary>An additional charge once a teacher's run exceeds <see cref="ComfortableRun"/>.</summary>
        public double TeacherLongRun { get; init; } = 6.0;

        /// <summary>Longest acceptable consecutive teaching block before the long-run charge applies.</summary>
        public int ComfortableRun { get; init; } = 4;

        /// <summary>
        /// Default weight set, which Context.Default uses.
        /// </summary>
        public static Weights Balanced { get; } = new();
    }

    /// <summary>Per-term cost with the total derived rather than stored.</summary>
    public sealed record Breakdown
    {
        /// <summary>
        /// Parameter names match the property names, so the explicit constructor and Deconstruct
        /// behave like a positional record's.
        /// </summary>
        public Breakdown(double TeacherGaps, double ClassImbalance, double TeacherUnavailable,
            double DiscouragedPeriods, double SameSubjectRepeatDays, double TeacherLongRuns)
        {
            this.TeacherGaps = TeacherGaps;
            this.ClassImbalance = ClassImbalance;
            this.TeacherUnavailable = TeacherUnavailable;
            this.DiscouragedPeriods = DiscouragedPeriods;
            this.SameSubjectRepeatDays = SameSubjectRepeatDays;
            this.TeacherLongRuns = TeacherLongRuns;
        }

        public double TeacherGaps { get; init; }
        public double ClassImbalance { get; init; }
        public double TeacherUnavailable { get; init; }
        public double DiscouragedPeriods { get; init; }
        public double SameSubjectRepeatDays { get; init; }
        public double TeacherLongRuns { get; init; }

        /// <summary>
        /// Weights are already applied to each term, so Total is a plain sum; for example, one gap
        /// (10) plus one unavailable lesson (60) gives 70.
        /// </summary>
        public double Total => TeacherGaps + ClassImbalance + TeacherUnavailable + DiscouragedPeriods + SameSubjectRepeatDays + TeacherLongRuns;

        /// <summary>
        /// Lets callers write var (gaps, imbalance, ...) = breakdown, in constructor order.
        /// </summary>
        public void Deconstruct(out double TeacherGaps, out double ClassImbalance, out double TeacherUnavailable,
            out double DiscouragedPeriods, out double SameSubjectRepeatDays, out double TeacherLongRuns)
        {
            TeacherGaps = this.TeacherGaps;
            ClassImbalance = this.ClassImbalance;
            TeacherUnavailable = this.TeacherUnavailable;
            DiscouragedPeriods = this.DiscouragedPeriods;
            SameSubjectRepeatDays = this.SameSubjectRepeatDays;
            TeacherLongRuns = this.TeacherLongRuns;
        }

        /// <summary>
        /// All terms zero, so its Total is zero.
        /// </summary>
        public static Breakdown Empty { get; } = new(0, 0, 0, 0, 0, 0);
    }

    /// <summary>Facts about the school that do not change while scoring.</summary>
    public sealed record Context
    {
        public Context(Weights Weights, IReadOnlySet<(int Day, long SlotId)> DiscouragedPeriods, IReadOnlyList<int> Workdays)
        {
            this.Weights = Weights;
            this.DiscouragedPeriods = DiscouragedPeriods;
            this.Workdays = Workdays;
        }

        public Weights Weights { get; init; }

        /// <summary>(day, time slot) pairs the school would rather not use.</summary>
        public IReadOnlySet<(int Day, long SlotId)> DiscouragedPeriods { get; init; }

        /// <summary>The weekdays that exist.</summary>
        public IReadOnlyList<int> Workdays { get; init; }

        public void Deconstruct(out Weights Weights, out IReadOnlySet<(int Day, long SlotId)> DiscouragedPeriods, out IReadOnlyList<int> Workdays)
        {
            Weights = this.Weights;
            DiscouragedPeriods = this.DiscouragedPeriods;
            Workdays = this.Workdays;
        }

        /// <summary>
        /// Uses the default weights and an empty discouraged set, so only gaps, runs, imbalance,
        /// repeats and unavailability can cost anything.
        /// </summary>
        public static Context Default(IReadOnlyList<int> workdays) => new(Weights.Balanced, new HashSet<(int, long)>(), workdays);
    }

    /// <summary>Scores a complete candidate assignment.</summary>
    public static Breakdown Score(SchedulingSnapshot snapshot, Context context)
    {
        // Each accumulator already holds weighted cost, not raw counts.
        double teacherGaps = 0, imbalance = 0, unavailable = 0, discouraged = 0, repeats = 0, longRuns = 0;

        // Teacher terms: gaps, runs and availability. One pass over teacher-days.
        var teacherDays = new HashSet<(long TeacherId, int Day)>();
        // Only the timetable ids are read from this set later; the day part just deduplicates
        // entries.
        var classDays = new HashSet<(long TimetableId, int Day)>();

        // Every lesson, once, read from AllLessons.
        foreach (var lesson in snapshot.AllLessons)
        {
            // The pattern excludes both null and non-positive teacher ids; such lessons skip the
            // teacher terms but still count towards class spread, repeats and discouraged periods.
            if (lesson.TeacherId is > 0)
            {
                teacherDays.Add((lesson.TeacherId.Value, lesson.DayOfWeek));
                // Charged per lesson, so two unavailable lessons on one day cost twice the weight.
                if (!snapshot.IsTeacherAvailable(lesson.TeacherId.Value, lesson.DayOfWeek, lesson.TimeSlotId))
                    unavailable += context.Weights.TeacherUnavailable;
            }

            classDays.Add((lesson.TimetableId, lesson.DayOfWeek));

            if (context.DiscouragedPeriods.Contains((lesson.DayOfWeek, lesson.TimeSlotId)))
                discouraged += context.Weights.DiscouragedPeriod;
        }

        // The set guarantees each teacher-day is costed exactly once, however many lessons it
        // holds.
        foreach (var (teacherId, day) in teacherDays)
        {
            var cost = TeacherDayCost(snapshot, teacherId, day, context.Weights);
            teacherGaps += cost.Gaps;
            longRuns += cost.LongRun;
        }

        // Class terms: spread, then repetition by teaching group.
        foreach (var timetableId in classDays.Select(d => d.TimetableId).Distinct())
        {
            // Both class terms loop over context.Workdays, so lessons on days missing from
            // Workdays add nothing here.
            imbalance += TimetableImbalanceCost(snapshot, timetableId, context);
            repeats += TimetableRepeatDayCost(snapshot, timetableId, context);
        }

        return new Breakdown(teacherGaps, imbalance, unavailable, discouraged, repeats, longRuns);
    }

    /// <summary>Cost of one teacher on one day, kept separate so the engine can re-cost only what a move touches.</summary>
    public static (double Gaps, double LongRun) TeacherDayCost(SchedulingSnapshot snapshot, long teacherId, int day, Weights weights)
    {
        // A single lesson can have neither a gap nor an overlong run, so the ordering work is
        // skipped.
        var lessons = snapshot.TeacherDay(teacherId, day);
        if (lessons.Count < 2)
            return (0, 0);

        var positions = OrderedPositions(snapshot, lessons);
        // Positions can shrink below the lesson count, because slots absent from TeachableSlots
        // are dropped and shared slots collapse to one.
        if (positions.Count < 2)
            return (0, 0);

        // Span minus occupied slots; positions 1, 2 and 5 give 5 - 1 + 1 - 3 = 2 gap slots,
        // costing 20 at the default weight.
        int gapSlots = positions[^1] - positions[0] + 1 - positions.Count;

        int longest = LongestRun(positions);
        // Only the longest run is charged; a run of 6 with ComfortableRun 4 gives an overrun of 2,
        // costing 12.
        int overrun = System.Math.Max(0, longest - weights.ComfortableRun);

        return (gapSlots * weights.TeacherGap, overrun * weights.TeacherLongRun);
    }

    /// <summary>Lessons per weekday for one class, as a squared deviation from the weekly mean.</summary>
    public static double TimetableImbalanceCost(SchedulingSnapshot snapshot, long timetableId, Context context)
    {
        // Returning early also prevents dividing by a zero count below.
        if (context.Workdays.Count == 0)
            return 0;

        var counts = context.Workdays.Select(d => snapshot.TimetableDay(timetableId, d).Count).ToList();
        int total = counts.Sum();
        // An empty week is not imbalanced, so it costs nothing.
        if (total == 0)
            return 0;

        double mean = (double)total / counts.Count;
        // For 3/0/0/0/0 the mean is 0.6, so 5.76 + 4 × 0.36 = 7.2, times 4 = 28.8; for 1/1/1/0/0
        // the sum is 1.2, costing only 4.8.
        return counts.Sum(c => (c - mean) * (c - mean)) * context.Weights.ClassDayImbalance;
    }

    /// <summary>Penalises each block run beyond the first per teaching group per day.</summary>
    public static double TimetableRepeatDayCost(SchedulingSnapshot snapshot, long timetableId, Context context)
    {
        double cost = 0;
        foreach (int day in context.Workdays)
        {
            var lessons = snapshot.TimetableDay(timetableId, day);
            // One lesson forms at most one block, so it can never repeat.
            if (lessons.Count < 2)
                continue;

            // Blocks are counted per teaching group, so different groups meeting on the same day
            // do not charge each other.
            foreach (var byGroup in lessons.GroupBy(l => l.TeachingGroupId))
            {
                // Positions 0, 1 and 4 form two blocks, so one extra block costs 30 at the default
                // weight.
                int runs = CountRuns(OrderedPositions(snapshot, byGroup.ToList()));
                if (runs > 1)
                    cost += (runs - 1) * context.Weights.SameSubjectRepeatDay;
            }
        }
        return cost;
    }

    /// <summary>
    /// Rebuilds the slot-to-index map on every call; if TeachableSlots repeats an id, the later
    /// index wins. Unknown slots are dropped and repeated positions collapse, so the result is
    /// sorted and distinct.
    /// </summary>
    private static List<int> OrderedPositions(SchedulingSnapshot snapshot, IReadOnlyList<ScheduledLesson> lessons)
    {
        var order = new Dictionary<long, int>();
        var teachable = snapshot.TeachableSlots;
        for (int i = 0; i < teachable.Count; i++)
            order[teachable[i].Id] = i;

        return lessons
            .Select(l => order.TryGetValue(l.TimeSlotId, out var p) ? p : -1)
            .Where(p => p >= 0)
            .Distinct()
            .OrderBy(p => p)
            .ToList();
    }

    /// <summary>
    /// Expects sorted, distinct positions; for 1, 2, 3, 5 it returns 3.
    /// </summary>
    private static int LongestRun(IReadOnlyList<int> sortedPositions)
    {
        if (sortedPositions.Count == 0)
            return 0;

        int best = 1, current = 1;
        for (int i = 1; i < sortedPositions.Count; i++)
        {
            // Any jump resets the run to 1, so the count only grows across adjacent slots.
            current = sortedPositions[i] == sortedPositions[i - 1] + 1 ? current + 1 : 1;
            if (current > best)
                best = current;
        }
        return best;
    }

    /// <summary>
    /// For 0, 1, 4, 5, 7 there are breaks before 4 and 7, giving 3 runs; an empty list has none.
    /// </summary>
    private static int CountRuns(IReadOnlyList<int> sortedPositions)
    {
        if (sortedPositions.Count == 0)
            return 0;

        int runs = 1;
        for (int i = 1; i < sortedPositions.Count; i++)
            if (sortedPositions[i] != sortedPositions[i - 1] + 1)
                runs++;
        return runs;
    }
}
