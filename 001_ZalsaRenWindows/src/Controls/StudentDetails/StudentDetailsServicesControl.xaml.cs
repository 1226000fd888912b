/*
 * Code-behind for the student services details view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.StudentDetails;

public partial class StudentDetailsServicesControl : UserControl
{
    public StudentDetailsServicesControl()
    {
        InitializeComponent();
    }
}
