/*
 * One class that belongs to a teaching group, with how many of its students attend.
 */
namespace ZalsaRen.Library.Models;

public class TeachingGroupMember
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long TeachingGroupId { get; set; }

    public long ClassId { get; set; }

    public int? StudentCount { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }
}
