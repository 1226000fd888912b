/*
 * Describes a member of staff for payroll pickers, labelled by name plus department when one is
 * set.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// A lookup choice for a payroll entry's employee.
/// </summary>
public sealed record EmployeeOption(long EmployeeId, string FullName, string DepartmentName)
{
    /// <summary>
    /// How the entry and the pickers refer to the member of staff.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(DepartmentName) ? FullName : $"{FullName} — {DepartmentName}";

    /// <summary>
    /// Returning Display lets text-rendering controls show the same label.
    /// </summary>
    public override string ToString() => Display;
}
