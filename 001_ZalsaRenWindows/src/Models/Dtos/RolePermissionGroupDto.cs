/*
 * Groups a role's permissions under one heading that can be opened and closed, counts how many
 * permissions have a state other than NotGranted against the total for a summary, and colours the role's
 * name with the same palette the role chips use.
 */
using System.Collections.ObjectModel;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Models.Dtos;

public class RolePermissionGroupDto : ViewModelBase
{
    /// <summary>
    /// Groups start open.
    /// </summary>
    private bool _isExpanded = true;

    public long RoleId { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ObservableCollection<PermissionDto> Permissions { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public int GrantedCount
    {
        get
        {
            // Counted afresh on every read by walking the collection, so a permission in any state
            // other than NotGranted counts as granted; nothing in this class raises a change notice for
            // this count or for TotalCount.
            var count = 0;
            foreach (var permission in Permissions)
            {
                if (permission.State != PermissionState.NotGranted)
                {
                    count++;
                }
            }

            return count;
        }
    }

    public int TotalCount => Permissions.Count;

    /// <summary>
    /// The chip colour for the role's name, resolved through the shared
    /// <see cref="AccentBrushPalette"/> keyed on the role's name.
    /// </summary>
    public System.Windows.Media.Brush AccentBrush => AccentBrushPalette.Resolve(RoleName);
}
