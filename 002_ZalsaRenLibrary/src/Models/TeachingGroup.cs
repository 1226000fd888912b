/*
 * A teaching group: the set of classes taught one subject together in a year (and optionally a
 * session), with its type (a TeachingGroupType name), weekly load and block pattern.
 */
namespace ZalsaRen.Library.Models;

public class TeachingGroup
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long AcademicYearId { get; set; }

    public long? SessionId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string GroupType { get; set; } = nameof(TeachingGroupType.SingleClass);

    public int? WeeklyLoad { get; set; }

    public string? BlockPattern { get; set; }

    public long? SubjectId { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }

    /// <summary>True for a group of two or more different classes taught together.</summary>
    public bool IsCombinedClasses => GroupType == nameof(TeachingGroupType.CombinedClasses);

    /// <summary>
    /// Read from the joined subject; not stored on the group, so it has no public setter and a sync
    /// payload leaves it out.
    /// </summary>
    public string? SubjectTitle { get; private set; }
}
