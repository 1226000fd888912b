/*
 * Teaching groups bring classes together through member rows and teacher rows. Groups, members and
 * teachers each have add and remove calls keyed by their own row id, plus school-wide bulk reads.
 * GetUnderlyingClassIdsAsync turns a group into its classes, the input that timetable conflict
 * checks by underlying class take.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ITeachingGroupRepository
{
    /// <summary>
    /// The year and session filters are optional and default to null.
    /// </summary>
    Task<IEnumerable<TeachingGroup>> GetAllAsync(long schoolId, long? academicYearId = null, long? sessionId = null);
    Task<TeachingGroup?> GetByIdAsync(long schoolId, long id);
    Task<long> InsertAsync(long schoolId, TeachingGroup entity);
    Task<bool> UpdateAsync(long schoolId, TeachingGroup entity);
    Task<bool> DeleteAsync(long schoolId, long id);

    Task<IEnumerable<TeachingGroupMember>> GetMembersAsync(long schoolId, long teachingGroupId);
    Task<IEnumerable<TeachingGroupMember>> GetAllMembersAsync(long schoolId);
    Task<long> AddMemberAsync(long schoolId, TeachingGroupMember member);
    /// <summary>
    /// Takes the member row id, not a class id.
    /// </summary>
    Task<bool> RemoveMemberAsync(long schoolId, long memberId);

    /// <summary>Teacher assignments for a teaching group. Not-deleted rows by
    /// default; pass <paramref name="includeDeleted"/> to include removed ones.</summary>
    Task<IReadOnlyList<TeachingGroupTeacher>> GetTeachersAsync(
        long schoolId, long teachingGroupId, bool includeDeleted = false);
    /// <summary>Every teacher assignment for the school.</summary>
    Task<IReadOnlyList<TeachingGroupTeacher>> GetAllTeachersAsync(long schoolId);
    Task<long> AddTeacherAsync(long schoolId, TeachingGroupTeacher teacher);
    /// <summary>Re-point an existing teacher assignment at a different teacher.</summary>
    Task<bool> UpdateTeacherAsync(long schoolId, TeachingGroupTeacher teacher);
    /// <summary>
    /// Takes the teaching-group-teacher row id; PruneAutoTeacherAsync is the variant that spares
    /// manual assignments.
    /// </summary>
    Task<bool> RemoveTeacherAsync(long schoolId, long teacherGroupTeacherId);

    /// <summary>Soft-delete a teacher link only when it is auto-derived, never
    /// removing a manually assigned teacher.</summary>
    Task<bool> PruneAutoTeacherAsync(long schoolId, long teacherGroupTeacherId);

    /// <summary>Resolve the class ids of a teaching group's members.</summary>
    Task<IEnumerable<long>> GetUnderlyingClassIdsAsync(long schoolId, long teachingGroupId);
    /// <summary>
    /// The name check is scoped to one academic year.
    /// </summary>
    Task<bool> NameExistsAsync(long schoolId, long academicYearId, string name);
}
