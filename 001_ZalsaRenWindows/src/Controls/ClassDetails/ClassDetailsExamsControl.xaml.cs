/*
 * Code-behind for the class exams details view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.ClassDetails;

public partial class ClassDetailsExamsControl : UserControl
{
    public ClassDetailsExamsControl()
    {
        InitializeComponent();
    }
}
