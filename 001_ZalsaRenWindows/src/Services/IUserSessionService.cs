/*
 * Holds the signed-in user, the school and the granted permission and module codes.
 * InitializeFromPermissions fills it, RefreshAsync reloads it and Clear empties it. Permission
 * checks read from it, and SessionChanged notifies listeners.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.Services;

public interface IUserSessionService
{
    User? CurrentUser { get; }
    long CurrentSchoolId { get; }
    string? CurrentSchoolName { get; }
    IReadOnlySet<string> Permissions { get; }
    IReadOnlySet<string> Modules { get; }
    bool IsInitialized { get; }

    bool HasPermission(string permissionCode);
    bool HasAnyPermissionInModule(string moduleName);

    void InitializeFromPermissions(User user, long schoolId, string? schoolName,
        IEnumerable<Permission> permissions);

    Task RefreshAsync();
    void Clear();

    event EventHandler? SessionChanged;
}
