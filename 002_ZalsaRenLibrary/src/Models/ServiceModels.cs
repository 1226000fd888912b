/*
 * Plain data holders for billable services: the school's catalogue, a service's price for one
 * class in one year, and a student's enrolment in such a registration.
 */
namespace ZalsaRen.Library.Models;

public class Service
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AccountId { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}

public class ServiceRegistration
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AcademicYearId { get; set; }
    public long ClassId { get; set; }
    public long ServiceId { get; set; }
    public long ServiceAmount { get; set; }
    public bool IsCompulsory { get; set; }
}

public class ServiceEnrollment
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AcademicYearId { get; set; }
    public long ClassId { get; set; }
    public long StudentId { get; set; }
    public long ServiceRegistrationId { get; set; }
}
