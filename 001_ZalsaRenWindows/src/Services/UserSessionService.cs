/*
 * Keeps the signed-in user, the selected school and two case-insensitive sets, permission codes
 * and module names, built from the user's permission records. InitializeFromPermissions fills
 * everything from data the caller already holds. RefreshAsync reloads permissions from the role
 * repository for the same user and school. Clear resets everything to empty, and each successful
 * change raises SessionChanged.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Windows.Services
{
    /// <summary>
    /// Cache of the current user, school, and permission set.
    /// One instance per process.
    /// </summary>
    public class UserSessionService : IUserSessionService
    {
        private readonly IRoleRepository _roleRepo;
        /// <summary>
        /// Both sets are replaced wholesale and never mutated, so a set obtained earlier from
        /// Permissions or Modules keeps its old contents after a refresh or Clear.
        /// </summary>
        private HashSet<string> _permissions = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _modules     = new(StringComparer.OrdinalIgnoreCase);
        private int _generation;

        public UserSessionService(IRoleRepository roleRepo)
        {
            _roleRepo = roleRepo ?? throw new ArgumentNullException(nameof(roleRepo));
        }

        public User?  CurrentUser      { get; private set; }
        public long   CurrentSchoolId  { get; private set; }
        public string CurrentSchoolName { get; private set; } = string.Empty;

        public IReadOnlySet<string> Permissions => _permissions;
        public IReadOnlySet<string> Modules     => _modules;

        /// <summary>
        /// Needs both a user and a positive school id. A school id of zero or less leaves the
        /// session uninitialized, and RefreshAsync then does nothing.
        /// </summary>
        public bool IsInitialized => CurrentUser != null && CurrentSchoolId > 0;

        public event EventHandler? SessionChanged;

        /// <summary>
        /// Blank codes return false without a lookup, and the match ignores case: "reports.view"
        /// finds "Reports.View".
        /// </summary>
        public bool HasPermission(string permissionCode)
            => !string.IsNullOrWhiteSpace(permissionCode) && _permissions.Contains(permissionCode);

        public bool HasAnyPermissionInModule(string moduleName)
            => !string.IsNullOrWhiteSpace(moduleName) && _modules.Contains(moduleName);

        public void InitializeFromPermissions(
            User user, long schoolId, string schoolName, IEnumerable<Permission> permissions)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            _generation++;
            CurrentUser      = user;
            CurrentSchoolId  = schoolId;
            CurrentSchoolName = schoolName ?? string.Empty;
            // A null permission list is treated as empty, giving a user with no permissions and no
            // modules.
            ReplacePermissions(permissions ?? []);
            RaiseChanged();
        }

        public async Task RefreshAsync()
        {
            if (!IsInitialized) return;
            try
            {
                // The IsInitialized check above guarantees CurrentUser is set at this point.
                var generation = _generation;
                var perms = await _roleRepo.GetUserPermissionsForSchoolAsync(
                    CurrentUser!.Id, CurrentSchoolId);
                if (generation != _generation) return;
                ReplacePermissions(perms);
                RaiseChanged();
            }
            catch (Exception)
            {
                // If refresh fails, keep the previous snapshot.
            }
        }

        /// <summary>
        /// Clear always raises SessionChanged, even when the session was already empty.
        /// </summary>
        public void Clear()
        {
            _generation++;
            CurrentUser = null;
            CurrentSchoolId = 0;
            CurrentSchoolName = string.Empty;
            _permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            RaiseChanged();
        }

        /// <summary>
        /// Builds fresh sets and then swaps both references, skipping blank codes and module names.
        /// A module is listed if any permission names it. Duplicates differing only in case
        /// collapse: ("Reports.View", "Reports") and ("reports.view", "REPORTS") give one code and
        /// one module.
        /// </summary>
        private void ReplacePermissions(IEnumerable<Permission> permissions)
        {
            var perms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in permissions)
            {
                if (!string.IsNullOrWhiteSpace(p.PermissionCode)) perms.Add(p.PermissionCode);
                if (!string.IsNullOrWhiteSpace(p.ModuleName)) mods.Add(p.ModuleName);
            }
            _permissions = perms;
            _modules = mods;
        }

        private void RaiseChanged() => SessionChanged?.Invoke(this, EventArgs.Empty);
    }
}
