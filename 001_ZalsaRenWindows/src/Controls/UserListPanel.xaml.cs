/*
 * Code-behind for the user list panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ZalsaRen.Windows.Controls;

/// <summary>
/// The left-hand user list.
/// </summary>
public partial class UserListPanel : UserControl
{
    public UserListPanel()
    {
        InitializeComponent();
    }
}
