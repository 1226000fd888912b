/*
 * The first-run activation dialog over SchoolSetupViewModel. It runs the view model's clock check
 * when shown, and closes with a true result when the view model asks to close after a successful
 * activation; closing it any other way leaves the result unset, and the program ends.
 */
using System.Windows;
using ZalsaRen.Windows.ViewModels.Setup;

namespace ZalsaRen.Windows.Views.Setup;

public partial class SchoolSetupWindow : Window
{
    public SchoolSetupWindow(SchoolSetupViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => DialogResult = true;
        Loaded += (_, _) => viewModel.InitializeCommand.Execute(null);
    }
}
