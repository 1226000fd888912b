/*
 * Wraps exam and per-class result records from the academics service as read-only rows for a
 * quick-enrol screen: exam rows carry a selection flag that raises SelectionChanged so a listener
 * can react, and result rows expose each class's written count pre-formatted for display.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class QuickEnrolExamRow : ViewModelBase
{
    private bool _isSelected;

    public QuickEnrolExamRow(ZalsaRen.Library.Services.Academics.QuickEnrolExam dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ExamId      = dto.ExamId;
        DisplayName = dto.DisplayName;
        ClassCount  = dto.ClassCount;
    }

    public long   ExamId      { get; }
    public string DisplayName { get; }
    public int    ClassCount  { get; }

    /// <summary>True when this exam should be included in the next copy.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // When SetFieldChanged reports no change, the event is skipped, so listeners hear only
            // real toggles and not repeated assignments of the same value.
            if (!SetFieldChanged(ref _isSelected, value, nameof(IsSelected))) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectionChanged;
}

public sealed class QuickEnrolResultRow
{
    public QuickEnrolResultRow(ZalsaRen.Library.Services.Academics.QuickEnrolClassResult dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ClassName = dto.ClassName;
        Written   = dto.Written;
    }

    public string ClassName    { get; }
    public int    Written      { get; }
    /// <summary>
    /// N0 uses the current culture's group separator and no decimals, so 1234 shows as "1,234"
    /// under en-US.
    /// </summary>
    public string WrittenLabel => Written.ToString("N0");
}
