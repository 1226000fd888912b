/*
 * Binds the timetable generation view model and closes on RequestClose; initialisation waits until
 * the content has first rendered, so the window is visible before loading begins.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class TimetableGenerateWindow : Window
{
    private readonly TimetableGenerateViewModel _vm;
    private bool _loadStarted;

    public TimetableGenerateWindow(TimetableGenerateViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _vm.RequestClose += (_, _) => Close();
        ContentRendered += async (_, _) =>
        {
            // The flag keeps initialisation to a single run even if ContentRendered is raised
            // again.
            if (_loadStarted) return;
            _loadStarted = true;
            await _vm.InitializeAsync();
        };
    }
}
