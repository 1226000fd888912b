/*
 * Code-behind for the returning-student view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.StudentRegistration;

public partial class StudentReturningControl : UserControl
{
    public StudentReturningControl()
    {
        InitializeComponent();
    }
}
