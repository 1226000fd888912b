/*
 * Displays subject details bound to its view model, with no load step and no close request.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Subject Details window.</summary>
public partial class SubjectDetailsWindow : Window
{
    public SubjectDetailsWindow(SubjectDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
