/*
 * The three states a single cell of a role's permission matrix can show.
 */
namespace ZalsaRen.Windows.Models.Dtos;

/// <summary>
/// Tri-state representation of a permission in a role's matrix.
/// </summary>
public enum PermissionState
{
    NotGranted,
    Granted,
    Inherited
}
