/*
 * Links employees to subject registrations as teachers and serves the lookups built on those
 * links: per registration, per employee, per school, per group of classes, and the marking scope.
 * Every call is scoped by school id.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    public interface ISubjectTeacherRepository
    {
        /// <summary>
        /// Keyed by subject registration, not subject, so the same subject registered for two
        /// classes has separate teacher lists.
        /// </summary>
        Task<List<SubjectTeacherDetailDto>> GetByRegistrationIdAsync(long schoolId, long subjectRegistrationId);
        /// <summary>
        /// Lists the school's employees with user data, with no year or subject filter.
        /// </summary>
        Task<List<EmployeeWithUserDto>> GetEmployeesAsync(long schoolId);

        /// <summary>
        /// Subject registrations with their teacher assignment, as seen by the
        /// given employee.
        /// </summary>
        Task<IEnumerable<SubjectRegistrationForTeacherDto>> GetRegistrationsWithAssignmentAsync(long schoolId, long employeeId);

        /// <summary>
        /// Every subject-teacher assignment for a school in one query, with the
        /// subject and assigned employee resolved, so bulk consumers can join
        /// them in memory instead of querying per staff member.
        /// </summary>
        Task<IReadOnlyList<SubjectTeacherAssignmentDto>> GetAllForSchoolAsync(long schoolId);

        /// <summary>
        /// One row per subject on the school roster with its teaching staff —
        /// the subject-teacher overview report.
        /// </summary>
        Task<IReadOnlyList<TeacherSubjectOverviewDto>> GetSchoolOverviewAsync(long schoolId, long academicYearId);

        /// <summary>
        /// Every teacher qualified to teach a whole group of classes at once,
        /// in one round-trip no matter how many classes are in the group.
        /// </summary>
        Task<IReadOnlyList<QualifiedTeacherDto>> GetQualifiedForClassesAsync(
            long schoolId, long academicYearId, long subjectId, IReadOnlyCollection<long> classIds);

        Task<long> InsertAsync(long schoolId, SubjectTeacher teacher);

        /// <summary>
        /// Soft-delete the link row.
        /// </summary>
        Task<bool> DeleteAsync(long schoolId, long id);

        /// <summary>
        /// Lets a caller see whether an employee is already linked to a registration before
        /// InsertAsync adds another link.
        /// </summary>
        Task<bool> ExistsAsync(long schoolId, long subjectRegistrationId, long employeeId);

        /// <summary>
        /// Marking scope: one row per (class x subject) this employee is the
        /// registered teacher for, in the given academic year (see
        /// <see cref="TeachingAssignmentDto"/>). The gradebook's marksheet and
        /// class pickers list exactly this set.
        /// </summary>
        Task<IReadOnlyList<TeachingAssignmentDto>> GetAssignmentsForEmployeeAsync(long schoolId, long academicYearId, long employeeId);
    }
}
