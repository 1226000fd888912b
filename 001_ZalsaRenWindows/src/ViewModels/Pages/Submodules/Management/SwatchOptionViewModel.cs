/*
 * Represents one colour choice in the console's theme picker: either a named swatch or the
 * automatic option, which has no name. Both constructors store a display name, frozen brushes and
 * the selection state, and wrap the caller's callback in SelectCommand so the picker decides what
 * selecting means. Only the brush can change later, through UpdateAutoColor, which raises a change
 * notification so bound views repaint.
 */
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Settings;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

/// <summary>A colour the management console can be switched to.</summary>
public sealed class SwatchOptionViewModel : ViewModelBase
{
    /// <summary>Option from the swatch list.</summary>
    public SwatchOptionViewModel(SwatchInfo info, bool isSelected, Action<SwatchOptionViewModel> onSelect)
    {
        Name = info.Name;
        DisplayName = info.DisplayName;
        IsAuto = false;
        _brush = Frozen(info.Color);
        ForegroundBrush = Frozen(info.Foreground);
        _isSelected = isSelected;
        SelectCommand = new RelayCommand(_ => onSelect(this));
    }

    /// <summary>The automatic option.</summary>
    public SwatchOptionViewModel(string displayName, System.Windows.Media.Color autoColor, bool isSelected, Action<SwatchOptionViewModel> onSelect)
    {
        // A null Name is what marks the automatic option, alongside IsAuto.
        Name = null;
        DisplayName = displayName;
        IsAuto = true;
        _brush = Frozen(autoColor);
        // The automatic option always draws its label in white, whatever colour it is given.
        ForegroundBrush = Frozen(System.Windows.Media.Colors.White);
        _isSelected = isSelected;
        SelectCommand = new RelayCommand(_ => onSelect(this));
    }

    public string? Name { get; }      // null for the auto option
    public string DisplayName { get; }
    public bool IsAuto { get; }

    private System.Windows.Media.SolidColorBrush _brush;
    public System.Windows.Media.SolidColorBrush Brush
    {
        get => _brush;
        // The setter is private, so UpdateAutoColor is the only way to change the brush.
        private set => SetField(ref _brush, value);
    }

    /// <summary>Foreground colour drawn on the swatch.</summary>
    public System.Windows.Media.SolidColorBrush ForegroundBrush { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public System.Windows.Input.ICommand SelectCommand { get; }

    /// <summary>Repaints the swatch with a new colour.</summary>
    public void UpdateAutoColor(System.Windows.Media.Color color)
    {
        // Only the fill changes. ForegroundBrush keeps the colour set at construction.
        Brush = Frozen(color);
    }

    private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Freezing makes the brush immutable, so WPF can share it and use it across threads.
        brush.Freeze();
        return brush;
    }
}
