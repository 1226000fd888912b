/*
 * Shows the class add/edit form, loads its view model after the window loads, and closes with
 * whatever result the view model passes through CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Add / Edit Class window.</summary>
public partial class ClassFormWindow : Window
{
    public ClassFormWindow(ClassFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
        vm.CloseRequested += (_, result) => { DialogResult = result; Close(); };
    }
}
