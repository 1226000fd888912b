/*
 * Shows the rooms manager and initialises its view model after the window loads. No close request
 * is wired, so only the window itself closes it.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Rooms Manager window.</summary>
public partial class RoomsManagerWindow : Window
{
    private readonly RoomsManagerViewModel _vm;

    public RoomsManagerWindow(RoomsManagerViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        Loaded += async (_, _) => await _vm.InitializeAsync();
    }
}
