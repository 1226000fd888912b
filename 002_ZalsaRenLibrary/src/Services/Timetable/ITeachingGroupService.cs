/*
 * One service covers a teaching group's lifecycle, its member classes, its teachers, and bulk sync
 * from subject data. A group is created first; classes and teachers then attach to it by group id
 * and are removed by their own link ids. The year-wide methods build or refresh groups from what
 * the school already records.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories;
namespace ZalsaRen.Library.Services.Timetable;

/// <summary>
/// The module's most important user concept — the one correct replacement for
/// "return the first subject teaching of ClassSubjectID". Grouping is over
/// <see cref="ISubjectTeachingRepository"/>'s <c>TeachingGroupId</c>, populated by whichever data
/// path tags a subject as a teaching group.
///
/// <para>No synchronization here — a group and its member links spanning children
/// would need to travel together, and <see cref="TeachingGroup.Description"/> is free
/// text. Read warnings go to <see cref="IDiagnosticLogger"/> directly rather than
/// requiring a logging service.</para>
/// </summary>
public interface ITeachingGroupService
{
    /// <summary>
    /// The optional year and session narrow the list; left null, they apply no filter.
    /// </summary>
    Task<IEnumerable<TeachingGroup>> GetAllAsync(long schoolId, long? academicYearId = null, long? sessionId = null);
    Task<TeachingGroup?> GetByIdAsync(long schoolId, long id);

    /// <summary>
    /// Creates a group. If <paramref name="memberClassIds"/> is supplied, also inserts one
    /// <see cref="TeachingGroupMember"/> per class atomically.
    /// </summary>
    Task<long> CreateAsync(long schoolId, TeachingGroup group, IEnumerable<long>? memberClassIds = null);

    Task<bool> UpdateAsync(long schoolId, TeachingGroup group);
    Task<bool> DeleteAsync(long schoolId, long groupId);

    Task<IEnumerable<TeachingGroupMember>> GetMembersAsync(long schoolId, long groupId);
    Task<IEnumerable<TeachingGroupMember>> GetAllMembersAsync(long schoolId);
    Task<long> AddClassAsync(long schoolId, long groupId, long classId, int studentCount = 0);
    /// <summary>
    /// Takes the member link's id, not the class id, so a caller needs the id that AddClassAsync
    /// returned.
    /// </summary>
    Task<bool> RemoveMemberAsync(long schoolId, long memberId);

    Task<IReadOnlyList<TeachingGroupTeacher>> GetTeachersAsync(long schoolId, long groupId);
    Task<IReadOnlyList<TeachingGroupTeacher>> GetAllTeachersAsync(long schoolId);
    Task<long> AddTeacherAsync(long schoolId, long groupId, long teacherId, bool isAutoAssigned = false,
        bool isMainTeacher = false);
    /// <summary>
    /// Likewise takes the link id returned by AddTeacherAsync, not the teacher's own id.
    /// </summary>
    Task<bool> RemoveTeacherAsync(long schoolId, long teacherGroupTeacherId);

    /// <summary>
    /// subjectIdOverride lets a caller look up qualified teachers for a subject other than the
    /// group's own.
    /// </summary>
    Task<TeacherSyncResult> GetQualifiedTeachersAsync(long schoolId, long academicYearId, long groupId,
        long? subjectIdOverride = null);
    Task<TeacherSyncResult> SyncTeachersFromSubjectAsync(long schoolId, long academicYearId, long groupId);
    Task<(int Synced, int Added, int Removed, int Warnings)> SyncTeachersForYearAsync(long schoolId, long academicYearId);

    Task<IReadOnlyList<long>> ResolveClassesAsync(long schoolId, long groupId);
    /// <summary>
    /// Makes sure each of the given classes has a group of its own for the year and the optional
    /// session.
    /// </summary>
    Task EnsureSingleClassGroupsAsync(long schoolId, long academicYearId, long? sessionId, IEnumerable<long> classIds);
    Task<int> GenerateFromSubjectRegistrationAsync(long schoolId, long academicYearId);
}
