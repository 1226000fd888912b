/*
 * Code-behind for the student parents details view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.StudentDetails;

public partial class StudentDetailsParentsControl : UserControl
{
    public StudentDetailsParentsControl()
    {
        InitializeComponent();
    }
}
