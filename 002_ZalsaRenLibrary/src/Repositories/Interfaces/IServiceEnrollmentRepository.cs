/*
 * Declares storage for students' service enrollments. It has a display read joined to service
 * registrations, a read of registration ids as a set, and a membership check. Batch insert and
 * batch hard delete both return row counts.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for student service enrollments (student_services).
    /// Implementation: ServiceEnrollmentRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IServiceEnrollmentRepository
    {
        /// <summary>Active enrollments for a student, joined to the service registration
        /// (code, name, fee, tax) for display.</summary>
        Task<List<ServiceEnrollmentDetailDto>> GetEnrolledDetailAsync(long schoolId, long academicYearId, long classId, long studentId);
        /// <summary>
        /// Returns the registration ids as a HashSet, so callers can test one registration without
        /// scanning a list.
        /// </summary>
        Task<HashSet<long>> GetEnrolledRegistrationIdsAsync(long schoolId, long academicYearId, long classId, long studentId);
        /// <summary>
        /// Takes neither academic year nor class, unlike the two reads above.
        /// </summary>
        Task<bool> IsEnrolledAsync(long schoolId, long studentId, long serviceRegistrationId);

        /// <summary>
        /// Insert enrollments. Returns inserted count.
        /// </summary>
        Task<int> BatchInsertAsync(long schoolId, List<ServiceEnrollment> rows);

        /// <summary>Hard-delete enrollment rows by id.</summary>
        Task<int> BatchDeleteAsync(long schoolId, List<long> enrollmentIds);
    }
}
