/*
 * Immutable display row holding an assigned teacher's record ids, full name and email address.
 */
namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>One assigned teacher, with the details shown for them.</summary>
public sealed class AssignedTeacherRow(long id, long employeeId, string fullName, string email)
{
    public long Id { get; } = id;
    public long EmployeeId { get; } = employeeId;
    public string FullName { get; } = fullName;
    public string Email { get; } = email;
}
