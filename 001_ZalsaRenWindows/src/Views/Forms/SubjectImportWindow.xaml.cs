/*
 * Shows the subject import window and closes it with a true dialog result whenever the view model
 * raises CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Import Subjects window.</summary>
public partial class SubjectImportWindow : Window
{
    public SubjectImportWindow(SubjectImportViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, _) => { DialogResult = true; Close(); };
    }
}
