/*
 * Shows the subject add/edit form and closes it with a true dialog result whenever the view model
 * raises CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Add / Edit Subject dialog window.</summary>
public partial class SubjectFormWindow : Window
{
    public SubjectFormWindow(SubjectFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, _) => { DialogResult = true; Close(); };
    }
}
