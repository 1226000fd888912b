/*
 * Code-behind for the student enrollment details view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.StudentDetails;

public partial class StudentDetailsEnrollmentControl : UserControl
{
    public StudentDetailsEnrollmentControl()
    {
        InitializeComponent();
    }
}
