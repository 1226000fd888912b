/*
 * One lesson row on the board, holding ids, display names, the teacher list and weekly hours. Its
 * split text is worked out through LessonBlocks from HoursPerWeek and BlockPattern. Changing
 * HoursPerWeek re-announces SplitDescription, which is rebuilt on every read.
 */
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>One lesson on the board — every teacher attaches to the same row.</summary>
public sealed class LessonRowVm : ViewModelBase
{
    private int _hoursPerWeek = 1;
    public long TimetableId { get; set; }
    public long TeachingGroupId { get; set; }
    public long SubjectId { get; set; }
    public string TimetableName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    public IReadOnlyList<string> TeacherNames { get; set; } = Array.Empty<string>();

    public int HoursPerWeek
    {
        get => _hoursPerWeek;
        set
        {
            // Negative hours are clamped, so setting -2 stores 0.
            SetField(ref _hoursPerWeek, Math.Max(0, value));
            OnPropertyChanged(nameof(SplitDescription));
        }
    }

    /// <summary>e.g. "55" — how a lesson is divided into blocks.</summary>
    public string? BlockPattern { get; set; }

    public string SplitDescription
    {
        get
        {
            // The plan is rebuilt on each read: an empty plan shows a dash, one block reads "… on
            // one day", and several read "… across N days" with N the block count.
            var planned = LessonBlocks.Plan(HoursPerWeek, BlockPattern);
            if (planned.Count == 0) return "—";
            return planned.Count == 1 ? LessonBlocks.Describe(planned) + " on one day"
                                      : $"{LessonBlocks.Describe(planned)} across {planned.Count} days";
        }
    }

    /// <summary>
    /// With three teachers the first name is followed by "and 2 others", and with two teachers by
    /// "and 1 other".
    /// </summary>
    public string TeacherSummary => TeacherNames.Count switch
    {
        0 => "Not assigned",
        1 => TeacherNames[0],
        2 => TeacherNames[0] + " and 1 other",
        _ => TeacherNames[0] + " and " + (TeacherNames.Count - 1) + " others"
    };

    public bool HasNoTeacher => TeacherNames.Count == 0;
}
