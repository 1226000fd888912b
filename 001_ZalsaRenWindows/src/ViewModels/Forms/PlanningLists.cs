/*
 * Read-only rows for the planner's result screens: planned lessons, lessons left unplaced, score
 * lines, and a teacher's proposed week. The text of planned and unplaced rows is built once in
 * their constructors and never recomputed. A week row starts with an empty cell collection that
 * whoever builds it fills.
 */
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>One lesson the solver has already planned.</summary>
public sealed class PlannedEntryRowVm
{
    public PlannedEntryRowVm(PlannedEntry p, ILocalizationService localization)
    {
        Model = p;
        Display = p.GroupName + " · " + p.SubjectName;
        // The day part comes from DayNames.Abbreviated with the localisation service passed in,
        // followed by " · " and the slot name.
        Slot = Infrastructure.DayNames.Abbreviated(p.DayOfWeek, localization) + " · " + p.TimeSlotName;
        Where = p.TimetableName;
    }

    public PlannedEntry Model { get; }
    public string Display { get; }
    public string Slot { get; }
    public string Where { get; }
}

/// <summary>A lesson the solver could not place.</summary>
public sealed class UnplacedRowVm
{
    public UnplacedRowVm(LessonRequirement l)
    {
        // A group with 3 hours of a subject reads "group · subject (3 periods)".
        Display = $"{l.GroupName} · {l.SubjectName} ({l.HoursPerWeek} periods)";
    }

    public string Display { get; }
}

/// <summary>One row of the score breakdown — a rule's name and what it is costing now.</summary>
public sealed class ScoreLineVm
{
    public ScoreLineVm(string label, double cost)
    {
        Label = label;
        Cost = cost;
    }

    public string Label { get; }
    public double Cost { get; }

    /// <summary>Zero and near-zero both read as satisfied, so a tiny weight left on a rule doesn't
    /// show as a small number that nobody can judge.</summary>
    public bool IsClean => Cost <= 0.01;

    public string Display => IsClean ? "None" : Cost.ToString("F0");
}

/// <summary>One period of the proposed week the solver made, shown on the teacher's own grid.</summary>
public sealed class WeekRowVm(string periodName)
{
    public string PeriodName { get; } = periodName;
    public System.Collections.ObjectModel.ObservableCollection<WeekCellVm> Cells { get; } = [];
}

/// <summary>What the solver proposes for a teacher in one day and period.</summary>
public sealed class WeekCellVm(string subject, string color)
{
    public string Subject { get; } = subject;
    public string Color { get; } = color;
    /// <summary>
    /// A subject that is null, empty or only whitespace makes the cell count as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Subject);
}
