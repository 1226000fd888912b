/*
 * A pluggable rule receives a candidate entry and a context that holds the timetable's entries and
 * a service provider, and it returns its findings as conflicts.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>What a soft constraint rule sees of the timetable it judges a candidate against.</summary>
public interface ISoftConstraintContext
{
    long SchoolId { get; }

    long TimetableId { get; }

    IReadOnlyList<TimetableEntry> AllEntries { get; }

    /// <summary>
    /// Lets a rule resolve its own dependencies without the context needing a new member for each
    /// one.
    /// </summary>
    IServiceProvider Services { get; }
}

/// <summary>One pedagogical rule, reported as <see cref="ConflictKind.SoftRule"/> conflicts.</summary>
public interface ISoftConstraintRule
{
    string RuleCode { get; }

    string DisplayName { get; }

    Task<IReadOnlyList<Conflict>> EvaluateAsync(TimetableEntry candidate, ISoftConstraintContext context,
        CancellationToken ct = default);
}
