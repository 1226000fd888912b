/*
 * Code-behind for the student services tab. It only loads its XAML and sets no DataContext of its
 * own, so the tab binds to whatever it inherits.
 */
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.ClassDetails;

/// <summary>
/// Code-behind for ClassDetailsServicesControl (Student Services tab).
/// </summary>
public partial class ClassDetailsServicesControl : UserControl
{
    public ClassDetailsServicesControl()
    {
        InitializeComponent();
    }
}
