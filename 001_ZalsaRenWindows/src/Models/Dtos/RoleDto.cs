/*
 * Holds one role as it appears against a user, with change notices for its name, description and
 * selection. Its chip colour is derived from the name, so a rename also announces a new colour.
 */
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Models.Dtos;

public class RoleDto : ViewModelBase
{
    private string _roleName = string.Empty;
    private string? _description;
    private bool _isSelected;

    public long Id { get; set; }

    public string RoleName
    {
        get => _roleName;
        set
        {
            // The colour notice below is raised on every set of the name, whatever SetField
            // decides.
            SetField(ref _roleName, value);

            // The chip colour belongs to the role's name, so it is
            // announced along with it.
            OnPropertyChanged(nameof(AccentBrush));
        }
    }
    public string? Description
    {
        get => _description;
        set => SetField(ref _description, value);
    }
    public bool IsSystemRole { get; set; }
    /// <summary>
    /// Like IsSystemRole, this is a plain property with no change notice, so bindings only see the
    /// value it held when they first read it.
    /// </summary>
    public long UserSchoolRoleId { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>
    /// The chip colour for this role, resolved through the shared
    /// <see cref="AccentBrushPalette"/> keyed on the role's name, so the same
    /// name always gets the same colour.
    /// </summary>
    public System.Windows.Media.Brush AccentBrush => AccentBrushPalette.Resolve(RoleName);
}
