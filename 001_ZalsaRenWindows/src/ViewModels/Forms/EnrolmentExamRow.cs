/*
 * Holds one selectable exam row. The exam id and display name are set once in the constructor and
 * never change. Setting IsSelected stores the new value and then notifies any listener through
 * SelectionChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One row on the Admissions tab's exam-collection table: a single
/// active exam the applicant can opt to write, with a checkbox.
/// </summary>
public sealed class EnrolmentExamRow : ViewModelBase
{
    private bool _isSelected;

    public EnrolmentExamRow(long examId, string displayName)
    {
        ExamId = examId;
        DisplayName = displayName;
    }

    public long ExamId { get; }
    public string DisplayName { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SelectionChanged is raised only when SetFieldChanged returns true; a false result
            // returns before the event, so listeners never see it.
            if (!SetFieldChanged(ref _isSelected, value)) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Raised after <see cref="IsSelected"/> changes.</summary>
    public event EventHandler? SelectionChanged;
}
