/*
 * Defines the data passed into and out of automatic scheduling. A request bundles the per-group
 * teaching load, the timetables to fill, search limits, a seed and quality weights. A result
 * carries the placed lessons, ready to become timetable entries, together with the requirements
 * left unplaced, quality points and a capacity verdict. Capacity issues are gathered into a
 * feasibility report that is feasible exactly when it holds no issues. Progress records report the
 * running phase and a completed fraction, turned into a whole percentage for display.
 */
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// One cell of the teaching-load matrix: this teaching group, in this timetable,
/// needs <see cref="HoursPerWeek"/> lessons of <see cref="SubjectId"/> taught by
/// <see cref="TeacherId"/>.
/// </summary>
public sealed class LessonRequirement
{
    public long TimetableId { get; init; }
    public long TeachingGroupId { get; init; }
    public long SubjectId { get; init; }
    /// <summary>
    /// Null when no teacher is given; PlannedEntry keeps the same nullable shape.
    /// </summary>
    public long? TeacherId { get; init; }

    /// <summary>Number of periods per week.</summary>
    public int HoursPerWeek { get; init; } = 1;

    /// <summary>Block pattern, e.g. "1,2".</summary>
    public string? BlockPattern { get; init; }

    /// <summary>Optional chip colour carried onto the written entries.</summary>
    public string? Color { get; init; }

    /// <summary>Carried onto the result, so the UI needn't re-resolve names.</summary>
    public string SubjectName { get; init; } = string.Empty;

    /// <summary>Carried onto the result, so the UI needn't re-resolve names.</summary>
    public string GroupName { get; init; } = string.Empty;
}

/// <summary>Everything the generator needs, as one value (also for background runs).</summary>
public sealed class GenerationRequest
{
    /// <summary>
    /// Defaults to empty arrays, so a request built with only some properties set never holds null
    /// lists; each requirement asks for HoursPerWeek lessons, which defaults to 1.
    /// </summary>
    public IReadOnlyList<LessonRequirement> Lessons { get; init; } = Array.Empty<LessonRequirement>();

    /// <summary>Timetables to fill.</summary>
    public IReadOnlyList<long> TimetableIds { get; init; } = Array.Empty<long>();

    /// <summary>
    /// Defaults to Balanced; together with the 20-second budget and the balanced weights, this
    /// makes an initialiser that names only lessons and timetables a complete request.
    /// </summary>
    public GenerationEffort Effort { get; init; } = GenerationEffort.Balanced;

    /// <summary>Hard stop for the search.</summary>
    public TimeSpan TimeBudget { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Fixes the result: null draws a random seed.
    /// </summary>
    public int? Seed { get; init; }

    /// <summary>
    /// What the search optimises beyond validity, as weights — not switches: a
    /// weight of zero drops a criterion. The default is
    /// <see cref="Scheduling.ScheduleQuality.Weights.Balanced"/>.
    /// </summary>
    public ScheduleQuality.Weights Weights { get; init; } = ScheduleQuality.Weights.Balanced;

    /// <summary>
    /// (day-of-week, time-slot id) cells to avoid where possible.
    /// </summary>
    public IReadOnlySet<(int DayOfWeek, long TimeSlotId)> DiscouragedPeriods { get; init; }
        = new HashSet<(int, long)>();
}

/// <summary>One placed lesson, in a shape ready to be turned into a TimetableEntry.</summary>
public sealed class PlannedEntry
{
    /// <summary>
    /// Carries both ids and display names, so a plan can be listed without further lookups;
    /// DayOfWeek with TimeSlotId locates the cell, the same pair used by DiscouragedPeriods.
    /// </summary>
    public long TimetableId { get; init; }
    public long TeachingGroupId { get; init; }
    public long SubjectId { get; init; }
    public long? TeacherId { get; init; }
    public int DayOfWeek { get; init; }
    public long TimeSlotId { get; init; }
    public string? Color { get; init; }
    public string GroupName { get; init; } = string.Empty;
    public string SubjectName { get; init; } = string.Empty;
    public string TimeSlotName { get; init; } = string.Empty;
    public string TimetableName { get; init; } = string.Empty;
}

/// <summary>
/// A reason the load matrix cannot fit the target timetables, decided by capacity
/// (week slots) alone.
/// </summary>
public sealed record CapacityIssue(string Subject, string Detail, int Required, int Available)
{
    /// <summary>How many lessons have to be left out because of this issue.</summary>
    public int Shortfall => Required - Available;
}

/// <summary>
/// Pure-capacity feasibility verdict for a matrix × target timetables.
/// </summary>
public sealed record FeasibilityReport(IReadOnlyList<CapacityIssue> Issues)
{
    /// <summary>
    /// A single shared instance with no issues; it is the default on GenerationResult, so a result
    /// that never had a capacity check reports feasible.
    /// </summary>
    public static FeasibilityReport Fine { get; } = new(Array.Empty<CapacityIssue>());

    /// <summary>
    /// Feasibility depends only on whether any issue exists: an issue with Required 30 and
    /// Available 26 has a Shortfall of 4, and even an issue whose Available exceeds Required,
    /// giving a negative Shortfall, still makes the report infeasible.
    /// </summary>
    public bool IsFeasible => Issues.Count == 0;
}

/// <summary>Outcome of one generation run.</summary>
public sealed class GenerationResult
{
    /// <summary>True when every lesson in the matrix found a place.</summary>
    public bool Success { get; init; }

    /// <summary>Lessons that could not be placed.</summary>
    public IReadOnlyList<LessonRequirement> Unplaced { get; init; } = Array.Empty<LessonRequirement>();

    /// <summary>The placed lessons.</summary>
    public IReadOnlyList<PlannedEntry> Plan { get; init; } = Array.Empty<PlannedEntry>();
    /// <summary>
    /// Has no default, so it stays zero unless the generator sets it.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>How many valid schedules the search found in total.</summary>
    public int Improvements { get; init; }

    /// <summary>The quality of the best schedule, points (see <see cref="Scheduling.ScheduleQuality"/>).</summary>
    public ScheduleQuality.Breakdown Quality { get; init; } = ScheduleQuality.Breakdown.Empty;

    /// <summary>
    /// Informational notes from the run.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();

    /// <summary>Why the attempt fell short, if it did; the pre-flight uses the same type.</summary>
    public FeasibilityReport Feasibility { get; init; } = FeasibilityReport.Fine;
}

/// <summary>Progress snapshot, reported while the search runs.</summary>
public sealed record GenerationProgress(
    GenerationPhase Phase,
    int Done,
    int Total,
    double Fraction,
    string Message)
{
    /// <summary>
    /// Fraction is clamped to 0..1 before scaling, so 1.3 reports 100 and -0.2 reports 0; 0.456
    /// becomes 45.6 and rounds to 46, while Math.Round's default rounding to even turns 0.125 into
    /// 12.
    /// </summary>
    public int Percent => (int)Math.Round(Math.Clamp(Fraction, 0, 1) * 100);
}
