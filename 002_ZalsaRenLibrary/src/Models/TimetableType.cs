/*
 * A kind of timetable (Regular, Examination, ...); system types cannot be deleted.
 */
namespace ZalsaRen.Library.Models;

public class TimetableType
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public bool IsSystem { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }
}
