/*
 * Wraps a role as a checkbox item: id, name and description are copied once at construction, and
 * afterwards only IsSelected changes and notifies.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class RoleChoiceVm : ViewModelBase
{
    private bool _isSelected;

    public RoleChoiceVm(Role role, bool isSelected = false)
    {
        RoleId = role.Id;
        RoleName = role.RoleName;
        Description = role.Description;
        _isSelected = isSelected;
    }

    public long RoleId { get; }
    public string RoleName { get; }
    public string? Description { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}
