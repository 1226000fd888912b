/*
 * Shows the department-option form bound to its view model. The close button shuts the window
 * without reading any result back.
 */
using System.Windows;
using System.Windows.Controls;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class DepartmentOptionFormWindow : Window
{
    public DepartmentOptionFormWindow(DepartmentOptionFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
