namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class TimetableManagerWindow : Window
{
    private readonly TimetableManagerViewModel _vm;

    public TimetableManagerWindow(TimetableManagerViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }
}
