/*
 * Binds the subject-teacher manager view model and runs its asynchronous initialisation once the
 * window has loaded, keeping the view model in a field for that handler.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class SubjectTeacherManagerWindow : Window
{
    private readonly SubjectTeacherManagerViewModel _vm;

    public SubjectTeacherManagerWindow(SubjectTeacherManagerViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }
}
