/*
 * Code-behind for the role editor. Its only logic unchecks the role picker toggle after an
 * add-role click, which closes the picker's popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ZalsaRen.Windows.Controls;

/// <summary>
/// The roles editor for the user-roles card. This control only closes the add-role popup
/// once a role is picked.
/// </summary>
public partial class UserRoleEditorPanel : UserControl
{
    public UserRoleEditorPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The toggle is found by name at run time; if no element is named RolePickerToggle, or it is
    /// not a ToggleButton, the click changes nothing.
    /// </summary>
    private void OnAddRoleClicked(object sender, RoutedEventArgs e)
    {
        // Close the popup once a role is picked.
        if (FindName("RolePickerToggle") is ToggleButton toggle)
        {
            toggle.IsChecked = false;
        }
    }
}
