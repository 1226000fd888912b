/*
 * Code-behind for the tab bar control; it only loads its layout defined in markup.
 */
using System.Windows;
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Controls;

public partial class SubmoduleTabBar : UserControl
{
    public SubmoduleTabBar()
    {
        InitializeComponent();
    }
}
