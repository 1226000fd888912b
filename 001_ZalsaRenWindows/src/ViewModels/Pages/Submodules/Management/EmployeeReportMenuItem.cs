/*
 * Pairs an employee code with a name; selection lists show the name while the code travels with
 * the item.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

/// <summary>
/// One employee the user can pick in a report menu. Carries both the code
/// and the display name.
/// </summary>
public sealed record EmployeeReportMenuItem(string Code, string Name)
{
    /// <summary>
    /// Controls that render items through ToString display the name only.
    /// </summary>
    public override string ToString() => Name;
}
