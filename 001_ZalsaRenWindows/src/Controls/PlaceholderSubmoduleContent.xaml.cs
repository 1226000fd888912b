/*
 * Code-behind for the placeholder panel; it does nothing beyond loading its layout defined in
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls;

public partial class PlaceholderSubmoduleContent : UserControl
{
    public PlaceholderSubmoduleContent()
    {
        InitializeComponent();
    }
}
