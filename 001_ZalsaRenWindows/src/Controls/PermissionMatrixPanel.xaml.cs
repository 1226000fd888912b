/*
 * Code-behind for the permission grid control; it only loads its layout defined in markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls;

public partial class PermissionMatrixPanel : UserControl
{
    public PermissionMatrixPanel()
    {
        InitializeComponent();
    }
}
