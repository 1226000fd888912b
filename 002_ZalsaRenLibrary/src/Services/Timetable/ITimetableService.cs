/*
 * Whole-timetable operations sit beside single-entry ones. A timetable is created, cloned or
 * generated, then moved through publish and lock states by pairs of inverse calls. Entries are
 * read, saved, deleted and locked one at a time.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories;
namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// Timetable CRUD, owner-scoped put/delete, lifecycle, and per-person weekly
/// <see cref="TimetableEntryDetailDto"/> queries for grid rendering and workload reports.
/// The class-driven generation step
/// is covered by <see cref="ClassTimetableGenerationResult"/> /
/// <c>GenerateClassTimetablesAsync</c>; duplicate filtering is PER OWNER (class ids or
/// teacher ids — never one conflated reference).
///
/// <para><c>CreatedBy</c> (stored audit attribution) — every timetable-creating entry point
/// accepts it: <see cref="CloneAsync"/> passes <c>createdBy</c>
/// explicitly and <see cref="GenerateClassTimetablesAsync"/> reads <c>CurrentUserService.UserId</c>
/// at flow start.</para>
/// </summary>
public interface ITimetableService
{
    /// <summary>
    /// Every read and write takes schoolId first, which scopes it to one school.
    /// </summary>
    Task<IEnumerable<Models.Timetable>> ListAsync(long schoolId, long? academicYearId = null,
        long? sessionId = null, long? typeId = null);
    Task<Models.Timetable?> GetAsync(long schoolId, long timetableId);

    /// <summary>Insert any timetable (used by generation and by presenter create).</summary>
    Task<long> CreateAsync(long schoolId, Models.Timetable timetable);

    Task<bool> RenameAsync(long schoolId, long timetableId, string newName);
    /// <summary>Delete with owner-scoped child cleanup: entries and conflicts by
    /// <c>TimetableID</c>, class links by <c>ClassTimetableID</c> (group links are left
    /// alone — <see cref="ITeachingGroupService.DeleteAsync"/> owns group
    /// lifecycle).</summary>
    Task<bool> DeleteAsync(long schoolId, long timetableId);
    /// <summary>
    /// DeleteAsync removes entries by timetable id, so this count tells how many entries a delete
    /// would take with it.
    /// </summary>
    Task<int> CountEntriesAsync(long schoolId, long timetableId);

    /// <summary>
    /// Publishing and locking each come as a pair of inverse calls rather than one setter that
    /// takes a flag.
    /// </summary>
    Task<bool> PublishAsync(long schoolId, long timetableId);
    Task<bool> UnpublishAsync(long schoolId, long timetableId);
    Task<bool> LockAsync(long schoolId, long timetableId);
    Task<bool> UnlockAsync(long schoolId, long timetableId);

    /// <summary>Clone deep-copies conflicts and entries but deliberately NOT class
    /// links (review table row 15) — a clone is unattached until assigned classes live.</summary>
    Task<long> CloneAsync(long schoolId, long sourceTimetableId, string newName, long? createdBy);

    /// <summary>
    /// The generation loop: creates the period's class
    /// timetables with their class links, silently skips
    /// classes (or sessions) already covered per owner bucket, and the result names
    /// what was created.
    /// </summary>
    Task<ClassTimetableGenerationResult> GenerateClassTimetablesAsync(
        long schoolId, long academicYearId, long? sessionId = null);

    /// <summary>
    /// The weekly detail rows one window shows, read through
    /// <see cref="ITimetableRepository.GetGridAsync"/> into the MAUI-side
    /// <see cref="TimetableEntryDetailDto"/>. Owner-scoped by
    /// <paramref name="timetableId"/>; every name and settled colour is denormalized, so
    /// rendering reads this list and nothing else.
    /// </summary>
    Task<IEnumerable<TimetableEntryDetailDto>> GetGridAsync(long schoolId, long timetableId);

    /// <summary>
    /// Null when the school has no entry with that id.
    /// </summary>
    Task<TimetableEntry?> GetEntryAsync(long schoolId, long entryId);

    /// <summary>
    /// Returns a SaveEntryResult rather than a bool, so a save can report more than success or
    /// failure; force stays off unless a caller sets it.
    /// </summary>
    Task<SaveEntryResult> SaveEntryAsync(long schoolId, TimetableEntry candidate, bool force = false,
        CancellationToken ct = default);

    /// <summary>
    /// Removes one entry by its id and leaves the timetable itself in place.
    /// </summary>
    Task<bool> DeleteEntryAsync(long schoolId, long entryId);

    /// <summary>
    /// Locks a single entry, separately from locking the whole timetable through LockAsync.
    /// </summary>
    Task<bool> SetEntryLockAsync(long schoolId, long entryId, bool isLocked);
}
