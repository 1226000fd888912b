/*
 * Ticklist row for one academic year: it copies the option's id, label, current flag and start
 * into read-only properties and keeps a mutable tick. Tick changes are reported through
 * SelectionChanged to the page, which subscribes and unsubscribes as it rebuilds the list.
 */
using ZalsaRen.Library.Services.Transcript;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

/// <summary>
/// One academic year of the transcripts page's year ticklist.
/// </summary>
public sealed class TranscriptYearVm : ViewModelBase
{
    private bool _isSelected;

    public TranscriptYearVm(TranscriptYearOption option, bool isSelected)
    {
        Id = option.Id;
        AcademicYear = option.AcademicYear;
        IsCurrent = option.IsCurrent;
        YearStart = option.YearStart;
        _isSelected = isSelected;
    }

    public long Id { get; }

    public string AcademicYear { get; }

    public bool IsCurrent { get; }

    public string YearStart { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raised only on a real change, so setting the same value triggers no reload.
            if (this.SetFieldChanged(ref _isSelected, value, nameof(IsSelected)))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler? SelectionChanged;
}
