/*
 * Shows the class import window and closes it with whatever result the view model passes through
 * CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Import Classes window.</summary>
public partial class ClassImportWindow : Window
{
    public ClassImportWindow(ClassImportViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, result) => { DialogResult = result; Close(); };
    }
}
