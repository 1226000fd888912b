/*
 * One row of the schoolregistration table: a school's licence for one academic year.
 */
namespace ZalsaRen.Library.Models;

public class SchoolRegistration
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long AcademicYearId { get; set; }
    public bool IsRegistered { get; set; }
    public bool IsActive { get; set; }
    public string? LicenceCode { get; set; }
}
