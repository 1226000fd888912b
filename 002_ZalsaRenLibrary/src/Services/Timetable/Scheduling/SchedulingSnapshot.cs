/*
 * Holds a school's timetable data in memory for planning and answers lookups without further
 * queries. Reference facts are fixed at construction: groups, timetables, slots, class names, slot
 * days off and teacher unavailability. Lessons can be added and removed afterwards through Add and
 * Remove, which keep four indexes in step: by id, by day and slot, by teacher and day, and by
 * timetable and day. Query methods return the live index lists or an empty array, and the name
 * helpers fall back to generic wording when a name is missing.
 */
namespace ZalsaRen.Library.Services.Timetable.Scheduling;

public sealed class SchedulingSnapshot
{
    private readonly Dictionary<long, GroupFacts> _groups;
    private readonly Dictionary<long, TimetableFacts> _timetables;
    private readonly Dictionary<long, SlotFacts> _slots;
    private readonly List<SlotFacts> _teachableSlots;
    /// <summary>
    /// Holds only the slot-day pairs that are switched off; any pair not present counts as running.
    /// </summary>
    private readonly HashSet<(long SlotId, int Day)> _slotDaysOff;
    /// <summary>
    /// Holds only blocked teacher-day-slot triples; a triple that is absent means the teacher is
    /// available.
    /// </summary>
    private readonly HashSet<(long TeacherId, int Day, long SlotId)> _unavailable;
    private readonly Dictionary<long, string> _classNames;

    /// <summary>
    /// The lists in these indexes are handed out as read-only views, so a later Add or Remove
    /// changes what earlier callers of At, TeacherDay and TimetableDay see.
    /// </summary>
    private readonly Dictionary<(int Day, long SlotId), List<ScheduledLesson>> _byPeriod = new();
    private readonly Dictionary<long, ScheduledLesson> _byId = new();
    private readonly Dictionary<(long TeacherId, int Day), List<ScheduledLesson>> _byTeacherDay = new();
    private readonly Dictionary<(long TimetableId, int Day), List<ScheduledLesson>> _byTimetableDay = new();

    public SchedulingSnapshot(
        IEnumerable<GroupFacts> groups,
        IEnumerable<TimetableFacts> timetables,
        IEnumerable<SlotFacts> slots,
        IEnumerable<(long TeacherId, int Day, long SlotId)> unavailable,
        IEnumerable<ScheduledLesson> lessons,
        IEnumerable<(long Id, string Code)>? classNames = null,
        IEnumerable<(long SlotId, int Day)>? slotDaysOff = null)
    {
        // ToDictionary throws on a repeated id, so groups, timetables and slots must each have
        // unique ids.
        _groups = groups.ToDictionary(g => g.Id);
        _timetables = timetables.ToDictionary(t => t.Id);
        _slots = slots.ToDictionary(s => s.Id);
        _unavailable = unavailable.ToHashSet();
        _slotDaysOff = slotDaysOff?.ToHashSet() ?? new HashSet<(long, int)>();
        _classNames = classNames?.ToDictionary(c => c.Id, c => c.Code) ?? new Dictionary<long, string>();
        // Computed once here, so lessons added later don't affect it; breaks are dropped, and ties
        // on Order are broken by Id to give a stable sequence.
        _teachableSlots = _slots.Values.Where(s => !s.IsBreak).OrderBy(s => s.Order).ThenBy(s => s.Id).ToList();
        foreach (var lesson in lessons)
            Add(lesson);
    }

