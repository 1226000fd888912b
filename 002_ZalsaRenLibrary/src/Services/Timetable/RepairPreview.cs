namespace ZalsaRen.Library.Services.Timetable;

/// <summary>Outcome of diagnosing a DataShare restore.</summary>
public sealed record RepairPreview(IReadOnlyList<MisplacedLesson> Misplaced)
{
    /// <summary>Lessons with an empty target slot -- safe to move.</summary>
    public int Movable => Misplaced.Count(m => m.CanMove);

    /// <summary>Lessons that need a human decision (full, or no target).</summary>
    public int NeedsAttention => Misplaced.Count(m => !m.CanMove);
}
