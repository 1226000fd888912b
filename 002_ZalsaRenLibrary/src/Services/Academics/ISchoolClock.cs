/*
 * Supplies the school's local wall time from UTC plus a fixed offset, with Today taken as the date
 * of Now. The offset never changes after construction, so daylight-saving shifts are not followed.
 * The UTC source can be injected.
 */
namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// The SCHOOL's clock - <see cref="SchoolClock"/> - for every decision that turns on WHEN something
/// happens rather than on ORDER, where the machine's own zone and the school's may differ.
/// </summary>
public interface ISchoolClock
{
    /// <summary>The school's local wall time right now, <see cref="DateTimeKind.Unspecified"/>.</summary>
    DateTime Now { get; }

    /// <summary>The school's local date today.</summary>
    DateTime Today => Now.Date;
}

/// <summary>
/// A <see cref="ISchoolClock"/> that derives the school's local time from UTC plus a fixed offset.
/// </summary>
public sealed class SchoolClock : ISchoolClock
{
    /// <summary>The offset used when none is given.</summary>
    public const double DefaultOffsetHours = 1;

    /// <summary>
    /// Fixed for the clock's lifetime.
    /// </summary>
    private readonly TimeSpan _offset;
    private readonly Func<DateTime> _utcNow;

    /// <param name="offsetHours">Hours added to UTC for the school's local time, between -12 and +14.</param>
    /// <param name="utcNow">The UTC source - injected, so the arithmetic is testable.</param>
    public SchoolClock(double offsetHours = DefaultOffsetHours, Func<DateTime>? utcNow = null)
    {
        // NaN fails both comparisons, so it is checked explicitly.
        if (double.IsNaN(offsetHours) || offsetHours < -12 || offsetHours > 14)
            throw new ArgumentOutOfRangeException(nameof(offsetHours), offsetHours, "A school's offset from UTC must be between -12 and +14 hours.");

        // Fractional hours are accepted: 5.5 becomes 5 hours 30 minutes.
        _offset = TimeSpan.FromHours(offsetHours);
        // When no source is given, the clock reads DateTime.UtcNow on every call.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Example: with an offset of 1, 23:30 UTC gives 00:30 the next day, so Today moves to the
    /// school's next date an hour before UTC does. The kind is set to Unspecified so the value is
    /// labelled neither as UTC nor as the machine's local time.
    /// </summary>
    public DateTime Now => DateTime.SpecifyKind(_utcNow().Add(_offset), DateTimeKind.Unspecified);
}
