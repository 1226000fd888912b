/*
 * Turns a hex colour string into a display brush and, when its command runs, passes that hex to
 * the owner's callback; the owner decides IsSelected.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>One swatch in the brand picker: its colour, and whether the school is using it now.</summary>
public sealed class BrandColourViewModel : ViewModelBase
{
    private bool _isSelected;

    public BrandColourViewModel(string hex, Action<string> onSelect)
    {
        Hex = hex;
        // Text that is not a colour throws here, so construction fails.
        Swatch = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        SelectCommand = new RelayCommand(_ => onSelect(hex));
    }

    public string Hex { get; }

    public Brush Swatch { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public ICommand SelectCommand { get; }
}
