/*
 * Holds one class for the promotion settings screen. Its identity and next class are copied from
 * the class record, while the tick box, the open state, the next-class name, the summary and the
 * rule rows are set by the screen that owns it. Ticking or unticking reports back through the
 * selection callback, and the add button passes the class to the owner's add handler.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalsaRen.Windows.Infrastructure;
using Class = ZalsaRen.Library.Models.Class;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// One grade on the settings screen, with its own tick box and expandable rule ladder.
/// </summary>
public sealed class PromotionClassViewModel : ViewModelBase
{
    private readonly Action<PromotionClassViewModel> _selectionChanged;

    public PromotionClassViewModel(Class row, Action<PromotionClassViewModel> selectionChanged, Action<PromotionClassViewModel> addRule)
    {
        Id = row.Id;
        Name = row.ClassDisplay;
        Code = row.ClassCode;
        NextClassId = row.NextClassId;
        _selectionChanged = selectionChanged;

        Rules = [];
        AddRuleCommand = new RelayCommand(_ => addRule(this));
    }

    public long Id { get; }
    public string Name { get; }
    public string Code { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The owner hears only real changes, not a repeated assignment of the same value.
            if (SetFieldChanged(ref _isSelected, value))
            {
                _selectionChanged(this);
            }
        }
    }

    private bool _isOpen;
    public bool IsOpen
    {
        get => _isOpen;
        set => SetField(ref _isOpen, value);
    }

    public long? NextClassId { get; }
    private string _leadsTo = string.Empty;
    public string LeadsTo
    {
        get => _leadsTo;
        set
        {
            if (SetFieldChanged(ref _leadsTo, value))
            {
                // HasNextClass is derived from LeadsTo, so it is raised here. An empty name means
                // no next class.
                OnPropertyChanged(nameof(HasNextClass));
            }
        }
    }

    public bool HasNextClass => _leadsTo.Length > 0;

    private string _summary = string.Empty;
    public string Summary
    {
        get => _summary;
        set => SetField(ref _summary, value);
    }

    public ObservableCollection<PromotionRuleRowViewModel> Rules { get; }
    /// <summary>
    /// Raised only by Refresh, so code that changes Rules must call Refresh for the screen to
    /// notice.
    /// </summary>
    public bool HasRules => Rules.Count > 0;
    public ICommand AddRuleCommand { get; }

    /// <summary>
    /// Renumbers the ladder after a move, edit or delete, so the screen always reads 1, 2, 3…
    /// </summary>
    public void Refresh()
    {
        for (var i = 0; i < Rules.Count; i++)
        {
            Rules[i].Order = i + 1;
        }

        OnPropertyChanged(nameof(HasRules));
    }
}
