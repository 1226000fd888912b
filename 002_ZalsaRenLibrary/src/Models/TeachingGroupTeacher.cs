/*
 * One teacher (employee) of a teaching group, in SortOrder, flagged main teacher and whether the
 * auto-sync assigned them.
 */
namespace ZalsaRen.Library.Models;

public class TeachingGroupTeacher
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long TeachingGroupId { get; set; }

    public long TeacherId { get; set; }

    public int SortOrder { get; set; }

    public bool IsAutoAssigned { get; set; }

    public bool IsMainTeacher { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }

    /// <summary>
    /// Read from the joined user; not stored, so it has no public setter and a sync payload leaves
    /// it out.
    /// </summary>
    public string? TeacherName { get; private set; }

    public string? TeacherFirstName { get; private set; }
}
