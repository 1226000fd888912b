/*
 * One timetable of a year (and optionally a session) of a given type, for one class or (ClassId
 * null) school-wide, with its publish and lock flags.
 */
using System.Text.Json.Serialization;

namespace ZalsaRen.Library.Models;

public class Timetable
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long AcademicYearId { get; set; }

    public long? SessionId { get; set; }

    public long TimetableTypeId { get; set; }

    public long? ClassId { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsPublished { get; set; }

    public bool IsLocked { get; set; }

    public bool GeneratedByAI { get; set; }

    public long? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }

    /// <summary>
    /// The class as a list shows it; filled by the screen, not stored, so a sync payload leaves it
    /// out.
    /// </summary>
    [JsonIgnore]
    public string ClassDisplay { get; set; } = string.Empty;
}
