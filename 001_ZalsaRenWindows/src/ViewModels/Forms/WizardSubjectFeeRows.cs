/*
 * Wraps Subject and Fee models as tickable, editable grid rows for the bulk-student wizard. The
 * constructors copy identity fields from the model once, and those stay read-only. IsSelected and
 * the weight-bearing cells share one SelectionChanged event, so the owning view-model can hook
 * each row with a single handler and recompute its totals. Change notification goes through the
 * base-class SetField and SetFieldChanged helpers.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Selectable subject row for <see cref="BulkStudentsWizardViewModel"/>.
/// Mutable fields (Coefficient, IsSelected, TotalMark) are writable so the VM can adjust
/// them without rebuilding the collection.  Raising <see cref="SelectionChanged"/> lets the VM
/// recalculate WAIT impact without subscribing to every row individually.
/// </summary>
public sealed class WizardSubjectRow : ViewModelBase, IWizardSelectableRow
{
    /// <summary>
    /// Coefficient and total mark are copied into the row's own fields, so wizard edits change only
    /// the row and not the Subject passed in. Rows start unticked.
    /// </summary>
    public WizardSubjectRow(Subject subject)
    {
        SubjectId    = subject.Id;
        SubjectCode  = subject.SubjectCode;
        SubjectTitle = subject.SubjectTitle;
        CategoryId   = subject.CategoryId;
        OptionId     = subject.OptionId;
        _coefficient = subject.Coefficient;
        _totalMark   = subject.TotalMark;
    }

    /// <summary>
    /// Raised whenever a row is toggled on/off or its coefficient is edited, so the view-model can
    /// recalculate the WAIT impact it tracks.
    /// </summary>
    public event EventHandler? SelectionChanged;

    public long    SubjectId    { get; }
    public string  SubjectCode  { get; }
    public string  SubjectTitle { get; }
    public long?   CategoryId   { get; }
    public long    OptionId     { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SelectionChanged fires only when SetFieldChanged reports a real change, so
            // re-assigning the current value (for example ticking an already ticked row) triggers
            // no recalculation.
            if (!SetFieldChanged(ref _isSelected, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private int _coefficient;
    public int Coefficient
    {
        get => _coefficient;
        set
        {
            // This fires even when the row is unticked, so a listener must check IsSelected itself
            // before counting the coefficient.
            if (!SetFieldChanged(ref _coefficient, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Plain editable cell — the subject's maximum possible mark (nullable).  Unlike
    /// <see cref="Coefficient"/>, this never raises <see cref="SelectionChanged"/>.
    /// </summary>
    private int? _totalMark;
    public int? TotalMark
    {
        get => _totalMark;
        set => SetField(ref _totalMark, value);
    }
}

/// <summary>Selectable fee row for <see cref="BulkStudentsWizardViewModel"/>.</summary>
/// <remarks>
/// Mutable fields (<see cref="Amount"/>, <see cref="IsCompulsory"/>, <see cref="IsSelected"/>) are
/// writable so the VM can adjust them without rebuilding the collection.  Raising
/// <see cref="SelectionChanged"/> lets the VM recalculate fee impact without subscribing to every row
/// individually.
/// </remarks>
public sealed class WizardFeeRow : ViewModelBase, IWizardSelectableRow
{
    /// <summary>
    /// Only id, code and name come from the Fee. Amount starts at 0, IsCompulsory at true and
    /// IsSelected at false until the view-model or the user sets them.
    /// </summary>
    public WizardFeeRow(Fee fee)
    {
        FeeId   = fee.Id;
        FeeCode = fee.FeeCode;
        FeeName = fee.FeeName;
    }

    /// <summary>
    /// Raised whenever a row is toggled on/off or its editable cells change, so the view-model can
    /// recalculate the fee impact it tracks.
    /// </summary>
    public event EventHandler? SelectionChanged;

    public long   FeeId      { get; }
    public string FeeCode    { get; }
    public string FeeName    { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetFieldChanged(ref _isSelected, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private long _amount;
    public long Amount
    {
        get => _amount;
        set
        {
            // An edited amount raises the same event as a toggle, so one handler covers both
            // cases.
            if (!SetFieldChanged(ref _amount, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Defaults to true, so every new fee row counts as compulsory until it is unticked.
    /// </summary>
    private bool _isCompulsory = true;
    public bool IsCompulsory
    {
        get => _isCompulsory;
        set
        {
            if (!SetFieldChanged(ref _isCompulsory, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
