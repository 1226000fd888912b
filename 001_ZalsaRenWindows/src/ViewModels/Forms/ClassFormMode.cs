/*
 * Add or Edit. Add is the unset, zero value.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Represents the mode of the class form (Add or Edit).
/// </summary>
public enum ClassFormMode
{
    Add,
    Edit
}
