/*
 * Wraps one employee record for a pick list, passing its id, name and email through, and adds two
 * settable flags: whether the user has ticked it and whether it is already assigned.
 */
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Windows.ViewModels.Forms;

public class SelectableEmployee : ViewModelBase
{
    public EmployeeWithUserDto Dto { get; }

    public long EmployeeId => Dto.EmployeeId;
    public string FullName => Dto.FullName;
    public string Email => Dto.Email;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    // True when the employee is already assigned to the target class.
    private bool _isAlreadyAssigned;
    public bool IsAlreadyAssigned
    {
        get => _isAlreadyAssigned;
        set => SetField(ref _isAlreadyAssigned, value);
    }

    public SelectableEmployee(EmployeeWithUserDto dto)
    {
        // A null record is rejected because every exposed property reads through it.
        Dto = dto ?? throw new ArgumentNullException(nameof(dto));
    }
}
