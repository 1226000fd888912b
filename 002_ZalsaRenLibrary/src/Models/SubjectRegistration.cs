/*
 * A subject registered for a class, with its category, coefficient and total mark there.
 */
namespace ZalsaRen.Library.Models;

public class SubjectRegistration
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long ClassId { get; set; }

    public long SubjectId { get; set; }

    public long? CategoryId { get; set; }

    public int Coefficient { get; set; }

    public int? TotalMark { get; set; }

    public bool IsActive { get; set; } = true;
}
