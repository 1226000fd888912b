/*
 * Holds one pupil's row on the transcript roster. Identity fields are fixed at construction, and
 * the avatar initials and an accent brush are derived from them. A selection flag and a
 * years-on-record count can be changed later. Changing IsSelected raises SelectionChanged so a
 * listening page can recompute its totals. Changing YearsOnRecord also refreshes the two
 * properties computed from it.
 */
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

/// <summary>
/// A pupil on the transcript roster, selectable as a row in the bulk selection.
/// </summary>
public sealed class TranscriptStudentVm : ViewModelBase
{
    private bool _isSelected;

    private int _yearsOnRecord;

    public TranscriptStudentVm(long studentId, string studentCode, string fullName, string gender)
    {
        StudentId = studentId;
        StudentCode = studentCode;
        FullName = fullName;
        Gender = gender;

        // Empty entries are removed, so "Ada  Lovelace " gives two parts and initials "AL", a
        // single name "ada" gives "A", and an empty or all-space name gives "?".
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Initials = parts.Length switch
        {
            >= 2 => $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant(),
            1 => parts[0][..1].ToUpperInvariant(),
            _ => "?",
        };

        AccentBrush = AccentBrushPalette.Resolve(studentId);
    }

    public long StudentId { get; }
    public string StudentCode { get; }
    public string FullName { get; }
    public string Gender { get; }

    /// <summary>Up to two letters for the avatar, from the first and last names.</summary>
    public string Initials { get; }

    public System.Windows.Media.Brush AccentBrush { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SelectionChanged fires only when SetFieldChanged reports a real change, so setting
            // the same value again raises nothing.
            if (SetFieldChanged(ref _isSelected, value))
                SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>How many prior-year transcripts this pupil has on record.</summary>
    public int YearsOnRecord
    {
        get => _yearsOnRecord;
        set
        {
            // YearsLabel and HasNoRecord are computed from this field, so they are raised by hand,
            // even when the value did not change.
            SetField(ref _yearsOnRecord, value);
            OnPropertyChanged(nameof(YearsLabel));
            OnPropertyChanged(nameof(HasNoRecord));
        }
    }

    public bool HasNoRecord => _yearsOnRecord == 0;

    /// <summary>
    /// 1 gives "1 year" and 0 gives "0 years".
    /// </summary>
    public string YearsLabel => _yearsOnRecord == 1 ? "1 year" : $"{_yearsOnRecord} years";

    public event EventHandler? SelectionChanged;
}
