/*
 * Code-behind for a user control that only loads its layout defined in markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls;

public partial class ModulePageShell : UserControl
{
    public ModulePageShell()
    {
        InitializeComponent();
    }
}
