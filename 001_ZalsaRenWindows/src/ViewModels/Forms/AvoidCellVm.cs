/*
 * One avoidable day-and-slot cell of the grid, keyed by day number and slot id, that calls back to
 * its owner when its avoided state changes.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One cell of the avoid-periods grid — a day crossed with a time slot rather than just a number,
/// so the grid can be read ("Mon, Period 5") and slots that have no number can be avoided too.
/// </summary>
public sealed class AvoidCellVm(int day, long slotId, string dayName, string periodName, Action changed)
    : ViewModelBase
{
    private readonly Action _changed = changed;
    private bool _isAvoided;

    public int Day { get; } = day;
    public long SlotId { get; } = slotId;
    public string DayName { get; } = dayName;
    public string PeriodName { get; } = periodName;

    public string Label => DayName + ", " + PeriodName;

    public bool IsAvoided
    {
        get => _isAvoided;
        set
        {
            // The owner's callback runs only when SetFieldChanged reports a real change, so
            // assigning the same value again does not trigger it.
            if (SetFieldChanged(ref _isAvoided, value)) _changed();
        }
    }
}
