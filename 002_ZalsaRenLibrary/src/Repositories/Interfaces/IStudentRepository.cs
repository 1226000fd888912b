/*
 * Student records and their yearly class registrations for one school. Every call takes the school
 * id. Class membership, counts and search also depend on an academic year, because a student is
 * placed in a class through a registration for that year. Re-enrolment runs in order: list last
 * year's classes that still have unregistered students, pick one class id, list its students, then
 * register them for the current year.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    public interface IStudentRepository
    {
        Task<IEnumerable<Student>> GetStudentsAsync(long schoolId);
        Task<Student?>             GetStudentByIdAsync(long schoolId, long studentId);
        Task<Student?>             GetStudentByCodeAsync(long schoolId, string studentCode);
        Task<IEnumerable<Student>> GetStudentsByClassAsync(long schoolId, long classId, long academicYearId);
        Task<IEnumerable<StudentWithClassDto>> GetRegisteredStudentsWithClassAsync(long schoolId, long academicYearId);

        /// <summary>
        /// Slim name/class/photo index for the dashboard's student search,
        /// covering every enrolled student of this academic year so the
        /// client can filter as the user types.
        /// </summary>
        Task<IEnumerable<StudentNameMatchDto>> GetStudentNameSearchIndexAsync(long schoolId, long currentAcademicYearId);
        Task<StudentWithClassDto?> GetStudentWithClassByIdAsync(long schoolId, long studentId, long academicYearId);
        Task<StudentSummaryStatsDto> GetStudentSummaryStatsAsync(long schoolId, long academicYearId);
        Task<IEnumerable<ClassStudentCountDto>>  GetStudentCountsPerClassAsync(long schoolId, long academicYearId);
        Task<IEnumerable<ClassGenderCountDto>>   GetStudentGenderCountsPerClassAsync(long schoolId, long academicYearId);
        Task InsertStudentAsync(long schoolId, Student student);
        /// <summary>
        /// Creates the student and its registration for the given year and class in one call,
        /// unlike InsertStudentAsync, which takes no year or class.
        /// </summary>
        Task InsertStudentWithRegistrationAsync(long schoolId, long academicYearId, long classId, Student student);
        Task<bool> UpdateStudentAsync(long schoolId, Student student);
        Task DeleteStudentCompletelyAsync(long schoolId, long studentId);

        // Bulk & registration-specific
        Task<int> BatchInsertStudentsWithRegistrationAsync(long schoolId, long academicYearId, long classId, IEnumerable<Student> students);
        Task InsertStudentRegistrationAsync(long schoolId, long academicYearId, long classId, long studentId);
        /// <summary>
        /// The previous class id ties the new registration to the class the student came from, as
        /// used when re-enrolling an old student.
        /// </summary>
        Task InsertStudentRegistrationWithPreviousClassAsync(long schoolId, long academicYearId, long classId, long studentId, long previousClassId);
        /// <summary>
        /// Moves an existing registration to another class by registration id; the student and year
        /// are not passed.
        /// </summary>
        Task<bool> UpdateStudentRegistrationAsync(long schoolId, long registrationId, long classId);

        // Re-enrolment helpers
        Task<IEnumerable<Class>> GetLastYearClassesWithUnregisteredAsync(long schoolId, long currentAcademicYearId);
        /// <summary>
        /// Takes the current year id, not last year's, and the class id comes from
        /// GetLastYearClassesWithUnregisteredAsync.
        /// </summary>
        Task<IEnumerable<OldStudentDto>> GetLastYearUnregisteredStudentsAsync(long schoolId, long currentAcademicYearId, long lastYearClassId);
        Task<IEnumerable<StudentWithClassDto>> GetRegisteredOldStudentsByClassAsync(long schoolId, long currentAcademicYearId, long classId);

        // Utility
        Task<bool> StudentExistsAsync(long schoolId, long studentId);
        /// <summary>
        /// The optional excluded id lets an edit check its code without matching the student being
        /// edited.
        /// </summary>
        Task<bool> StudentCodeExistsAsync(long schoolId, string studentCode, long? excludeStudentId = null);

        /// <summary>
        /// Number of students registered in the given academic year.
        /// </summary>
        Task<int> GetTotalRegisteredStudentCountAsync(long schoolId, long academicYearId);
    }
}
