/*
 * Reads one school's timetable data from the repositories and turns it into a SchedulingSnapshot.
 * LoadAsync fetches each set in turn and reshapes the rows into the fact records the snapshot
 * expects. It keeps only the negative availability and slot-day rows, then hands everything to the
 * snapshot constructor.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Timetable.Scheduling;

public sealed class SchedulingSnapshotLoader : ISchedulingSnapshotLoader
{
    private readonly ITimetableEntryRepository _entries;
    private readonly ITimetableRepository _timetables;
    private readonly ITeachingGroupRepository _groups;
    private readonly ITimeSlotRepository _slots;
    private readonly ITeacherAvailabilityRepository _availability;
    private readonly IClassRepository _classes;

    public SchedulingSnapshotLoader(
        ITimetableEntryRepository entries,
        ITimetableRepository timetables,
        ITeachingGroupRepository groups,
        ITimeSlotRepository slots,
        ITeacherAvailabilityRepository availability,
        IClassRepository classes)
    {
        // Each dependency is required, so a null one fails at construction rather than on the
        // first load.
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _timetables = timetables ?? throw new ArgumentNullException(nameof(timetables));
        _groups = groups ?? throw new ArgumentNullException(nameof(groups));
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _availability = availability ?? throw new ArgumentNullException(nameof(availability));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
    }

    public async Task<SchedulingSnapshot> LoadAsync(long schoolId, CancellationToken ct = default)
    {
        // Cancellation is checked only here, before the first query; the token isn't passed to the
        // repositories.
        ct.ThrowIfCancellationRequested();

        var timetables = (await _timetables.GetAllAsync(schoolId)).ToList();
        var groups = (await _groups.GetAllAsync(schoolId)).ToList();
        var members = (await _groups.GetAllMembersAsync(schoolId)).ToList();
        var slots = (await _slots.GetAllAsync(schoolId)).ToList();
        var slotDays = (await _slots.GetDaysForSchoolAsync(schoolId)).ToList();
        var availability = (await _availability.GetForSchoolAsync(schoolId)).ToList();
        var entries = (await _entries.GetBySchoolAsync(schoolId)).ToList();
        // Gives each teaching group its distinct class ids, so a class listed twice for one group
        // counts once.
        var classesByGroup = members
            .GroupBy(m => m.TeachingGroupId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<long>)g.Select(m => m.ClassId).Distinct().ToList());

        // A group with no member rows gets an empty class list instead of being left out of the
        // lookup.
        var groupFacts = groups.Select(g => new GroupFacts(
            g.Id,
            g.IsCombinedClasses,
            classesByGroup.GetValueOrDefault(g.Id, Array.Empty<long>())));

        var timetableFacts = timetables.Select(t => new TimetableFacts(t.Id, t.TimetableTypeId, t.ClassId, t.Name));
        var slotFacts = slots.Select(s => new SlotFacts(s.Id, s.SlotOrder, s.IsBreak, s.AppliesToTypeId, s.Name));
        // Only disabled rows become days off, because the snapshot treats every unlisted slot-day
        // as running; unavailable rows are filtered the same way below.
        var slotDaysOff = slotDays.Where(d => !d.IsEnabled).Select(d => (d.TimeSlotId, d.DayOfWeek));
        var blocked = availability
            .Where(a => !a.IsAvailable)
            .Select(a => (a.TeacherId, a.DayOfWeek, a.TimeSlotId));
        var lessons = entries.Select(e => new ScheduledLesson(
            e.Id, e.TimetableId, e.TeachingGroupId, e.DayOfWeek, e.TimeSlotId, e.TeacherId, e.RoomId, e.IsGeneratorOwned));
        // A null class code becomes an empty string, which ClassName then replaces with its
        // generic fallback.
        var classNames = (await _classes.GetClassesAsync(schoolId))
            .Select(c => (c.Id, c.ClassCode ?? string.Empty));

        return new SchedulingSnapshot(groupFacts, timetableFacts, slotFacts, blocked, lessons, classNames, slotDaysOff);
    }
}
