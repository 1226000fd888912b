/*
 * Lists the four management permission codes a demo visitor loses, and strips them from a granted
 * list when permissions are issued. Withheld is the set of codes, IsWithheld tests one code
 * against it, and Filter builds a new list of the codes that pass.
 */
namespace ZalsaRen.Library.Services.Demo;

/// <summary>
/// The permissions a visitor signing in as the Demo School does not keep: the user, role and
/// account management screens. Every other permission is kept. Apply it at issue time.
/// </summary>
public static class DemoPermissions
{
    /// <summary>
    /// A null or blank code counts as not withheld, so Filter keeps it in the issued list.
    /// </summary>
    public static bool IsWithheld(string permissionCode) => !string.IsNullOrWhiteSpace(permissionCode) && Withheld.Contains(permissionCode);

    /// <summary>The same permissions with the withheld ones removed, for issuing.</summary>
    public static IReadOnlyList<string> Filter(IEnumerable<string> granted) => granted.Where(code => !IsWithheld(code)).ToList();

    /// <summary>The permission codes a demo visitor never receives.</summary>
    public static readonly IReadOnlySet<string> Withheld = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "MANAGE_USERS", "MANAGE_ROLES", "MANAGE_ROLES_PERMISSIONS", "MANAGE_ACCOUNTS",
    };
}
