/*
 * Binds the teacher availability view model and runs its asynchronous initialisation once the
 * window has loaded, keeping the view model in a field for that handler.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class TeacherAvailabilityWindow : Window
{
    private readonly TeacherAvailabilityViewModel _vm;

    public TeacherAvailabilityWindow(TeacherAvailabilityViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }
}
