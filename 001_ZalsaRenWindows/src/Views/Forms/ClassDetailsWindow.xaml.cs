/*
 * Shows a class's details: its header figures, its report menu and the fees, services and exams
 * tabs, with the view model passed to its constructor as the data context.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Class Details window.</summary>
public partial class ClassDetailsWindow : Window
{
    public ClassDetailsWindow(ClassDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
