/*
 * One cell of a role's permission matrix: the permission, its module, the role whose group shows
 * it, and whether that role grants it, inherits it or lacks it.
 */
namespace ZalsaRen.Windows.Models.Dtos;

public class PermissionDto
{
    public long Id { get; set; }
    public string PermissionCode { get; set; } = string.Empty;
    public string PermissionName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Module { get; set; } = string.Empty;
    public string OwningRoleName { get; set; } = string.Empty;
    public PermissionState State { get; set; }
}
