/*
 * Code-behind for the subject competences view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls.SubjectDetails;

public partial class SubjectCompetencesControl : UserControl
{
    public SubjectCompetencesControl()
    {
        InitializeComponent();
    }
}
