/*
 * What one reconciliation of a teaching group's teachers found and did: the qualified candidates
 * per class, the warning flags, and how many teacher rows were added, updated and removed.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Services.Timetable;

public sealed class TeacherSyncResult
{
    /// <summary>Why the group was not reconciled; None when it was.</summary>
    public TeacherSyncSkipReason SkipReason { get; set; } = TeacherSyncSkipReason.None;

    public IReadOnlyList<QualifiedTeacherDto> Candidates { get; set; } = Array.Empty<QualifiedTeacherDto>();

    /// <summary>Every underlying class, with the employees qualified to teach it the subject.</summary>
    public IReadOnlyDictionary<long, IReadOnlyList<long>> TeachersByClass { get; set; } = new Dictionary<long, IReadOnlyList<long>>();

    public bool HasNoQualifiedTeacher { get; set; }

    /// <summary>The group's classes disagree on who may teach the subject.</summary>
    public bool HasDivergence { get; set; }

    /// <summary>A teacher was not re-added because someone removed them by hand.</summary>
    public bool HadSuppressed { get; set; }

    public int Added { get; set; }

    public int Updated { get; set; }

    public int Removed { get; set; }

    public bool NeedsAttention => HasNoQualifiedTeacher || HasDivergence || HadSuppressed;
}
