/*
 * Result records for class-timetable work. SaveEntryResult reports success, the new entry id and
 * any conflicts, and for a shared save how many classes were reached and why mirrors were skipped.
 * ClassTimetableGenerationResult counts starter entries created, adopted and skipped.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// The defaults of 1 and null describe a non-shared save, so code reading JointSkipped must handle
/// null as well as an empty list.
/// </summary>
public sealed record SaveEntryResult(
    bool Success,
    long EntryId,
    IReadOnlyList<Conflict> Conflicts,
    /// <summary>Number of classes the entry was placed in. 1 for a
    /// non-shared save; 2+ for a shared save (primary + auto-mirrors).</summary>
    int JointClassCount = 1,
    /// <summary>Per-mirror skip-reasons from the atomic shared-save
    /// transaction. Empty unless <see cref="JointClassCount"/> &gt; 1. Each string
    /// names the class the mirror WOULD have served + the reason it was skipped
    /// (e.g. "Class 7B skipped: teacher_busy").</summary>
    IReadOnlyList<string>? JointSkipped = null);

/// <summary>Class-timetable starter result — how many were created, adopted as-is (because
/// enough entries already existed) and skipped because a teacher/room wasn't set yet.</summary>
public sealed record ClassTimetableGenerationResult(int Created, int Adopted, int Skipped);
