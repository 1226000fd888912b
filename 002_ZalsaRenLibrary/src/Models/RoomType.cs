namespace ZalsaRen.Library.Models;

/// <summary>
/// The kind of teaching space. Stored as text so queries can group and
/// filter on it directly; the usage report classifies by this, not by
/// the display name, so historical Room names stay immutable.
/// </summary>
public enum RoomType
{
    /// <summary>An ordinary classroom — the default for new Rooms.</summary>
    Classroom,

    /// <summary>A science laboratory.</summary>
    Lab,

    /// <summary>A multipurpose hall — assembly, events, and the like.</summary>
    Hall,

    /// <summary>A computer / ICT room.</summary>
    ICT,

    /// <summary>A room earmarked for exam invigilation (ExamRegistration).</summary>
    ExamHall,

    /// <summary>Anything that doesn't fit the other buckets.</summary>
    Other
}
