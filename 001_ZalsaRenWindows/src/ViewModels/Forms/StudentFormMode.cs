/*
 * Insert or Edit. Insert is the unset, zero value.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Student window's insert/edit mode.
/// </summary>
public enum StudentFormMode
{
    Insert,
    Edit,
}
