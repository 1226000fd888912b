/*
 * Insert or Edit. Insert is the unset, zero value.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Employee window's insert/edit mode.
/// </summary>
public enum EmployeeFormMode
{
    Insert,
    Edit,
}
