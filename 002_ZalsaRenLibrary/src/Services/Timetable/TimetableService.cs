/*
 * Manages a school's timetables and the lessons on them, with every call scoped by schoolId. Most
 * timetable operations pass straight to the repositories, while delete and clone also remove or
 * copy the timetable's entries. Class generation gives each active class one Regular-type
 * timetable, linking unlinked timetables by name before it creates new ones. Saving a lesson
 * checks the entry lock, then the timetable lock, then the conflict engine, and writes inside an
 * IDataAccess transaction. A new combined-class lesson is mirrored onto sibling class timetables
 * under a shared JointKey, which later edits and deletes use to find and update or remove those
 * copies together.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// Timetable service: timetable CRUD + entry insert with conflict detection.
/// </summary>
public sealed class TimetableService : ITimetableService
{
	/// <summary>
	/// Used only for BeginTransaction; the repository calls made between beginning and committing
	/// form the grouped writes in DeleteAsync, SaveEntryAsync and DeleteEntryAsync.
	/// </summary>
	private readonly IDataAccess _data;
	private readonly ITimetableRepository _timetables;
	private readonly ITimetableEntryRepository _entries;
	private readonly ITeachingGroupRepository _groups;
	private readonly ITimetableTypeRepository _types;
	private readonly IClassRepository _classes;
	/// <summary>
	/// Returns Conflict records with a severity; in this class only Error severity ever blocks a
	/// save or skips a mirrored copy.
	/// </summary>
	private readonly IConflictDetectionService _conflictEngine;

	/// <summary>The timetable type that generated class timetables are created under.</summary>
	private const string RegularTypeName = "Regular";

	public TimetableService(
		IDataAccess data,
		ITimetableRepository timetables,
		ITimetableEntryRepository entries,
		ITeachingGroupRepository groups,
		ITimetableTypeRepository types,
		IClassRepository classes,
		IConflictDetectionService conflictEngine)
	{
		_data = data ?? throw new ArgumentNullException(nameof(data));
		_timetables = timetables ?? throw new ArgumentNullException(nameof(timetables));
		_entries = entries ?? throw new ArgumentNullException(nameof(entries));
		_groups = groups ?? throw new ArgumentNullException(nameof(groups));
		_types = types ?? throw new ArgumentNullException(nameof(types));
		_classes = classes ?? throw new ArgumentNullException(nameof(classes));
		_conflictEngine = conflictEngine ?? throw new ArgumentNullException(nameof(conflictEngine));
	}

	/// <summary>
	/// Each null filter is passed on unchanged, so the repository decides what an absent year,
	/// session or type means.
	/// </summary>
	public Task<IEnumerable<ZalsaRen.Library.Models.Timetable>> ListAsync(
		long schoolId,
		long? academicYearId = null,
		long? sessionId = null,
		long? typeId = null)
		=> _timetables.GetAllAsync(schoolId, academicYearId, sessionId, typeId);

	public Task<ZalsaRen.Library.Models.Timetable?> GetAsync(long schoolId, long timetableId)
		=> _timetables.GetByIdAsync(schoolId, timetableId);

	public Task<long> CreateAsync(long schoolId, ZalsaRen.Library.Models.Timetable timetable)
	{
		if (timetable == null) throw new ArgumentNullException(nameof(timetable));
		// Name, year and type are the only required fields; SessionId and ClassId may be left
		// empty.
		if (string.IsNullOrWhiteSpace(timetable.Name)) throw new ArgumentException("Name is required.", nameof(timetable));
		if (timetable.AcademicYearId <= 0) throw new ArgumentException("AcademicYearId is required.", nameof(timetable));
		if (timetable.TimetableTypeId <= 0) throw new ArgumentException("TimetableTypeId is required.", nameof(timetable));

		return _timetables.InsertAsync(schoolId, timetable);
	}

	public async Task<bool> RenameAsync(long schoolId, long timetableId, string newName)
	{
		if (string.IsNullOrWhiteSpace(newName)) throw new ArgumentException("Name is required.", nameof(newName));

		// The whole row is read and written back, so every field other than Name is saved exactly
		// as it was read.
		var current = await _timetables.GetByIdAsync(schoolId, timetableId)
			?? throw new KeyNotFoundException("That timetable no longer exists.");

		// The name is stored as given, without trimming.
		current.Name = newName;
		return await _timetables.UpdateAsync(schoolId, current);
	}

	/// <summary>
	/// A timetable's entries would have nowhere to live if the timetable went — so they go
	/// first. One transaction, because "the timetable is gone but its entries aren't" is worse
	/// than either "both are there" or "neither is" and this pair is otherwise two statements
	/// and two chances for the second one to fail.
	/// </summary>
	public async Task<bool> DeleteAsync(long schoolId, long timetableId)
	{
		// If either delete throws, the method leaves before CommitAsync and the transaction is
		// disposed without being committed.
		await using var tx = _data.BeginTransaction();

		await _entries.DeleteByTimetableAsync(schoolId, timetableId);
		var deleted = await _timetables.DeleteAsync(schoolId, timetableId);

		// The commit runs even when no timetable row was deleted, so any entries removed just
		// before are still committed.
		await tx.CommitAsync();
		return deleted;
	}

	/// <summary>
	/// How many lessons the timetable currently holds.
	/// </summary>
	public async Task<int> CountEntriesAsync(long schoolId, long timetableId)
		=> (await _entries.GetByTimetableAsync(schoolId, timetableId)).Count();

	/// <summary>
	/// A published timetable is not blocked from edits here; only the locked flag is checked by
	/// SaveEntryAsync.
	/// </summary>
	public Task<bool> PublishAsync(long schoolId, long timetableId)
		=> _timetables.SetPublishedAsync(schoolId, timetableId, true);

	public Task<bool> UnpublishAsync(long schoolId, long timetableId)
		=> _timetables.SetPublishedAsync(schoolId, timetableId, false);

	/// <summary>
	/// While locked, SaveEntryAsync refuses every entry save on this timetable unless it is forced.
	/// </summary>
	public Task<bool> LockAsync(long schoolId, long timetableId)
		=> _timetables.SetLockedAsync(schoolId, timetableId, true);

	public Task<bool> UnlockAsync(long schoolId, long timetableId)
		=> _timetables.SetLockedAsync(schoolId, timetableId, false);

	/// <summary>
	/// A copy starts life the same as a fresh timetable does — unpublished, unlocked, not
	/// AI-built — no matter how far along the original was. The whole point of cloning one is
	/// to keep experimenting without risk, and inheriting the original's published/locked state
	/// would make the copy silently uneditable.
	/// </summary>
	public async Task<long> CloneAsync(long schoolId, long sourceTimetableId, string newName, long? createdBy)
	{
		if (string.IsNullOrWhiteSpace(newName)) throw new ArgumentException("Name is required.", nameof(newName));

		var source = await _timetables.GetByIdAsync(schoolId, sourceTimetableId)
			?? throw new KeyNotFoundException("The timetable being copied no longer exists.");

		var copy = new ZalsaRen.Library.Models.Timetable
		{
			AcademicYearId = source.AcademicYearId,
			SessionId = source.SessionId,
			TimetableTypeId = source.TimetableTypeId,
			Name = newName,
			IsPublished = false,
			IsLocked = false,
			GeneratedByAI = false,
			CreatedBy = createdBy
		};

		// The copy is inserted first because its new Id is needed as the TimetableId of each
		// copied entry. ClassId is not copied, so the clone has no class link, and
		// GenerateClassTimetablesAsync may later adopt it if its name begins with a class code.
		var newId = await _timetables.InsertAsync(schoolId, copy);

		var existing = await _entries.GetByTimetableAsync(schoolId, sourceTimetableId);
		foreach (var entry in existing)
		{
			// Entries are inserted one at a time with no conflict check. Origin is not among the
			// copied fields, so it keeps TimetableEntry's default.
			await _entries.InsertAsync(schoolId, new TimetableEntry
			{
				TimetableId = newId,
				DayOfWeek = entry.DayOfWeek,
				TimeSlotId = entry.TimeSlotId,
				TeachingGroupId = entry.TeachingGroupId,
				TeacherId = entry.TeacherId,
				RoomId = entry.RoomId,
				Notes = entry.Notes,
				IsLocked = false,
				EntryType = entry.EntryType,
				Color = entry.Color,
				// A copied lesson is not linked to any joint lesson of the original.
				JointKey = null
			});
		}

		return newId;
	}

	public async Task<ClassTimetableGenerationResult> GenerateClassTimetablesAsync(
		long schoolId,
		long academicYearId,
		long? sessionId = null)
	{
		// A school's base data (types included) has to exist before anything else reads it —
		// ensure, rather than assume, that it does.
		await _types.EnsureSystemTypesAsync(schoolId);

		// The type name is matched case-insensitively, and the first match is used.
		var types = await _types.GetAllAsync(schoolId);
		var regular = types.FirstOrDefault(t =>
			string.Equals(t.Name, RegularTypeName, StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidOperationException($"No '{RegularTypeName}' timetable type exists for this school.");

		// Classes without a code are left out because the code is what names and matches their
		// timetables. Sorting by code keeps the processing order fixed from one run to the next.
		var classes = (await _classes.GetClassesAsync(schoolId))
			.Where(c => c.IsActive && !string.IsNullOrWhiteSpace(c.ClassCode))
			.OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase)
			.ToList();

		// Session is not part of this filter, so a Regular timetable from any session of the year
		// counts as existing.
		var existing = (await _timetables.GetAllAsync(schoolId, academicYearId, typeId: regular.Id))
			.ToList();

		// Keyed by the link rather than the name, because the name is the one thing anyone
		// can change — a renamed timetable is still its class's timetable. Being keyed this
		// way is what lets re-running the generator be safe at all.
		var claimedClassIds = existing.Where(t => t.ClassId.HasValue).Select(t => t.ClassId!.Value).ToHashSet();
		var adoptable = existing.Where(t => !t.ClassId.HasValue).ToList();

		var created = 0;
		var adopted = 0;
		var skipped = 0;

		foreach (var cls in classes)
		{
			// A class that already has a linked timetable is counted as skipped.
			if (claimedClassIds.Contains(cls.Id))
			{
				skipped++;
				continue;
			}

			// An unclaimed timetable whose name leads with this class's code is almost
			// certainly this class's own, from before timetables were linked to classes —
			// claimed rather than duplicated. Only a prefix match on a word break counts,
			// so "1A" never picks up "1AB".
			var match = adoptable.FirstOrDefault(t => NameBelongsToClass(t.Name, cls.ClassCode));
			if (match is not null)
			{
				// UpdateAsync writes the whole row with the new link. The match is then removed
				// from the adoptable list so that no later class can claim the same timetable.
				match.ClassId = cls.Id;
				await _timetables.UpdateAsync(schoolId, match);
				adoptable.Remove(match);
				claimedClassIds.Add(cls.Id);
				adopted++;
				continue;
			}

			// For example, class code "10A" gives the name "10A Regular Timetable".
			var name = cls.ClassCode + " Regular Timetable";

			// A timetable with this name but no link to the class can't be adopted, and
			// inserting a second one with the same name would put two rows of that name
			// side by side.
			if (existing.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
			{
				skipped++;
				continue;
			}

			var timetable = new ZalsaRen.Library.Models.Timetable
			{
				AcademicYearId = academicYearId,
				SessionId = sessionId,
				TimetableTypeId = regular.Id,
				ClassId = cls.Id,
				Name = name,
				IsPublished = false,
				IsLocked = false
			};

			// The new timetable is added to the existing list so the name check above sees it for
			// the classes that follow.
			await _timetables.InsertAsync(schoolId, timetable);
			existing.Add(timetable);
			claimedClassIds.Add(cls.Id);
			created++;
		}

		// Every class increments exactly one counter, so created + adopted + skipped always equals
		// the number of classes considered.
		return new ClassTimetableGenerationResult(created, adopted, skipped);
	}

	/// <summary>
	/// True when <paramref name="timetableName"/> leads with <paramref name="classCode"/>
	/// on a word break — "10A" and "10A Regular Timetable" yes, "10AB" no.
	/// Plain StartsWith would let "10A" falsely claim "10AB"'s timetable.
	/// </summary>
	private static bool NameBelongsToClass(string timetableName, string classCode)
	{
		if (string.IsNullOrWhiteSpace(timetableName) || string.IsNullOrWhiteSpace(classCode)) return false;

		var name = timetableName.Trim();
		var code = classCode.Trim();
		// The match ignores case, so "10a regular" still belongs to class code "10A".
		if (!name.StartsWith(code, StringComparison.OrdinalIgnoreCase)) return false;
		if (name.Length == code.Length) return true;

		// Example: for the name "10A Regular" and the code "10A", name[3] is a space, so the
		// result is true. For "10AB Regular", name[3] is 'B', so the result is false.
		return !char.IsLetterOrDigit(name[code.Length]);
	}

	public Task<IEnumerable<TimetableEntryDetailDto>> GetGridAsync(long schoolId, long timetableId)
		=> _entries.GetGridAsync(schoolId, timetableId);

	public Task<TimetableEntry?> GetEntryAsync(long schoolId, long entryId)
		=> _entries.GetByIdAsync(schoolId, entryId);

	/// <summary>
	/// Insert when the candidate has no Id, update when it does. Conflicts are computed first
	/// and returned, but a save is refused only when one of them is an Error — Warnings are
	/// telling the user something, not blocking them, which is the whole difference between
	/// the two severities.
	/// </summary>
	public async Task<SaveEntryResult> SaveEntryAsync(long schoolId, TimetableEntry candidate, bool force = false, CancellationToken ct = default)
	{
		if (candidate == null) throw new ArgumentNullException(nameof(candidate));

		// For an update, the lock is read from the stored row, not from the candidate.
		if (candidate.Id > 0)
		{
			// If no stored row is found, the lock check is passed over and the save goes on.
			var persisted = await _entries.GetByIdAsync(schoolId, candidate.Id);

			// A locked entry can't be edited unless the save is forced.
			if (persisted is not null && persisted.IsLocked && !force)
			{
				const bool notSaved = false;
				return new SaveEntryResult(notSaved, candidate.Id, new[]
				{
					new Conflict(
						ConflictKind.LockedEntry,
						ConflictSeverity.Error,
						"Entry is locked. Unlock it before editing.")
				});
			}
		}

		// The timetable comes from the candidate's TimetableId, not from the stored row.
		var timetable = await _timetables.GetByIdAsync(schoolId, candidate.TimetableId)
			?? throw new KeyNotFoundException("That timetable no longer exists.");

		// Forcing bypasses both lock checks. A timetable lock is reported with the same
		// LockedEntry kind as an entry lock.
		if (timetable.IsLocked && !force)
		{
			const bool notSaved = false;
			return new SaveEntryResult(notSaved, candidate.Id, new[]
			{
				new Conflict(
					ConflictKind.LockedEntry,
					ConflictSeverity.Error,
					"Timetable is locked. Unlock it before editing.")
			});
		}

		// Validation covers only the candidate here; joint siblings are added below.
		var conflicts = (await _conflictEngine.ValidateEntryAsync(schoolId, candidate, ct)).ToList();

		// A joint lesson's other rows are validated with the edit already applied to them,
		// so "no conflicts" means no conflicts once the cascade below has been written.
		var jointSiblings = candidate.Id > 0 && candidate.JointKey is { } key
		? (await _entries.GetByJointKeyAsync(schoolId, key, excludeId: candidate.Id)).ToList()
		: new List<TimetableEntry>();

		// ApplyJointFields changes the loaded sibling objects in memory, and those same objects
		// are the ones written in the update transaction. Siblings are looked up only for updates,
		// using the candidate's JointKey rather than the stored one.
		foreach (var sibling in jointSiblings)
		{
			ApplyJointFields(sibling, candidate);
			conflicts.AddRange(await _conflictEngine.ValidateEntryAsync(schoolId, sibling, ct));
		}

		// When forced, Error conflicts no longer stop the save, but they are still returned in the
		// result.
		if (conflicts.Any(c => c.Severity == ConflictSeverity.Error) && !force)
			return new SaveEntryResult(false, candidate.Id, conflicts);

		// The entry and its joint cascade are written all or nothing.
		if (candidate.Id > 0)
		{
			await using var tx = _data.BeginTransaction();
			await _entries.UpdateAsync(schoolId, candidate);
			foreach (var sibling in jointSiblings)
				await _entries.UpdateAsync(schoolId, sibling);
			await tx.CommitAsync(ct);
			// The reported count is the edited entry plus every sibling it was cascaded to.
			return new SaveEntryResult(true, candidate.Id, conflicts, jointSiblings.Count + 1);
		}

		int jointPlaced;
		IReadOnlyList<string> jointSkipped;

		await using (var tx = _data.BeginTransaction())
		{
			// MirrorJointLessonAsync must run after this insert, because it reads origin.Id to
			// form the joint key.
			await _entries.InsertAsync(schoolId, candidate);
			(jointPlaced, jointSkipped) = await MirrorJointLessonAsync(schoolId, candidate, ct);
			await tx.CommitAsync(ct);
		}

		// For a joint lesson, how many timetables received a copy and which were skipped,
		// so a caller can report both without recomputing them.
		return new SaveEntryResult(true, candidate.Id, conflicts, jointPlaced, jointSkipped);
	}

	/// <summary>
	/// A lesson for a combined-classes teaching group is copied onto the timetable of each
	/// underlying class (same timetable type, academic year and session), so it doesn't have
	/// to be entered on every class by hand. The origin and its copies share a
	/// <see cref="TimetableEntry.JointKey"/>, so editing or deleting the lesson can find its
	/// copies again. Locked target timetables are left out, and a target where the copy would
	/// have an Error conflict is skipped and named in the result.
	/// </summary>
	private async Task<(int placed, IReadOnlyList<string> skipped)> MirrorJointLessonAsync(
		long schoolId,
		TimetableEntry origin,
		CancellationToken ct)
	{
		// An entry that already belongs to a joint lesson isn't mirrored again.
		if (origin.JointKey is not null)
			return (1, Array.Empty<string>());

		// A missing group is treated the same as a group of separate classes: nothing is mirrored.
		var group = await _groups.GetByIdAsync(schoolId, origin.TeachingGroupId);
		if (group?.IsCombinedClasses != true)
			return (1, Array.Empty<string>());

		var originTimetable = await _timetables.GetByIdAsync(schoolId, origin.TimetableId);
		// Only a lesson on a class-linked timetable can have sibling class timetables.
		if (originTimetable?.ClassId is null)
			return (1, Array.Empty<string>());

		var classIds = (await _groups.GetUnderlyingClassIdsAsync(schoolId, origin.TeachingGroupId)).ToList();
		// A group that resolves to one class or none has nothing to mirror onto.
		if (classIds.Count <= 1)
			return (1, Array.Empty<string>());

		// The origin's own timetable and locked timetables are dropped here. Locked ones are not
		// listed among the skipped names; only timetables skipped for conflicts are.
		var targets = (await _timetables.GetByClassIdsAsync(
			schoolId, classIds, originTimetable.TimetableTypeId, originTimetable.AcademicYearId, originTimetable.SessionId))
			.Where(t => t.Id != origin.TimetableId && !t.IsLocked)
			.ToList();

		if (targets.Count == 0)
			return (1, Array.Empty<string>());

		// The origin's own Id becomes the joint key once there's a sibling to tie it to.
		origin.JointKey = origin.Id;
		// The origin is saved again with its key inside the caller's transaction, so an unmirrored
		// origin never ends up holding a key.
		await _entries.UpdateAsync(schoolId, origin);

		// The count starts at 1 for the origin. Example: a group of three classes gives two
		// targets; if one of them clashes, the method returns placed 2 and that target's name.
		var placed = 1;
		var skipped = new List<string>();

		foreach (var target in targets)
		{
			// A cancellation here throws inside SaveEntryAsync's transaction, before its commit is
			// reached.
			ct.ThrowIfCancellationRequested();

			// IsLocked is not set, so each copy starts with the entry's default lock state
			// whatever the origin's is.
			var sibling = new TimetableEntry
			{
				TimetableId = target.Id,
				DayOfWeek = origin.DayOfWeek,
				TimeSlotId = origin.TimeSlotId,
				TeachingGroupId = origin.TeachingGroupId,
				TeacherId = origin.TeacherId,
				RoomId = origin.RoomId,
				Notes = origin.Notes,
				EntryType = origin.EntryType,
				Origin = origin.Origin,
				Color = origin.Color,
				JointKey = origin.JointKey
			};

			// A clash on one underlying class's timetable skips that timetable rather than
			// failing the whole save, and is reported.
			var conflicts = await _conflictEngine.ValidateEntryAsync(schoolId, sibling, ct);
			// Each copy is validated against its own target timetable, after earlier copies in
			// this loop have been inserted.
			if (conflicts.Any(c => c.Severity == ConflictSeverity.Error))
			{
				skipped.Add(target.Name);
				continue;
			}

			await _entries.InsertAsync(schoolId, sibling);
			placed++;
		}

		return (placed, skipped);
	}

	public async Task<bool> SetEntryLockAsync(long schoolId, long entryId, bool isLocked)
	{
		var current = await _entries.GetByIdAsync(schoolId, entryId)
			?? throw new KeyNotFoundException("That timetable entry no longer exists.");

		// Only this entry's lock changes; other entries of the same joint lesson keep their own
		// lock state.
		current.IsLocked = isLocked;
		return await _entries.UpdateAsync(schoolId, current);
	}

	/// <summary>
	/// Deleting any entry of a joint lesson deletes all of its linked entries with it, in one
	/// transaction, rather than leaving copies of a lesson that no longer exists.
	/// </summary>
	public async Task<bool> DeleteEntryAsync(long schoolId, long entryId)
	{
		// A missing entry still falls through to the plain delete, and its result is returned.
		var entry = await _entries.GetByIdAsync(schoolId, entryId);
		// Not part of a joint lesson: a plain delete.
		if (entry?.JointKey is not { } key)
			return await _entries.DeleteAsync(schoolId, entryId);

		await using var tx = _data.BeginTransaction();

		var siblings = await _entries.GetByJointKeyAsync(schoolId, key, excludeId: entryId);
		// The siblings are deleted before the entry itself, all within one transaction.
		foreach (var sibling in siblings)
			await _entries.DeleteAsync(schoolId, sibling.Id);

		var deleted = await _entries.DeleteAsync(schoolId, entryId);
		await tx.CommitAsync();
		return deleted;
	}

	/// <summary>
	/// Copies the fields a joint lesson's other entries have to agree with — day, slot,
	/// teacher, room, notes, entry type, origin and colour — so a change to one lands on all.
	/// The timetable and teaching group of the sibling are left as they are.
	/// </summary>
	private static void ApplyJointFields(TimetableEntry sibling, TimetableEntry source)
	{
		// IsLocked and JointKey are not copied either, so each sibling keeps its own lock and its
		// link to the group.
		sibling.DayOfWeek = source.DayOfWeek;
		sibling.TimeSlotId = source.TimeSlotId;
		sibling.TeacherId = source.TeacherId;
		sibling.RoomId = source.RoomId;
		sibling.Notes = source.Notes;
		sibling.EntryType = source.EntryType;
		sibling.Origin = source.Origin;
		sibling.Color = source.Color;
	}
}
