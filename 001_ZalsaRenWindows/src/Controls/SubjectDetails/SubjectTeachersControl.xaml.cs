/*
 * Code-behind for the subject teachers view; it only loads XAML.
 */
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.SubjectDetails;

public partial class SubjectTeachersControl : UserControl
{
    public SubjectTeachersControl()
    {
        InitializeComponent();
    }
}
