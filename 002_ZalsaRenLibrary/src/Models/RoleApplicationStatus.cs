/*
 * What a role application may ask for: the installation-wide role is never applied for or
 * granted through a school's approval queue.
 */
namespace ZalsaRen.Library.Models;

public static class RoleApplicationStatus
{
    /// <summary>Roles no application may name, by role name.</summary>
    public static readonly IReadOnlySet<string> NonApplicableRoles =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Super Administrator" };
}
