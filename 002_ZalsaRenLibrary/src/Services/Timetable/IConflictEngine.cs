using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Timetable;

/// <summary>A free class period a teacher could take, named from a hard class conflict.</summary>
/// <param name="DayOfWeek">1=Mon..7=Sun.</param>
/// <param name="TimeSlotId">The free period.</param>
/// <param name="Reason">State the limit before the action — "Free on Wed 2nd period", not just the cell.</param>
public sealed record SlotSuggestion(int DayOfWeek, long TimeSlotId, string Reason);

/// <summary>A free teacher who can swap into a clashing class using their own lesson, named
/// from a hard class conflict. The existing teacher keeps their lesson (we never cannibalise
/// it); this teacher already has that subject ticked, so the swap is legal.</summary>
/// <param name="TeacherId">The free teacher.</param>
/// <param name="TeacherName">Display name.</param>
/// <param name="Reason">State the limit before the action — "Free Wed 2nd, teaches Chemistry".</param>
public sealed record TeacherSuggestion(long TeacherId, string TeacherName, string Reason);

/// <summary>A free room a clashing class could move to — same building (premises), adequate
/// capacity, and matching the lesson's room type where set. Moving costs nothing: lessons live
/// on the class, not the room.</summary>
/// <param name="RoomId">The free room.</param>
/// <param name="RoomName">Display name.</param>
/// <param name="Capacity">Seats.</param>
/// <param name="RoomType">Room type, or null if untyped.</param>
/// <param name="Reason">State the limit before the action — "Free now, Science lab, 30 seats".</param>
public sealed record RoomSuggestion(long RoomId, string RoomName, int Capacity, string? RoomType, string Reason);
