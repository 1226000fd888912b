/*
 * Manages teaching groups and keeps each group's teacher list in step with the teachers qualified
 * to teach its subject to its classes. Simple create, read, update and delete calls go straight to
 * the teaching-group repository, with basic argument checks. ReconcileAsync does the teacher
 * matching for both paths: the preview stops after computing candidates, and the Sync methods go
 * on to add, restore, update or prune teacher rows. Two bulk helpers build groups: one per active
 * class and registered subject, synced straight away, and one plain single-class group per
 * requested class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Timetable;

public sealed class TeachingGroupService : ITeachingGroupService
{
    /// <summary>
    /// Source of groups, members, teacher rows and the class IDs that lie under a group.
    /// </summary>
    private readonly ITeachingGroupRepository _repo;
    private readonly IClassRepository _classes;
    private readonly ISubjectRegistrationRepository _subjectReg;
    /// <summary>
    /// Supplies the qualified teachers per class for a subject and academic year, which drives
    /// reconciliation.
    /// </summary>
    private readonly ISubjectTeacherRepository _subjectTeachers;

    public TeachingGroupService(
        ITeachingGroupRepository repo,
        IClassRepository classes,
        ISubjectRegistrationRepository subjectReg,
        ISubjectTeacherRepository subjectTeachers)
    {
        // Every dependency is required, so a null fails at construction rather than at first use.
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _subjectReg = subjectReg ?? throw new ArgumentNullException(nameof(subjectReg));
        _subjectTeachers = subjectTeachers ?? throw new ArgumentNullException(nameof(subjectTeachers));
    }

    public Task<IEnumerable<TeachingGroup>> GetAllAsync(long schoolId, long? academicYearId = null, long? sessionId = null)
        => _repo.GetAllAsync(schoolId, academicYearId, sessionId);

    public Task<TeachingGroup> GetByIdAsync(long schoolId, long id) => _repo.GetByIdAsync(schoolId, id);

    /// <summary>
    /// Code and Name must be non-blank before anything is written; the group is inserted first so
    /// its new ID can be stamped on each member row.
    /// </summary>
    public async Task<long> CreateAsync(long schoolId, TeachingGroup group,
        IEnumerable<long>? memberClassIds = null)
    {
        if (group == null) throw new ArgumentNullException(nameof(group));
        if (string.IsNullOrWhiteSpace(group.Code))
            throw new ArgumentException("Code is required.", nameof(group));
        if (string.IsNullOrWhiteSpace(group.Name))
            throw new ArgumentException("Name is required.", nameof(group));

        var id = await _repo.InsertAsync(schoolId, group);

        if (memberClassIds != null)
        {
            // Duplicates and non-positive IDs are dropped, so [3, 3, 0, 5] adds members for
            // classes 3 and 5 only.
            foreach (var classId in memberClassIds.Distinct().Where(c => c > 0))
                await _repo.AddMemberAsync(schoolId, new TeachingGroupMember
                {
                    TeachingGroupId = id,
                    ClassId = classId,
                });
        }

        return id;
    }

    public Task<bool> UpdateAsync(long schoolId, TeachingGroup group)
    {
        return _repo.UpdateAsync(schoolId, group);
    }

    public Task<bool> DeleteAsync(long schoolId, long groupId) => _repo.DeleteAsync(schoolId, groupId);

    public Task<IEnumerable<TeachingGroupMember>> GetMembersAsync(long schoolId, long groupId)
        => _repo.GetMembersAsync(schoolId, groupId);

    /// <summary>
    /// Fetches every member row in the school so the caller can index it in memory.
    /// </summary>
    public Task<IEnumerable<TeachingGroupMember>> GetAllMembersAsync(long schoolId)
        => _repo.GetAllMembersAsync(schoolId);

    /// <summary>
    /// The group and class IDs must be positive; the student count defaults to 0 when the caller
    /// has none.
    /// </summary>
    public Task<long> AddClassAsync(long schoolId, long groupId, long classId, int studentCount = 0)
    {
        if (groupId <= 0) throw new ArgumentException("Invalid group.", nameof(groupId));
        if (classId <= 0) throw new ArgumentException("Invalid class.", nameof(classId));
        return _repo.AddMemberAsync(schoolId, new TeachingGroupMember
        {
            TeachingGroupId = groupId,
            ClassId = classId,
            StudentCount = studentCount,
        });
    }

    public Task<bool> RemoveMemberAsync(long schoolId, long memberId) => _repo.RemoveMemberAsync(schoolId, memberId);

    /// <summary>
    /// Detached (soft-deleted) teacher rows are left out here, while ReconcileAsync asks for them
    /// so it can tell suppressed rows from restorable ones.
    /// </summary>
    public Task<IReadOnlyList<TeachingGroupTeacher>> GetTeachersAsync(long schoolId, long groupId)
        => _repo.GetTeachersAsync(schoolId, groupId, includeDeleted: false);

    public Task<IReadOnlyList<TeachingGroupTeacher>> GetAllTeachersAsync(long schoolId)
        => _repo.GetAllTeachersAsync(schoolId);

    /// <summary>
    /// Main teachers get SortOrder 0 and the rest 10; ReconcileAsync uses the same mapping when it
    /// flips the main flag.
    /// </summary>
    public Task<long> AddTeacherAsync(long schoolId, long groupId, long teacherId,
        bool isAutoAssigned = false, bool isMainTeacher = false)
    {
        if (groupId <= 0) throw new ArgumentException("Invalid group.", nameof(groupId));
        if (teacherId <= 0) throw new ArgumentException("Invalid teacher.", nameof(teacherId));

        return _repo.AddTeacherAsync(schoolId, new TeachingGroupTeacher
        {
            TeachingGroupId = groupId,
            TeacherId = teacherId,
            SortOrder = isMainTeacher ? 0 : 10,
            IsAutoAssigned = isAutoAssigned,
            IsMainTeacher = isMainTeacher,
        });
    }

    public Task<bool> RemoveTeacherAsync(long schoolId, long teacherGroupTeacherId)
        => _repo.RemoveTeacherAsync(schoolId, teacherGroupTeacherId);

    // ------------------------------------------------------------------
    // qualified-teacher sync – shared by the read and write paths so
    // the query runs in exactly one place: GetQualifiedTeachersAsync is the
    // preview path (read only, nothing written), the Sync paths apply it.
    // ------------------------------------------------------------------

    public Task<TeacherSyncResult> GetQualifiedTeachersAsync(long schoolId, long academicYearId,
        long groupId, long? subjectIdOverride = null)
        => ReconcileAsync(schoolId, academicYearId, groupId, applyChanges: false, subjectIdOverride);

    public Task<TeacherSyncResult> SyncTeachersFromSubjectAsync(long schoolId, long academicYearId,
        long groupId)
        => ReconcileAsync(schoolId, academicYearId, groupId, applyChanges: true);

    /// <summary>
    /// Only active groups in the year are reconciled. A group skipped for NoSubject is not counted
    /// as synced, while one skipped for NoClasses still is, with zero adds and removes.
    /// </summary>
    public async Task<(int Synced, int Added, int Removed, int Warnings)> SyncTeachersForYearAsync(
        long schoolId, long academicYearId)
    {
        var groups = (await _repo.GetAllAsync(schoolId, academicYearId))
            .Where(g => g.IsActive)
            .ToList();

        int synced = 0, added = 0, removed = 0, warnings = 0;
        foreach (var g in groups)
        {
            var result = await ReconcileAsync(schoolId, academicYearId, g.Id, applyChanges: true);
            if (result.SkipReason == TeacherSyncSkipReason.NoSubject) continue;  // blocked, not synced
            synced++;
            added += result.Added;
            removed += result.Removed;
            // A group counts once as a warning however many attention flags its result raises.
            if (result.NeedsAttention) warnings++;
        }

        return (synced, added, removed, warnings);
    }

    /// <summary>
    /// One reconciliation over a group, shared by preview and apply so the
    /// qualification query exists in exactly one place.
    ///
    /// Contract:
    /// - preview (applyChanges = false) writes NOTHING – no AddTeacher, no
    ///   UpdateTeacher, no prune; the subjectId
    ///   override is how a caller evaluates a requested subject change
    ///   without committing it. The Sync methods are the only callers
    ///   that pass applyChanges = true.
    /// - a resurrection suppressed by a prior manual removal surfaces as
    ///   HadSuppressed – never an error and never a silent no-op.
    /// </summary>
    private async Task<TeacherSyncResult> ReconcileAsync(long schoolId, long academicYearId,
        long groupId, bool applyChanges, long? subjectIdOverride = null)
    {
        var result = new TeacherSyncResult();
        var group = await _repo.GetByIdAsync(schoolId, groupId);
        // the override lets the preview path evaluate a prospective subject
        // change without touching the stored row
        var subjectId = applyChanges ? group?.SubjectId : (subjectIdOverride ?? group?.SubjectId);
        // The pattern catches null, zero and negative IDs alike.
        if (subjectId is not (> 0))
        {
            result.SkipReason = TeacherSyncSkipReason.NoSubject;
            return result;
        }

        var classIds = (await _repo.GetUnderlyingClassIdsAsync(schoolId, groupId)).ToList();
        if (classIds.Count == 0)
        {
            result.SkipReason = TeacherSyncSkipReason.NoClasses;
            return result;
        }

        var qualified = await _subjectTeachers.GetQualifiedForClassesAsync(
            schoolId, academicYearId, subjectId.Value, classIds);
        result.Candidates = qualified;
        // Every underlying class gets an entry, even one with no qualified teacher, so an empty
        // list is visible per class.
        result.TeachersByClass = classIds.ToDictionary(
            id => id,
            id => (IReadOnlyList<long>)qualified
                .Where(q => q.ClassId == id)
                .Select(q => q.EmployeeId)
                .Distinct()
                .ToList());

        var expected = qualified.Select(q => q.EmployeeId).Distinct().ToList();
        // A teacher who is main in any one class is treated as main for the whole group.
        var mainIds = qualified.Where(q => q.IsMainTeacher).Select(q => q.EmployeeId).ToHashSet();
        result.HasNoQualifiedTeacher = expected.Count == 0;
        // Divergence means the classes disagree on who may teach: class A {1, 2} and class B {1}
        // give two distinct sets, so true. A single class is never divergent.
        result.HasDivergence = classIds.Count > 1
            && result.TeachersByClass.Values.Select(v => v.ToHashSet(EqualityComparer<long>.Default))
                .Distinct(HashSet<long>.CreateSetComparer()).Count() > 1;

        // The preview ends here, having read but written nothing.
        if (!applyChanges) return result;

        // now reconcile the unioned target set against existing rows.
        var existing = await _repo.GetTeachersAsync(schoolId, groupId, includeDeleted: true);
        // Detached rows are included so earlier removals are respected; if a teacher has several
        // rows, the first one returned stands for them.
        var byTeacher = existing.GroupBy(t => t.TeacherId)
            .ToDictionary(g => g.Key, g => g.First());

        // upsert every expected target (unioned across all classes)
        foreach (var empId in expected)
        {
            bool isMain = mainIds.Contains(empId);
            // A teacher with no row at all is added as an auto-assigned row.
            if (!byTeacher.TryGetValue(empId, out var row))
            {
                await AddTeacherAsync(schoolId, groupId, empId, isAutoAssigned: true, isMainTeacher: isMain);
                result.Added++;
                continue;
            }

            // A manually added row that was removed blocks re-adding that teacher; the result
            // flags it instead of changing anything.
            if (row.DeletedAt.HasValue && !row.IsAutoAssigned)
            {
                // suppressed by a prior manual removal – do not resurrect.
                result.HadSuppressed = true;
                continue;
            }

            // A removed auto row is added back through AddTeacherAsync, again as auto-assigned,
            // and counts as added.
            if (row.DeletedAt.HasValue) // detached auto row -> restore
            {
                await AddTeacherAsync(schoolId, groupId, empId, isAutoAssigned: true, isMainTeacher: isMain);
                result.Added++;
                continue;
            }

            // Only auto rows have their main flag brought into line; manual rows keep whatever
            // flag they were given.
            if (row.IsAutoAssigned && row.IsMainTeacher != isMain)
            {
                row.IsMainTeacher = isMain;
                row.SortOrder = isMain ? 0 : 10;
                await _repo.UpdateTeacherAsync(schoolId, row);
                result.Updated++;
            }
        }

        // prune ONLY auto rows whose teacher left the union (manual untouched)
        foreach (var row in existing)
        {
            // Already-detached rows and manual rows are never pruned, so only live auto rows whose
            // teacher dropped out of the union are removed.
            if (row.DeletedAt.HasValue || row.IsAutoAssigned == false) continue;
            if (!expected.Contains(row.TeacherId))
            {
                await _repo.PruneAutoTeacherAsync(schoolId, row.Id);
                result.Removed++;
            }
        }

        return result;
    }

    public async Task<IReadOnlyList<long>> ResolveClassesAsync(long schoolId, long groupId)
        => (await _repo.GetUnderlyingClassIdsAsync(schoolId, groupId)).ToList();

    /// <summary>
    /// For every active class and each active subject registration, builds a group named
    /// ClassCode-SubjectCode, adds the class as its only member and syncs its teachers. Returns how
    /// many groups were created.
    /// </summary>
    public async Task<int> GenerateFromSubjectRegistrationAsync(long schoolId, long academicYearId)
    {
        var classes = (await _classes.GetClassesAsync(schoolId)).Where(c => c.IsActive).ToList();
        int created = 0;

        foreach (var cls in classes)
        {
            var regs = await _subjectReg.GetByClassDetailAsync(schoolId, cls.Id);
            foreach (var reg in regs.Where(r => r.IsActive))
            {
                var name = $"{cls.ClassCode}-{reg.SubjectCode}";
                // A name already used in the year is skipped, so a second run creates only the
                // missing groups.
                if (await _repo.NameExistsAsync(schoolId, academicYearId, name)) continue;

                var g = new TeachingGroup
                {
                    AcademicYearId = academicYearId,
                    Name = name,
                    Code = name,
                    GroupType = "SingleClass",       // per-class subject
                    SubjectId = reg.SubjectId,
                    WeeklyLoad = 2,
                    IsActive = true,
                };
                var groupId = await _repo.InsertAsync(schoolId, g);
                await _repo.AddMemberAsync(schoolId, new TeachingGroupMember { TeachingGroupId = groupId, ClassId = cls.Id });
                // The sync result is not inspected; the group counts as created even if no teacher
                // qualified.
                await SyncTeachersFromSubjectAsync(schoolId, academicYearId, groupId);
                created++;
            }
        }
        return created;
    }

    /// <summary>
    /// Makes sure each listed class has a single-class group coded "CLS-" plus its class code, in
    /// the given year and session. Class IDs not found in the school are skipped.
    /// </summary>
    public async Task EnsureSingleClassGroupsAsync(long schoolId, long academicYearId,
        long? sessionId, IEnumerable<long> classIds)
    {
        // The existing groups are read once, filtered by year and session, and the code match
        // ignores case, so "cls-7a" already covers class 7A.
        var existing = (await _repo.GetAllAsync(schoolId, academicYearId, sessionId)).ToList();
        var classes = (await _classes.GetClassesAsync(schoolId)).ToDictionary(c => c.Id);

        foreach (var classId in classIds.Distinct())
        {
            if (!classes.TryGetValue(classId, out var cls)) continue;
            var code = "CLS-" + cls.ClassCode;
            if (existing.Any(g => string.Equals(g.Code, code, StringComparison.OrdinalIgnoreCase))) continue;

            // Created through CreateAsync, so Code and Name are checked and the class is added as
            // the group's one member; no teacher sync runs here.
            await CreateAsync(schoolId, new TeachingGroup
            {
                AcademicYearId = academicYearId,
                SessionId = sessionId,
                Name = cls.ClassName,
                Code = code,
                GroupType = "SingleClass",
                IsActive = true,
            }, [classId]);
        }
    }
}