    public void Add(ScheduledLesson lesson)
    {
        _byId[lesson.Id] = lesson;
        var key = (lesson.DayOfWeek, lesson.TimeSlotId);
        if (!_byPeriod.TryGetValue(key, out var list))
            _byPeriod[key] = list = new List<ScheduledLesson>();
        list.Add(lesson);

        // Lessons with no teacher, or with a teacher id of zero or less, are kept out of the
        // teacher index, so TeacherDay never returns them.
        if (lesson.TeacherId is { } teacher && teacher > 0)
        {
            var tkey = (teacher, lesson.DayOfWeek);
            if (!_byTeacherDay.TryGetValue(tkey, out var tlist))
                _byTeacherDay[tkey] = tlist = new List<ScheduledLesson>();
            tlist.Add(lesson);
        }

        var timetableKey = (lesson.TimetableId, lesson.DayOfWeek);
        if (!_byTimetableDay.TryGetValue(timetableKey, out var tlist2))
            _byTimetableDay[timetableKey] = tlist2 = new List<ScheduledLesson>();
        tlist2.Add(lesson);
    }

    public void Remove(long lessonId)
    {
        // Reads the stored lesson to find its index keys, so an unknown id is ignored; emptied
        // lists stay in the dictionaries, and lookups then return them empty.
        if (!_byId.Remove(lessonId, out var lesson)) return;
        if (_byPeriod.TryGetValue((lesson.DayOfWeek, lesson.TimeSlotId), out var list))
            list.RemoveAll(l => l.Id == lessonId);
        if (lesson.TeacherId is { } teacher && teacher > 0 && _byTeacherDay.TryGetValue((teacher, lesson.DayOfWeek), out var tlist))
            tlist.RemoveAll(l => l.Id == lessonId);
        if (_byTimetableDay.TryGetValue((lesson.TimetableId, lesson.DayOfWeek), out var timetableList))
            timetableList.RemoveAll(l => l.Id == lessonId);
    }

    public IReadOnlyList<ScheduledLesson> TeacherDay(long teacherId, int day) =>
        _byTeacherDay.TryGetValue((teacherId, day), out var list) ? list : Array.Empty<ScheduledLesson>();

    public IReadOnlyList<ScheduledLesson> TimetableDay(long timetableId, int day) =>
        _byTimetableDay.TryGetValue((timetableId, day), out var list) ? list : Array.Empty<ScheduledLesson>();

    public IReadOnlyCollection<ScheduledLesson> AllLessons => _byId.Values;

    public IReadOnlyList<ScheduledLesson> At(int day, long slotId) =>
        _byPeriod.TryGetValue((day, slotId), out var list) ? list : Array.Empty<ScheduledLesson>();

    public GroupFacts? Group(long id) => _groups.GetValueOrDefault(id);
    public TimetableFacts? Timetable(long id) => _timetables.GetValueOrDefault(id);
    /// <summary>
    /// Returns null for an unknown slot.
    /// </summary>
    public long? SlotAppliesToType(long slotId) => _slots.TryGetValue(slotId, out var s) ? s.AppliesToTypeId : null;
    public SlotFacts? Slot(long slotId) => _slots.GetValueOrDefault(slotId);
    public IReadOnlyList<SlotFacts> TeachableSlots => _teachableSlots;

    public bool SlotRunsOnDay(long slotId, int day) => !_slotDaysOff.Contains((slotId, day));

    public bool IsTeacherAvailable(long teacherId, int day, long slotId) =>
        !_unavailable.Contains((teacherId, day, slotId));

    public IReadOnlyList<long> ClassesOf(long groupId) =>
        _groups.TryGetValue(groupId, out var g) ? g.ClassIds : Array.Empty<long>();

    public string ClassName(long classId) =>
        _classNames.TryGetValue(classId, out var code) && !string.IsNullOrWhiteSpace(code)
            ? code
            : "another class";

    public string DescribeClasses(IReadOnlyList<long> classIds)
    {
        if (classIds.Count == 0)
            return "no class";
        // Names at most two classes: four ids give "A, B and 2 more", two give "A and B", and one
        // gives just its name.
        var names = classIds.Take(2).Select(ClassName).ToList();
        var more = classIds.Count - names.Count;
        return more > 0 ? $"{string.Join(", ", names)} and {more} more" : string.Join(" and ", names);
    }

    public string TimetableName(long timetableId) =>
        _timetables.TryGetValue(timetableId, out var t) && !string.IsNullOrWhiteSpace(t.Name)
            ? t.Name
            : "another timetable";
}
