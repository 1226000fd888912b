/*
 * Links an employee to a subject registration of a class as one of its teachers for a year.
 */
namespace ZalsaRen.Library.Models;

public class SubjectTeacher
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long AcademicYearId { get; set; }

    public long ClassId { get; set; }

    public long SubjectRegistrationId { get; set; }

    public long EmployeeId { get; set; }

    public bool IsMainTeacher { get; set; }
}
